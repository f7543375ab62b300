/*
 * Integration tests that run against the live service through Service.Call, CallAs and CallRaw,
 * covering documents, revoked users, settings and printers, the operation log, and error replies.
 * The service's data outlasts each test, so many tests read a count or index first and assert
 * relative to it. They keep their own rows distinct with Unique names, random far-future dates or
 * per-test emails. Several helpers check ErrorCode "0" with the reply XML as the failure message,
 * so a failed call shows the whole reply. Some tests also rely on server-side setup such as a
 * directory group's members and a configured revocation interval.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Xunit;
using static ServiceTests.Service;

namespace ServiceTests
{
    public class DocumentTests
    {
        /// <summary>
        /// Success means ErrorCode "0" together with Result "1"; the first check reports the full
        /// reply when it fails.
        /// </summary>
        private static void AssertSuccess(XmlElement reply)
        {
            Assert.True(reply.GetAttribute("ErrorCode") == "0", reply.OuterXml);
            Assert.Equal("1", reply.GetAttribute("Result"));
        }

        /// <summary>
        /// Saves one document under a fresh doc- ContentID and returns that ID. RevocationFlag "1"
        /// is sent every time, yet a new document still counts as NotRevoked until Revoke is
        /// called.
        /// </summary>
        private static string SaveDoc(string creator = "creator", string createDate = "2026-12-14 10:30:00", int printTimes = 3, int openTimes = 5)
        {
            string id = Unique("doc-");
            AssertSuccess(Call("SaveDocInfo", ("ContentID", id), ("TemplateName", "template"), ("Creator", creator),
                ("FileName", id + ".pdf"), ("CreateDate", createDate), ("PrintTimes", printTimes.ToString()),
                ("OpenTimes", openTimes.ToString()), ("RevocationFlag", "1")));
            return id;
        }

        /// <summary>
        /// Prepends Type to any search pairs and parses the Count attribute. For example,
        /// Count("Search", ("Field", "Creator"), ("SearchContent", x)) sends Type, Field and
        /// SearchContent in that order.
        /// </summary>
        private static int Count(string type, params (string, string)[] search)
        {
            XmlElement reply = Call("GetDocInfoCount", new[] { ("Type", type) }.Concat(search).ToArray());
            AssertSuccess(reply);
            return int.Parse(reply.GetAttribute("Count"));
        }

        /// <summary>
        /// Status "1" revokes the document and "0" restores it, as the tests below use it.
        /// </summary>
        private static void Revoke(string id, string status)
        {
            AssertSuccess(Call("ChangeDocumentRevocationStatus", ("ContentID", id), ("IsRevocation", status)));
        }

        [Fact]
        public void SavedDocumentsAreCountedByRevocationState()
        {
            // Baselines are read first because documents from other tests remain in the store;
            // asserting on deltas keeps this test independent of them.
            int all = Count("All"), revoked = Count("Revoked"), notRevoked = Count("NotRevoked");
            string creator = Unique("creator-");
            SaveDoc(creator);
            Revoke(SaveDoc(creator), "1");
            Assert.Equal(all + 2, Count("All"));
            Assert.Equal(revoked + 1, Count("Revoked"));
            Assert.Equal(notRevoked + 1, Count("NotRevoked"));
            // The upper-cased creator still finds exactly one document, so Creator search ignores
            // case. The unique creator rules out matches from other runs.
            Assert.Equal(1, Count("Search", ("Field", "Creator"), ("SearchContent", creator.ToUpperInvariant())));
        }

        [Fact]
        public void DocumentPagesFollowFromAndTo()
        {
            int all = Count("All");
            string first = SaveDoc(), second = SaveDoc();
            SaveDoc();
            // From and To are zero-based and inclusive. With all documents already stored, indexes
            // all and all+1 are the first two saved here, in save order, and the third is left
            // out.
            XmlElement reply = Call("GetDocInfo", ("Type", "All"), ("From", all.ToString()), ("To", (all + 1).ToString()));
            AssertSuccess(reply);
            Assert.Equal(new[] { first, second }, reply.SelectNodes("DocInfo").Cast<XmlElement>().Select(d => d.GetAttribute("ContentID")));
            // CreateDate was saved as 2026-12-14 10:30:00 and comes back in MM/dd/yyyy HH:mm:ss
            // form.
            Assert.Equal("12/14/2026 10:30:00", ((XmlElement)reply.SelectSingleNode("DocInfo")).GetAttribute("CreateDate"));
        }

        [Fact]
        public void DocumentsAreFoundByCreateDate()
        {
            var random = new Random();
            // A random moment between the years 2100 and 2899 makes a clash with another stored
            // document unlikely, so the search should count exactly one. Days stop at 28 so that
            // every month is valid.
            var date = new DateTime(2100 + random.Next(800), 1 + random.Next(12), 1 + random.Next(28), random.Next(24), random.Next(60), random.Next(60));
            string id = SaveDoc(createDate: date.ToString("MM/dd/yyyy HH:mm:ss"));
            var search = new[] { ("Field", "CreateDate"), ("SearchContent", date.ToString("MM/dd/yyyy HH:mm:ss")) };
            Assert.Equal(1, Count("Search", search));
            XmlElement reply = Call("GetDocInfo", new[] { ("Type", "Search"), ("From", "0"), ("To", "9") }.Concat(search).ToArray());
            AssertSuccess(reply);
            XmlElement doc = (XmlElement)reply.SelectSingleNode("DocInfo");
            Assert.Equal(id, doc.GetAttribute("ContentID"));
            Assert.Equal(date.ToString("MM/dd/yyyy HH:mm:ss"), doc.GetAttribute("CreateDate"));
        }

        [Fact]
        public void RevocationStatusChangesWhatIsContentRevokedAndGetDocIndexTell()
        {
            int revoked = Count("Revoked");
            string id = SaveDoc();
            // An unknown ContentID yields DocIndex -1 rather than an error code.
            Assert.Equal("-1", Call("GetDocIndex", ("ContentID", Unique("missing-")), ("Type", "All")).GetAttribute("DocIndex"));
            Assert.Equal("0", Call("IsContentRevoked", ("ContentID", id)).GetAttribute("Revoked"));
            Revoke(id, "1");
            XmlElement reply = Call("IsContentRevoked", ("ContentID", id));
            AssertSuccess(reply);
            Assert.Equal("1", reply.GetAttribute("Revoked"));
            reply = Call("GetDocIndex", ("ContentID", id), ("Type", "Revoked"));
            AssertSuccess(reply);
            // The new document is the newest revoked one, so its zero-based index in the Revoked
            // list equals the revoked count read before it was saved.
            Assert.Equal(revoked.ToString(), reply.GetAttribute("DocIndex"));
            Revoke(id, "0");
            Assert.Equal("0", Call("IsContentRevoked", ("ContentID", id)).GetAttribute("Revoked"));
            // Once restored, the document is no longer in the Revoked list, and the lookup's
            // Result is 0.
            Assert.Equal("0", Call("GetDocIndex", ("ContentID", id), ("Type", "Revoked")).GetAttribute("Result"));
        }

        [Theory]
        [InlineData("Open", 5)]
        [InlineData("Print", 3)]
        public void TimesAreCopiedPerUserThenDecreased(string kind, int times)
        {
            // The inline data pairs each kind with the limit saved here: Open 5 and Print 3. The
            // kind also builds the method and attribute names, such as GetDocOpenTimes and
            // DocOpenTimes.
            string id = SaveDoc(printTimes: 3, openTimes: 5), get = $"GetDoc{kind}Times", decrease = $"Decrease{kind}Times";
            var user = ("UserEmail", Unique("reader-") + "@example.com");
            XmlElement reply = Call(get, ("ContentID", id), user);
            AssertSuccess(reply);
            Assert.Equal(times.ToString(), reply.GetAttribute($"Doc{kind}Times"));
            AssertSuccess(Call(decrease, ("ContentID", id), user));
            AssertSuccess(Call(decrease, ("ContentID", id), user));
            // Two decreases take Open from 5 to 3 and Print from 3 to 1.
            Assert.Equal((times - 2).ToString(), Call(get, ("ContentID", id), user).GetAttribute($"Doc{kind}Times"));
            // A different email still starts from the full saved limit, so the counters are kept
            // per user.
            Assert.Equal(times.ToString(), Call(get, ("ContentID", id), ("UserEmail", "other-" + user.Item2)).GetAttribute($"Doc{kind}Times"));
        }
    }

    public class UserTests
    {
        private static bool IsRevoked(string email)
        {
            XmlElement reply = Call("IsUserRevoked", ("UserEmail", email));
            Assert.True(reply.GetAttribute("ErrorCode") == "0", reply.OuterXml);
            return reply.GetAttribute("Revoked") == "1";
        }

        /// <summary>
        /// The count of revoked user rows, which RevokeUser raises by one and RemoveUserRevocation
        /// lowers again.
        /// </summary>
        private static int UserCount() => int.Parse(Call("GetUserInfoCount").GetAttribute("Count"));

        [Fact]
        public void RevokedUsersAreCountedListedAndRemoved()
        {
            int count = UserCount();
            string email = Unique("revoked-") + "@example.com";
            // One newly revoked user adds one row, and that row lands at index count in
            // GetUserInfo. Setting both From and To to count therefore fetches just that row.
            Assert.Equal("1", Call("RevokeUser", ("UserEmail", email), ("IsGroup", "0"), ("Date", "12/14/2026 10:30:00")).GetAttribute("Result"));
            Assert.Equal(count + 1, UserCount());
            XmlElement reply = Call("GetUserInfo", ("From", count.ToString()), ("To", count.ToString()));
            Assert.Equal("0", reply.GetAttribute("ErrorCode"));
            XmlElement user = (XmlElement)reply.SelectSingleNode("UserInfo");
            Assert.Equal(email, user.GetAttribute("UserEmail"));
            Assert.Equal("0", user.GetAttribute("IsGroup"));
            Assert.Equal("12/14/2026 10:30:00", user.GetAttribute("RevokeDate"));
            // The upper-cased email is still reported as revoked, so the lookup ignores case.
            Assert.True(IsRevoked(email.ToUpperInvariant()));
            Assert.Equal("1", Call("RemoveUserRevocation", ("UserEmail", email)).GetAttribute("Result"));
            Assert.Equal(count, UserCount());
            Assert.False(IsRevoked(email));
        }

        [Fact]
        public void MembersOfARevokedDirectoryGroupAreRevoked()
        {
            const string group = "signers@example.com";
            // Clears any revocation of the group left by an earlier run before revoking it again;
            // the reply is not checked.
            Call("RemoveUserRevocation", ("UserEmail", group));
            Assert.Equal("1", Call("RevokeUser", ("UserEmail", group), ("IsGroup", "1"), ("Date", "2026-12-14 10:30:00")).GetAttribute("Result"));
            // These two addresses are never revoked by name, so they can only come out as revoked
            // through membership of the revoked group in the directory the service queries.
            Assert.True(IsRevoked("alice.smith@example.com"));
            Assert.True(IsRevoked("bob.jones@example.com"));
            Assert.False(IsRevoked(Unique("nobody-") + "@example.com"));
            Call("RemoveUserRevocation", ("UserEmail", group));
            Assert.False(IsRevoked("alice.smith@example.com"));
        }
    }

    public class SettingsTests
    {
        /// <summary>
        /// Every config key the settings tests toggle; ExConfigurationIsSignedOnceAnySettingIsOn
        /// switches all of them off to reach the unset state.
        /// </summary>
        private static readonly string[] Keys = { "Revocation", "ExtenedPolicy", "AuditLog", "PrinterSetting", "CustomWrapper" };

        private static void SetConfig(string key, string status)
        {
            XmlElement reply = Call("SetConfigStatus", ("Key", key), ("Status", status));
            Assert.True(reply.GetAttribute("ErrorCode") == "0", reply.OuterXml);
        }

        private static string[] Printers() =>
            Call("GetPrintersInfo").SelectNodes("Printer").Cast<XmlElement>().Select(p => p.GetAttribute("Name")).ToArray();

        private static void ModifyPrinters(string type, string oldPrinter, string newPrinter)
        {
            // Type is Add, Modify or Delete. Add leaves OldPrinter empty and Delete leaves
            // NewPrinter empty.
            Assert.Equal("0", Call("ModifyPrintersInfo", ("Type", type), ("OldPrinter", oldPrinter), ("NewPrinter", newPrinter)).GetAttribute("ErrorCode"));
        }

        [Fact]
        public void EachConfigKeyKeepsTheStatusSet()
        {
            // Every key ends at status 0, so the loop leaves all settings off.
            foreach (string key in Keys)
            {
                SetConfig(key, "1");
                XmlElement reply = Call("GetConfigStatus", ("Key", key));
                Assert.Equal("0", reply.GetAttribute("ErrorCode"));
                Assert.True(reply.GetAttribute("Status") == "1", key);
                SetConfig(key, "0");
                Assert.True(Call("GetConfigStatus", ("Key", key)).GetAttribute("Status") == "0", key);
            }
        }

        [Fact]
        public void PrintersAreAddedRenamedAndDeleted()
        {
            string name = Unique("printer-"), renamed = Unique("printer-");
            ModifyPrinters("Add", "", name);
            Assert.Contains(name, Printers());
            ModifyPrinters("Modify", name, renamed);
            Assert.DoesNotContain(name, Printers());
            Assert.Contains(renamed, Printers());
            ModifyPrinters("Delete", renamed, "");
            Assert.DoesNotContain(renamed, Printers());
        }

        [Fact]
        public void WrapperInfoIsSetWholeOrStatusOnly()
        {
            // The data is 6,007 characters long, so the round trip covers a value of several
            // kilobytes.
            string name = Unique("wrapper-") + ".pdf", data = "JVBERi0" + new string('A', 6000);
            Assert.Equal("1", Call("SetWrapperInfo", ("OnlyStatus", "0"), ("Status", "1"), ("WrapperFileName", name), ("WrapperFileData", data)).GetAttribute("Result"));
            XmlElement reply = Call("GetWrapperInfo");
            Assert.Equal(("1", name, data), (reply.GetAttribute("Status"), reply.GetAttribute("WrapperFileName"), reply.GetAttribute("WrapperFileData")));
            // With OnlyStatus "1" only Status is applied: the empty name and data are ignored, and
            // the earlier file name survives.
            Assert.Equal("1", Call("SetWrapperInfo", ("OnlyStatus", "1"), ("Status", "0"), ("WrapperFileName", ""), ("WrapperFileData", "")).GetAttribute("Result"));
            reply = Call("GetWrapperInfo");
            Assert.Equal(("0", name), (reply.GetAttribute("Status"), reply.GetAttribute("WrapperFileName")));
        }

        [Fact]
        public void RevocationIntervalTimeComesFromTheConfiguration()
        {
            XmlElement reply = Call("GetRevocationIntervalTime");
            Assert.Equal("0", reply.GetAttribute("ErrorCode"));
            // 30 is the value expected from the service's configuration, so this test fails if
            // that setting changes.
            Assert.Equal("30", reply.GetAttribute("RevocationIntervalTime"));
        }

        [Fact]
        public void ExConfigurationIsSignedOnceAnySettingIsOn()
        {
            // With every setting off, the service refuses to build the configuration and returns
            // an empty signature.
            foreach (string key in Keys)
                SetConfig(key, "0");
            var server = new[] { ("Server", "rms.example.com"), ("URL", "https://rms.example.com/") };
            XmlElement reply = Call("GetExConfiguration", server);
            Assert.Equal("rms extension not set", reply.GetAttribute("ErrorDes"));
            Assert.Equal("", reply.GetAttribute("SignatureData"));

            SetConfig("Revocation", "1");
            try
            {
                string printer = "p";
                // Printer names grow from "p" to "p" plus 15 x's, 16 lengths in all. The signed
                // plaintext therefore changes length one byte at a time, and the signature is
                // checked over each size.
                for (int length = 0; length < 16; length++, printer += "x")
                {
                    ModifyPrinters("Add", "", printer);
                    reply = Call("GetExConfiguration", server);
                    Assert.True(reply.GetAttribute("ErrorCode") == "0", reply.OuterXml);
                    string plaintext = reply.GetAttribute("Plaintext");
                    Assert.Contains("DynamicRevocation=\"1\"", plaintext);
                    Assert.Contains($"name=\"{printer}\"", plaintext);
                    using RSA rsa = RSA.Create();
                    // PublicKey is a Base64 SubjectPublicKeyInfo, and the signature must verify as
                    // RSA PKCS#1 v1.5 over the SHA-256 hash of the UTF-8 plaintext.
                    rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(reply.GetAttribute("PublicKey")), out _);
                    Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes(plaintext), Convert.FromBase64String(reply.GetAttribute("SignatureData")),
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), $"signature over {Encoding.UTF8.GetByteCount(plaintext)} bytes");
                    ModifyPrinters("Delete", printer, "");
                }
            }
            finally
            {
                // Revocation is switched off even when an assertion fails, so later tests start
                // with every setting off.
                SetConfig("Revocation", "0");
            }
        }
    }

    public class LogTests
    {
        private static int LogCount() => int.Parse(Call("GetLogInfoCount").GetAttribute("Count"));

        /// <summary>
        /// Every parameter is always sent, as 0 or empty when a search type does not use it.
        /// </summary>
        private static XmlElement GetLog(string type, string onePageCount = "0", string startPos = "0", string searchKey = "", string searchInfo = "") =>
            Call("GetLogInfo", ("Type", type), ("OnePageCount", onePageCount), ("StartPos", startPos), ("SearchKey", searchKey), ("SearchInfo", searchInfo));

        private static void Log(string user, string action, string copies, string time, string connectionInfo = "")
        {
            XmlElement reply = Call("LogUserOperation", ("ConnectionInfo", connectionInfo), ("User", user), ("IP", "127.0.0.1"), ("Action", action),
                ("FileName", "a.pdf"), ("PrinterName", "printer"), ("PrintRange", "1-2"), ("Copies", copies), ("Datetime", time), ("Result", "ok"));
            Assert.True(reply.GetAttribute("ErrorCode") == "0", reply.OuterXml);
        }

        [Fact]
        public void LoggedOperationsAreCountedAndSearched()
        {
            int count = LogCount();
            string user = Unique("user-");
            var random = new Random();
            // December 31 at 23:59:59 puts the second entry, one second later, at 00:00:00 on
            // January 1 of the next year. A search by minute therefore tells the two entries
            // apart.
            var time = new DateTime(2100 + random.Next(800), 12, 31, 23, 59, 59);
            Log(user, "Printed", "3", time.ToString("MM/dd/yyyy HH:mm:ss"));
            // Even with a ConnectionInfo value set, the entry lands in the same log that LogCount
            // reads, since the count rises by 2.
            Log(user, "Opened", "7", time.AddSeconds(1).ToString("MM/dd/yyyy HH:mm:ss"), "Data Source=127.0.0.1,1;Connect Timeout=2");
            Assert.Equal(count + 2, LogCount());

            XmlElement[] Entries(XmlElement reply) => reply.SelectNodes("LogInfo").Cast<XmlElement>().ToArray();
            XmlElement[] all = Entries(GetLog("SQL_search_all")).Where(e => e.GetAttribute("User") == user).ToArray();
            // The full listing puts Opened before Printed. Opened's Copies comes back empty though
            // 7 was sent, while Printed keeps 3.
            Assert.Equal(new[] { ("Opened", ""), ("Printed", "3") }, all.Select(e => (e.GetAttribute("Action"), e.GetAttribute("Copies"))));
            Assert.Equal(new[] { "1-2", "1-2" }, all.Select(e => e.GetAttribute("PrintRange")));

            // Paging one entry from StartPos count+1 returns a single entry, while Count still
            // reports the whole log, count+2.
            XmlElement page = GetLog("SQL_search_all_one_page", "1", (count + 1).ToString());
            Assert.Equal((count + 2).ToString(), page.GetAttribute("Count"));
            Assert.Single(Entries(page));

            XmlElement byUser = GetLog("SQL_search_by_key", searchKey: "User", searchInfo: user);
            Assert.Equal("2", byUser.GetAttribute("Count"));
            // A key search lists this user's entries in logging order, unlike the full listing
            // above.
            Assert.Equal(new[] { "Printed", "Opened" }, Entries(byUser).Select(e => e.GetAttribute("Action")));

            // StartPos 1 with a page size of 1 skips Printed and returns Opened, while Count stays
            // at the total number of matches, 2.
            XmlElement userPage = GetLog("SQL_search_by_key_one_page", "1", "1", "User", user);
            Assert.Equal("2", userPage.GetAttribute("Count"));
            Assert.Equal(new[] { "Opened" }, Entries(userPage).Select(e => e.GetAttribute("Action")));

            // The search text stops at the minute, so 23:59 of December 31 matches the first entry
            // but not the second, which was logged at 00:00:00.
            XmlElement byDate = GetLog("SQL_search_by_key_one_page", "1", "0", "DateTime", time.ToString("MM/dd/yyyy HH:mm"));
            Assert.Equal("1", byDate.GetAttribute("Count"));
            Assert.Equal(new[] { "Printed" }, Entries(byDate).Select(e => e.GetAttribute("Action")));
        }
    }

    public class ErrorPathTests
    {
        private static void AssertError(string code, XmlElement reply)
        {
            // Every error reply is expected to carry Result "0" next to its code.
            Assert.True(reply.GetAttribute("ErrorCode") == code, reply.OuterXml);
            Assert.Equal("0", reply.GetAttribute("Result"));
        }

        [Fact]
        public void MalformedRequestsAreRefusedWithTheirCodes()
        {
            // Codes follow the stage that fails: empty inStr 11002, input that decodes to non-XML
            // 11003, XML without a WBSRVC_Request 11004, a Method attribute that differs from the
            // web method 11005, and an unknown Type value 11006.
            AssertError("11002", CallRaw("GetLogInfoCount", ""));
            AssertError("11003", CallRaw("SaveDocInfo", Encode("not xml")));
            AssertError("11004", CallRaw("RevokeUser", Encode("<FXRMSRightExt version=\"1\"><Other/></FXRMSRightExt>")));
            AssertError("11005", CallAs("GetUserInfoCount", "GetUserInfo"));
            AssertError("11006", Call("GetDocInfoCount", ("Type", "Everything")));
        }

        [Fact]
        public void UnknownDocumentsAreReportedAsNotExisting()
        {
            string id = Unique("missing-");
            // An unknown ContentID yields 11007 for both a read and a write.
            AssertError("11007", Call("GetDocOpenTimes", ("ContentID", id), ("UserEmail", "a@example.com")));
            AssertError("11007", Call("ChangeDocumentRevocationStatus", ("ContentID", id), ("IsRevocation", "1")));
        }

        [Fact]
        public void DatabaseErrorsAreReportedWithTheirMessage()
        {
            // An unknown SearchKey yields ErrorCode -1, and ErrorDes carries the database message,
            // which names the column.
            XmlElement reply = Call("GetLogInfo", ("Type", "SQL_search_by_key"), ("OnePageCount", "0"), ("StartPos", "0"),
                ("SearchKey", "NoSuchColumn"), ("SearchInfo", "x"));
            AssertError("-1", reply);
            Assert.Contains("NoSuchColumn", reply.GetAttribute("ErrorDes"));
        }
    }
}
