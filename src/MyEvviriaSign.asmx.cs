using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Xml;
using System.Runtime.InteropServices;
using System.Configuration;


namespace PrineRix
{
    /// <summary>
    /// Interfaces summary description
    /// Version Update 1 0 2 801
    /// Add New Iterface GetConfigStatus/SetConfigStatus/GetPrintersInfo/ModifyPrintersInfo
    /// Modity Iterface GetExConfiguration
    /// Version Update 1 0 1 730
    /// Add New Iterface GetWrapperInfo/LogUserOperation /GetLogInfo/GetLogInfoCount
    /// Modity Iterface GetExConfiguration
    /// Version Update 1 0 0 810
    /// Modify Iterface IsUserRevoked to override the old interfaces that has two container parameters.
    /// </summary>
    [WebService(Namespace = "http://www.vendor.example/RMSExtWebServices")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class Service1 : System.Web.Services.WebService
    {
        /// <summary>
        /// AES password.
        /// </summary>
        public string password = "YOUR_AES_PASSWORD";
        /// <summary>
        /// Data interface define.
        /// </summary>
        public static string connStr = System.Configuration.ConfigurationManager.AppSettings["MyDB"];

        /// <summary>
        /// Time out define, unit is second.
        /// </summary>
        public static int nTimeOut = 18000;
        /// <summary>
        /// Define all error codes.
        /// </summary>
        public class ErrorCode
        {
            /// <summary>
            /// Empty string.
            /// </summary>
            public static string errorEmptyStr = "11002";
            /// <summary>
            /// Invalid XML text.
            /// </summary>
            public static string errorInvalidXML = "11003";
            /// <summary>
            /// Invalid XML node.
            /// </summary>
            public static string errorInvalidNode = "11004";
            /// <summary>
            /// Invalid Method.
            /// </summary>
            public static string errorInvalidMethod = "11005";
            /// <summary>
            /// Invalid type.
            /// </summary>
            public static string errorInvalidType = "11006";
            /// <summary>
            /// Document does not exist in database.
            /// </summary>
            public static string errorDocNotExist = "11007";
            /// <summary>
            /// Exception.
            /// </summary>
            public static string errorException = "-1";
        }

        /// <summary>
        /// The Doc define, is used to get document information from database.
        /// </summary>
        public class Doc
        {
            /// <summary>
            /// Backing fields for the properties below. SaveDocInfo is the only method here that
            /// builds a Doc: it fills each field from a request attribute and then passes the
            /// values, one by one, as the parameters of a single DocInfo insert.
            /// </summary>
            private string strContentID;
            private string strTemplateName;
            private string strCreator;
            private string strFileName;
            private string strCreateDate;
            private int nPrintTimes;
            private int nOpenTimes;
            private int nRevocationFlag;
            private int nIsRevocation;
            /// <summary>
            /// Content ID
            /// </summary>
            public string ContentID
            {
                get
                {
                    return this.strContentID;
                }
                set
                {
                    this.strContentID = value;
                }
            }
            /// <summary>
            /// The template name.
            /// </summary>
            public string TemplateName
            {
                get
                {
                    return this.strTemplateName;
                }
                set
                {
                    this.strTemplateName = value;
                }
            }
            /// <summary>
            /// The creator of seal.
            /// </summary>
            public string Creator
            {
                get
                {
                    return this.strCreator;
                }
                set
                {
                    this.strCreator = value;
                }
            }
            /// <summary>
            /// File name.
            /// </summary>
            public string FileName
            {
                get
                {
                    return this.strFileName;
                }
                set
                {
                    this.strFileName = value;
                }
            }
            /// <summary>
            /// Create date.
            /// </summary>
            public string CreateDate
            {
                get { return this.strCreateDate; }
                set { this.strCreateDate = value; }
            }

            /// <summary>
            /// Print times, initial value is 0.
            /// </summary>
            public int PrintTimes
            {
                get
                {
                    return this.nPrintTimes;
                }
                set
                {
                    this.nPrintTimes = value;
                }
            }
            /// <summary>
            /// Open times, initial value is 0.
            /// </summary>
            public int OpenTimes
            {
                get
                {
                    return this.nOpenTimes;
                }
                set
                {
                    this.nOpenTimes = value;
                }
            }
            /// <summary>
            /// Whether it could be revoked.
            /// 0-can not, 1-can
            /// </summary>
            public int RevocationFlag
            {
                get
                {
                    return this.nRevocationFlag;
                }
                set
                {
                    this.nRevocationFlag = value;
                }
            }
            /// <summary>
            /// Identify whether it revoked.
            /// 0-not to be revoked, 1-to be revoked.
            /// </summary>
            public int IsRevocation
            {
                get
                {
                    return this.nIsRevocation;
                }
                set
                {
                    this.nIsRevocation = value;
                }
            }

        }

        #region Dll static interface
        /// <summary>
        /// Native entry points in RMSFlate.dll, bound with the stdcall convention. The wrappers
        /// call the key and signing functions twice. The first call passes null output arrays, so
        /// only the size arguments are filled in. The second call passes arrays of exactly those
        /// sizes. GenerateRSAKey and RSASignData both use this two-step shape, and the encode and
        /// decode functions use fnGetLength to size their output the same way.
        /// </summary>
        [DllImport("RMSFlate.dll",
        CallingConvention = CallingConvention.StdCall,
        CharSet = CharSet.Auto)]
        public static extern void fnCreateRSAKey(int inBites, [MarshalAs(UnmanagedType.LPArray)] byte[] inByteSeed, [MarshalAs(UnmanagedType.LPArray)] byte[] outBytePubKey, ref int outPubKeySize, [MarshalAs(UnmanagedType.LPArray)] byte[] outBytePrvKey, ref int outPrvKeySize);

        /// <summary>
        /// Signs a NUL-terminated byte string with a NUL-terminated private key. When the output
        /// array is null, it only reports the signature length through outSignSize, and RSASignData
        /// uses that length to size the real buffer for the second call.
        /// </summary>
        [DllImport("RMSFlate.dll",
        CallingConvention = CallingConvention.StdCall,
        CharSet = CharSet.Auto)]
        public static extern void fnRSASign([MarshalAs(UnmanagedType.LPArray)] byte[] inByteData, [MarshalAs(UnmanagedType.LPArray)] byte[] inBytePrvKey, [MarshalAs(UnmanagedType.LPArray)] byte[] outByteSign, ref int outSignSize);

        //RMSFlate Encode.
        [DllImport("RMSFlate.dll",
        CallingConvention = CallingConvention.StdCall,
        CharSet = CharSet.Auto)]
        public static extern void fnRMSFlateEncode([MarshalAs(UnmanagedType.LPArray)] byte[] inByte, int inSize, [MarshalAs(UnmanagedType.LPArray)] byte[] outByte);

        //RMSFlate Decode.
        [DllImport("RMSFlate.dll",
        CallingConvention = CallingConvention.StdCall,
        CharSet = CharSet.Auto)]
        public static extern void fnRMSFlateDecode([MarshalAs(UnmanagedType.LPArray)] byte[] inByte, int inSize, [MarshalAs(UnmanagedType.LPArray)] byte[] outByte);

        //Get data length.
        [DllImport("RMSFlate.dll",
        CallingConvention = CallingConvention.StdCall,
        CharSet = CharSet.Auto)]
        public static extern void fnGetLength([MarshalAs(UnmanagedType.LPArray)] byte[] inByte, int inSize, ref int outSize, bool bEncode);
        #endregion

        #region Private funtions
        /// <summary>
        /// Encrypt by AES.
        /// </summary>
        /// <param name="inData">the data to be encrypted</param>
        /// <returns>the encrypted data</returns>
        private byte[] AESEncrypt(byte[] inData)
        {
            // PadRight pads with spaces up to at least 24 characters, so a 6-character ASCII
            // password becomes those 6 characters plus 18 spaces: 24 bytes, a 192-bit key. A
            // longer or non-ASCII password changes the byte count, and the Key setter accepts only
            // 16, 24 or 32 bytes. AESDecrypt derives its key the same way, so both directions of
            // every exchange depend on this one field.
            byte[] bKey = System.Text.Encoding.UTF8.GetBytes(password.PadRight(24));   // The length must be 24

            // The initialization vector
            byte[] bIV = new byte[16];
            // RijndaelManaged keeps its default 128-bit block and CBC mode, so with the 24-byte
            // key this is AES-192, and the 16-byte IV above matches the block size. AESDecrypt
            // builds the same IV and settings, so any ciphertext made here decrypts there.
            RijndaelManaged aesalg = new RijndaelManaged();
            aesalg.Key = bKey;
            aesalg.IV = bIV;
            // Zero padding rounds the ciphertext up to a whole 16-byte block: 20 input bytes give
            // 32 output bytes, and 32 input bytes stay 32. On decryption the padding cannot be
            // told apart from data, which is why DataExtract trims trailing NUL characters after
            // decrypting.
            aesalg.Padding = PaddingMode.Zeros;

            using (MemoryStream ms = new MemoryStream())
            {
                CryptoStream CS = new CryptoStream(ms, aesalg.CreateEncryptor(), CryptoStreamMode.Write);
                CS.Write(inData, 0, inData.Length);
                // FlushFinalBlock pads and encrypts the last partial block. Without it, reading ms
                // would miss the block that holds, for example, the last 4 bytes of a 20-byte
                // input.
                CS.FlushFinalBlock();
                CS.Close();
                // CS.Close also closes ms, but MemoryStream.ToArray still returns the buffered
                // bytes after the stream is closed. The result can therefore be taken here, and
                // the ms.Close that follows changes nothing.
                byte[] rgbEncrypted = ms.ToArray();
                ms.Close();
                return rgbEncrypted;
            }
        }
        /// <summary>
        /// Decrypt by AES.
        /// </summary>
        /// <param name="inData">the data to be decrypted</param>
        /// <returns>the decrypted data</returns>
        private byte[] AESDecrypt(byte[] inData)
        {
            byte[] bKey = System.Text.Encoding.UTF8.GetBytes(password.PadRight(24));

            // The initialization vector
            byte[] bIV = new byte[16];
            RijndaelManaged aesalg = new RijndaelManaged();
            aesalg.Key = bKey;
            aesalg.IV = bIV;
            aesalg.Padding = PaddingMode.Zeros;
            // With zero padding nothing is stripped on decryption, so the plaintext is exactly as
            // long as the ciphertext and this buffer holds all of it. The padding zeros stay at
            // its end until DataExtract trims them.
            byte[] fromEncrypt = new byte[inData.Length];
            MemoryStream msDecrypt = new MemoryStream(inData);
            CryptoStream CSDecrypt = new CryptoStream(msDecrypt, aesalg.CreateDecryptor(), CryptoStreamMode.Read);
            CSDecrypt.Read(fromEncrypt, 0, fromEncrypt.Length);
            CSDecrypt.Close();
            msDecrypt.Close();
            return fromEncrypt;
        }
        /// <summary>
        /// Get RMS Wrapper RSA Keys.
        /// </summary>
        /// <param name="publicKey">RSA Public Key</param>
        /// <param name="privateKey">RSA Private Key</param>
        private void GenerateRSAKey(out string publicKey, out string privateKey)
        {
            // Key size handed to the native generator. The same value goes to both calls below, so
            // the sizes reported by the first call match what the second call writes.
            int bits = 1024;
            string seedStr = null;
            RNGCryptoServiceProvider randomData = new RNGCryptoServiceProvider();
            byte[] randomBytes = new byte[4];
            int i;
            // Builds a 20-digit decimal seed from five random 4-digit numbers. Each 32-bit value
            // taken modulo 9000 falls in 0..8999, and adding 1000 gives 1000..9999. For example,
            // 4711, 1000, 9999, 5310 and 3550 concatenate to 47111000999953103550. seedStr starts
            // as null, and null plus a string is just that string, so the first pass needs no
            // special case.
            for (i = 0; i < 5; i++)
            {
                randomData.GetBytes(randomBytes);
                int randomNum = 1000 + (int)(BitConverter.ToUInt32(randomBytes, 0) % 9000);
                seedStr = seedStr + randomNum.ToString();
            }
            // The seed reaches the native side as the UTF-8 bytes of those digits. The same array
            // is passed to both calls, so the size query and the real generation see identical
            // input.
            byte[] bSeed = System.Text.Encoding.UTF8.GetBytes(seedStr);
            int pubSize = 0;
            int prvSize = 0;
            fnCreateRSAKey(bits, bSeed, null, ref pubSize, null, ref prvSize);
            // A zero size from the query means the native side produced no key. Both outs are then
            // set to empty strings, and the second, filling call is skipped.
            if (prvSize == 0 || pubSize == 0)
            {
                privateKey = "";
                publicKey = "";
                return;
            }
            byte[] outBytePub = new byte[pubSize];
            byte[] outBytePrv = new byte[prvSize];
            // The filled buffers are decoded as UTF-8, so from here on the keys travel as text.
            // GetExConfiguration stores both in ConfigurationInfo and returns the public one in
            // the response's PublicKey attribute.
            fnCreateRSAKey(bits, bSeed, outBytePub, ref pubSize, outBytePrv, ref prvSize);
            publicKey = System.Text.Encoding.UTF8.GetString(outBytePub);
            privateKey = System.Text.Encoding.UTF8.GetString(outBytePrv);
        }
        /// <summary>
        /// Sign the data by RSA private key.
        /// </summary>
        /// <param name="srcData">Data to be signed.</param>
        /// <param name="prvKey">RSA private key.</param>
        /// <param name="signedData">Signed data.</param>
        private void RSASignData(string srcData, string prvKey, out string signedData)
        {
            int signSize = 0;
            // The native signer takes bare byte arrays with no length argument. Each string
            // therefore gets a terminating NUL before encoding, which marks where it ends for the
            // native side.
            byte[] bSrcData = System.Text.Encoding.UTF8.GetBytes(srcData + "\0");
            byte[] bPrvKey = System.Text.Encoding.UTF8.GetBytes(prvKey + "\0");
            // Size query: with a null output array only signSize is written. Zero means the native
            // side gave no signature, and signedData then comes back as an empty string without a
            // second call.
            fnRSASign(bSrcData, bPrvKey, null, ref signSize);
            if (signSize == 0)
            {
                signedData = "";
                return;
            }
            byte[] outByteSign = new byte[signSize];
            fnRSASign(bSrcData, bPrvKey, outByteSign, ref signSize);
            // The signature bytes are decoded as UTF-8 text because they end up in the
            // SignatureData attribute of an XML response, next to the Plaintext they cover.
            signedData = System.Text.Encoding.UTF8.GetString(outByteSign);
        }

        /// <summary>
        /// Encode by RMSFlate.
        /// </summary>
        /// <param name="inByteSrc">data to be processed.</param>
        /// <returns>result by flate.</returns>
        private byte[] RMSFlateEncode(byte[] inByteSrc)
        {
            int outSize = 0;
            // With true, fnGetLength reports how long the encoded form of inByteSrc will be. The
            // output array is allocated at exactly that length before fnRMSFlateEncode fills it.
            fnGetLength(inByteSrc, inByteSrc.Length, ref outSize, true);
            byte[] outByteFlate = new byte[outSize];
            fnRMSFlateEncode(inByteSrc, inByteSrc.Length, outByteFlate);
            return outByteFlate;
        }
        /// <summary>
        /// Decode by RMSFlate.
        /// </summary>
        /// <param name="inByteSrc">data to be processed.</param>
        /// <returns>result by flate.</returns>
        private byte[] RMSFlateDecode(byte[] inByteSrc)
        {
            int outSize = 0;
            // The same size query with false gives the decoded length. DataExtract relies on this
            // to recover the whole AES ciphertext before it decrypts.
            fnGetLength(inByteSrc, inByteSrc.Length, ref outSize, false);
            byte[] outByte = new byte[outSize];
            fnRMSFlateDecode(inByteSrc, inByteSrc.Length, outByte);
            return outByte;
        }
        /// <summary>
        /// Encrpt and encode data by AES and RMSFlate.
        /// </summary>
        /// <param name="inData">the origin data</param>
        /// <returns>the encrypted and encoded data</returns>
        private string DataProcess(string inData)
        {
            // Response path: UTF-8 bytes, then AES, then the RMSFlate encoder, then Base64, so the
            // binary result fits in the string a web method returns. DataExtract applies the
            // inverse steps in reverse order, so any change to one of the two must be made to
            // both.
            byte[] bSrc = System.Text.Encoding.UTF8.GetBytes(inData);
            byte[] bEnAES = AESEncrypt(bSrc);
            byte[] bEnRMSFlate = RMSFlateEncode(bEnAES);
            return System.Convert.ToBase64String(bEnRMSFlate);
        }
        /// <summary>
        /// Decrypt and decode data by AES and RMSFlate.
        /// </summary>
        /// <param name="inData">the encrypted and encoded data</param>
        /// <returns>the origin data</returns>
        private string DataExtract(string inData)
        {
            // Request path, the exact reverse of DataProcess: Base64, RMSFlate decode, AES
            // decrypt, UTF-8. Text that is not valid Base64 makes FromBase64String throw a
            // FormatException. Every web method calls this before its first try block, so such an
            // exception leaves the web method instead of becoming an error response.
            byte[] bSrc = System.Convert.FromBase64String(inData);
            byte[] bDeRMSFlate = RMSFlateDecode(bSrc);
            byte[] bDeAES = AESDecrypt(bDeRMSFlate);
            string strRes = System.Text.Encoding.UTF8.GetString(bDeAES);
            // Trim removes NUL characters from both ends of the string. The ones at the end are
            // the zero padding added by AESEncrypt, which decodes as NUL characters.
            return strRes.Trim('\0');
        }

        /// <summary>
        /// Clear the rsa public key and rsa private key in database, so that a new pair is generated.
        /// </summary>
        /// <returns></returns>
        private bool EmptyPublicKeyAndPrivateKey()
        {
            // Sets both key columns to NULL in every ConfigurationInfo row. GetExConfiguration
            // generates and stores a new pair when it finds either column empty, so this forces
            // fresh keys on its next call. Any exception, from opening the connection or from the
            // update, turns into false. The three callers here ignore that result, so their
            // responses report success either way.
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    string strUpdateData = "update ConfigurationInfo set PrivateKey=NULL,PublicKey=NULL";
                    SqlCommand cmmUpdateData = new SqlCommand(strUpdateData, conn);
                    cmmUpdateData.CommandTimeout = nTimeOut;
                    cmmUpdateData.ExecuteNonQuery();
                    conn.Close();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }


        #endregion


        /// <summary>
        /// Obtain the extension configurations from the RMS extension server.
        /// </summary>
        /// <param name="inStr">Input base64 string.</param>
        /// <returns></returns>
        [WebMethod]
        public string GetExConfiguration(string inStr)
        {
            string strError = null;
            // Response template. Plaintext, SignatureData and PublicKey are used only on the
            // success paths. Each error exit removes those three attributes, so an error response
            // carries just Method, Result, ErrorDes and ErrorCode.
            string outStr = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"GetExConfiguration\" Plaintext=\"\" SignatureData=\"\" PublicKey=\"\" " +
                                    "Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            // Null or empty input is answered before any decoding, with errorEmptyStr. Even this
            // error reply goes through DataProcess, so the client decodes every returned string
            // the same way.
            if (string.IsNullOrEmpty(inStr))
            {
                attrResps.Remove(attrResps["Plaintext"]);
                attrResps.Remove(attrResps["SignatureData"]);
                attrResps.Remove(attrResps["PublicKey"]);
                // Throughout this service, Result is 0 for failure and 1 for success. ErrorCode
                // holds one of the ErrorCode strings on failure and 0 on success, and ErrorDes
                // holds a message text.
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the string you input is Empty.";
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            // Decoding happens before the try below, so only a failure of LoadXml is turned into
            // an errorInvalidXML response. The exception message is kept in strError, but the
            // response carries a fixed text instead.
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                attrResps.Remove(attrResps["Plaintext"]);
                attrResps.Remove(attrResps["SignatureData"]);
                attrResps.Remove(attrResps["PublicKey"]);
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "The xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            // The request needs FXRMSRightExt as its root, with a WBSRVC_Request child. The XPath
            // match is case-sensitive, and any other structure is answered with errorInvalidNode.
            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request";
                attrResps.Remove(attrResps["Plaintext"]);
                attrResps.Remove(attrResps["SignatureData"]);
                attrResps.Remove(attrResps["PublicKey"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            // Attributes["Method"] yields null when the attribute is absent, so the Value access
            // then throws outside any try. When present, the value must equal this method's name
            // exactly, case included, or the answer is errorInvalidMethod.
            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("GetExConfiguration"))
            {
                attrResps.Remove(attrResps["Plaintext"]);
                attrResps.Remove(attrResps["SignatureData"]);
                attrResps.Remove(attrResps["PublicKey"]);
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            // Registered name.
            string RMSServerName = Request.Attributes["Server"].Value;
            // Server and URL are copied unchanged into the signed RMSServer element. A missing
            // attribute fails on Value, and an empty one is refused below with errorInvalidNode,
            // so nothing with a blank name or address is ever signed.
            string RMSServerURL = Request.Attributes["URL"].Value;
            if (RMSServerName.Length == 0)
            {
                attrResps.Remove(attrResps["Plaintext"]);
                attrResps.Remove(attrResps["SignatureData"]);
                attrResps.Remove(attrResps["PublicKey"]);
                strError = "The xml Server value could not set empty.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }
            if (RMSServerURL.Length == 0)
            {
                attrResps.Remove(attrResps["Plaintext"]);
                attrResps.Remove(attrResps["SignatureData"]);
                attrResps.Remove(attrResps["PublicKey"]);
                strError = "The xml URL value could not set empty.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            // One connection serves every query below. It is opened before each section and closed
            // after it, so each table read starts with no reader left open from the previous one.
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    // Create XML document.
                    // Declare
                    MemoryStream outStream = new MemoryStream();
                    // The signed text is written with indentation, so its line breaks and spaces
                    // are part of the Plaintext that the signature covers. A client must verify
                    // against the attribute's exact characters, not a reformatted copy.
                    XmlTextWriter writer = new XmlTextWriter(outStream, System.Text.Encoding.UTF8);
                    writer.Formatting = Formatting.Indented;
                    writer.WriteStartDocument();
                    writer.WriteStartElement("RMSServer");
                    writer.WriteAttributeString("Name", RMSServerName);
                    writer.WriteAttributeString("URL", RMSServerURL);
                    // Status on RMSServer is always 1. Each feature's own status is carried by the
                    // child element written for it below.
                    writer.WriteAttributeString("Status", "1");

                    // ExtensionSetting
                    conn.Open();
                    // One flag per feature, each set only when its table shows that feature
                    // switched on. If all four stay false, the response is returned unsigned, with
                    // the message rms extension not set.
                    bool bRevocationOrPolicy = false;
                    bool bAuditLog = false;
                    bool bCustomWrapper = false;
                    bool bPrinterSetting = false;
                    writer.WriteStartElement("ExtensionSetting");
                    // Only the first ConfigurationInfo row is read. The update statements
                    // elsewhere have no WHERE clause and change every row alike, so the first row
                    // stands for all of them.
                    string strSearchData = "select DynamicRevocation,ExtendedRights from ConfigurationInfo";
                    SqlCommand cmmSearchData = new SqlCommand(strSearchData, conn);
                    cmmSearchData.CommandTimeout = nTimeOut;
                    SqlDataReader drData = cmmSearchData.ExecuteReader();
                    if (drData.Read())
                    {
                        int nDynamicRev = 0;
                        int nExtendedRig = 0;
                        string strDynamicRev = drData["DynamicRevocation"].ToString();
                        string strExtendedRig = drData["ExtendedRights"].ToString();
                        // An empty or NULL column becomes an empty string and keeps the value 0.
                        // Text that TryParse rejects also ends as 0, so the attribute written
                        // below is always an integer.
                        if (strDynamicRev.Length != 0)
                        {
                            int.TryParse(strDynamicRev, out nDynamicRev);
                        }
                        if (strExtendedRig.Length != 0)
                        {
                            int.TryParse(strExtendedRig, out nExtendedRig);
                        }
                        writer.WriteAttributeString("DynamicRevocation", nDynamicRev.ToString());
                        writer.WriteAttributeString("ExtendedRights", nExtendedRig.ToString());
                        // The feature counts as on only when a value is exactly 1. Other numbers,
                        // such as 2 or -1, are written into the attribute as they are but do not
                        // set the flag.
                        if (1 == nDynamicRev || 1 == nExtendedRig)
                            bRevocationOrPolicy = true;
                    }
                    else
                    {
                        // Without a ConfigurationInfo row both settings are reported as 0.
                        // ExtensionSetting then has the same two attributes as when a row exists.
                        writer.WriteAttributeString("DynamicRevocation", "0");
                        writer.WriteAttributeString("ExtendedRights", "0");
                    }
                    writer.WriteEndElement();
                    // Closing the connection also ends the reader still open on it. Unless the
                    // connection string enables multiple active result sets, the next
                    // ExecuteReader on this connection could not run while drData is open.
                    conn.Close();

                    // DateBaseInfo
                    conn.Open();
                    // LogSetting copies the log database's connection details, server, database,
                    // table, user name and password, from the first LogConfig row into the
                    // plaintext that is signed and returned to the client.
                    writer.WriteStartElement("LogSetting");
                    strSearchData = "select * from LogConfig";
                    cmmSearchData = new SqlCommand(strSearchData, conn);
                    cmmSearchData.CommandTimeout = nTimeOut;
                    drData = cmmSearchData.ExecuteReader();
                    if (drData.Read())
                    {
                        int nStatus = 0; //not set audit log status,the audit log will not enable by default
                        string StatusStr = drData["Status"].ToString();
                        if (StatusStr.Length != 0)
                        {
                            int.TryParse(StatusStr, out nStatus);
                        }
                        // Status is written whatever its value. Only a value of exactly 1 turns on
                        // bAuditLog.
                        writer.WriteAttributeString("Status", nStatus.ToString());
                        writer.WriteStartElement("DateBaseInfo");
                        writer.WriteAttributeString("ServerName", drData["ServerName"].ToString());
                        writer.WriteAttributeString("Database", drData["Database"].ToString());
                        writer.WriteAttributeString("Table", drData["Table"].ToString());
                        writer.WriteAttributeString("UserName", drData["UserName"].ToString());
                        writer.WriteAttributeString("Password", drData["Password"].ToString());
                        writer.WriteEndElement();
                        if (nStatus == 1)
                            bAuditLog = true;
                    }
                    else
                    {
                        // With no LogConfig row, the DateBaseInfo child is still written with
                        // empty attributes, so the plaintext has the same shape whether or not
                        // logging was ever configured.
                        writer.WriteAttributeString("Status", "0");
                        writer.WriteStartElement("DateBaseInfo");
                        writer.WriteAttributeString("ServerName", "");
                        writer.WriteAttributeString("Database", "");
                        writer.WriteAttributeString("Table", "");
                        writer.WriteAttributeString("UserName", "");
                        writer.WriteAttributeString("Password", "");
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    conn.Close();

                    // Printer Setting
                    conn.Open();
                    // PrinterLimit gets one Printer child per PrinterInfo row, named from the Port
                    // column. With no rows it is written empty, without a Status attribute, and
                    // bPrinterSetting stays false.
                    writer.WriteStartElement("PrinterLimit");
                    strSearchData = "select * from PrinterInfo";
                    cmmSearchData = new SqlCommand(strSearchData, conn);
                    cmmSearchData.CommandTimeout = nTimeOut;
                    drData = cmmSearchData.ExecuteReader();
                    // nPrinterStatus is declared outside the loop and not reset for each row. A
                    // row whose Status is empty therefore inherits the value parsed from the row
                    // before it.
                    int nPrinterStatus = 0;
                    bool bFirstPrinter = false;
                    while (drData.Read())
                    {
                        string PrinterStatusStr = drData["Status"].ToString();
                        if (PrinterStatusStr.Length != 0)
                        {
                            int.TryParse(PrinterStatusStr, out nPrinterStatus);
                        }
                        // The writer can add attributes to PrinterLimit only before its first
                        // child starts, so only the first row's status becomes the element's
                        // Status. Rows with statuses 0 then 1 give Status 0 on the element.
                        if (!bFirstPrinter)
                        {
                            writer.WriteAttributeString("Status", nPrinterStatus.ToString());
                            bFirstPrinter = true;
                        }
                        writer.WriteStartElement("Printer");
                        writer.WriteAttributeString("name", drData["Port"].ToString());
                        writer.WriteEndElement();
                        // Any row with status 1 sets bPrinterSetting. With the rows 0, 1 from the
                        // example above, the element shows Status 0, yet the printer limit still
                        // counts as switched on.
                        if (nPrinterStatus == 1)
                            bPrinterSetting = true;
                    }
                    writer.WriteEndElement();
                    conn.Close();

                    // WrapperInfo
                    conn.Open();
                    // WrapperInfo reads only the first CustomWrapper row.
                    writer.WriteStartElement("WrapperInfo");
                    strSearchData = "select * from CustomWrapper";
                    cmmSearchData = new SqlCommand(strSearchData, conn);
                    cmmSearchData.CommandTimeout = nTimeOut;
                    drData = cmmSearchData.ExecuteReader();
                    if (drData.Read())
                    {
                        int nStatus = 0;
                        string StatusStr = drData["Status"].ToString();
                        if (StatusStr.Length != 0)
                        {
                            int.TryParse(StatusStr, out nStatus);
                        }
                        writer.WriteAttributeString("Status", nStatus.ToString());
                        // The wrapper's file name and data are included only when its status is
                        // exactly 1. Any other status writes them as empty strings, so a disabled
                        // wrapper's stored data does not enter the plaintext.
                        if (nStatus == 1)
                        {
                            writer.WriteAttributeString("WrapperFileName", drData["WrapperFileName"].ToString());
                            writer.WriteAttributeString("WrapperFileData", drData["WrapperFileData"].ToString());
                            bCustomWrapper = true;
                        }
                        else
                        {
                            writer.WriteAttributeString("WrapperFileName", "");
                            writer.WriteAttributeString("WrapperFileData", "");
                        }
                    }
                    else
                    {
                        writer.WriteAttributeString("Status", "0");
                        writer.WriteAttributeString("WrapperFileName", "");
                        writer.WriteAttributeString("WrapperFileData", "");
                    }
                    // The first call closes WrapperInfo and WriteFullEndElement closes RMSServer.
                    // WriteEndDocument then closes anything still open, and Close flushes the
                    // writer into outStream.
                    writer.WriteEndElement();
                    writer.WriteFullEndElement();
                    writer.WriteEndDocument();
                    writer.Close();

                    // The stream holds the bytes the writer produced in UTF-8, starting with the
                    // XML declaration written by WriteStartDocument.
                    byte[] bSource = outStream.ToArray();
                    string strPlaintext = System.Text.Encoding.UTF8.GetString(bSource);
                    string strHead = "<RMSServer";
                    // Cutting at the first occurrence of <RMSServer drops the declaration and any
                    // byte-order mark before it. The signed Plaintext therefore begins with the
                    // root element itself.
                    int index = strPlaintext.IndexOf(strHead, 0);
                    strPlaintext = strPlaintext.Substring(index);
                    // With no feature switched on, the reply is still a success, Result 1 and
                    // ErrorCode 0, but with empty Plaintext, SignatureData and PublicKey. No key
                    // is looked up or generated.
                    if (!bCustomWrapper && !bAuditLog && !bPrinterSetting && !bRevocationOrPolicy)
                    {
                        conn.Close();
                        attrResps["Plaintext"].Value = "";
                        attrResps["SignatureData"].Value = "";
                        attrResps["PublicKey"].Value = "";
                        attrResps["Result"].Value = "1";
                        attrResps["ErrorDes"].Value = "rms extension not set";
                        attrResps["ErrorCode"].Value = "0";
                        return DataProcess(resDoc.InnerXml);
                    }

                     // Using private key to sign the data.
                    conn.Close();
                    // Reopens the connection for the key lookup after the WrapperInfo reader has
                    // been released by the close above.
                    conn.Open();
                    bool bExistKey = false;
                    string PublicKey = string.Empty;
                    string PrivateKey = string.Empty;
                    strSearchData = "select PrivateKey,PublicKey from ConfigurationInfo";
                    cmmSearchData = new SqlCommand(strSearchData, conn);
                    cmmSearchData.CommandTimeout = nTimeOut;
                    drData = cmmSearchData.ExecuteReader();
                    // Reads the stored pair from the first ConfigurationInfo row. With no row at
                    // all, both keys stay empty strings and no pair is generated here.
                    if (drData.Read())
                    {
                        PublicKey = drData["PublicKey"].ToString();
                        PrivateKey = drData["PrivateKey"].ToString();
                        // If either column is empty, both keys are replaced by a newly generated
                        // pair. EmptyPublicKeyAndPrivateKey leaves the columns in exactly this
                        // state after each settings change.
                        if(PrivateKey.Length == 0 || PublicKey.Length == 0)
                        {
                            bExistKey = false;
                            GenerateRSAKey(out PublicKey, out PrivateKey);
                        }
                    }
                    string SignedData = string.Empty;
                    // The private key signs exactly the Plaintext string placed in the response.
                    // The public key is returned alongside it, so the client can check the
                    // signature against the same text.
                    RSASignData(strPlaintext, PrivateKey, out SignedData);
                    attrResps["Plaintext"].Value = strPlaintext;
                    attrResps["SignatureData"].Value = SignedData;
                    attrResps["PublicKey"].Value = PublicKey;
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = "success";
                    attrResps["ErrorCode"].Value = "0";
                    // bExistKey is only ever set to false, so this update runs after every
                    // signing. It writes the pair, whether read or just generated, back into every
                    // ConfigurationInfo row.
                    if (!bExistKey)
                    {
                        conn.Close();
                        conn.Open();
                        strSearchData = string.Format("update ConfigurationInfo set PrivateKey=@PrivateKey,PublicKey=@PublicKey");
                        cmmSearchData = new SqlCommand(strSearchData, conn);
                        cmmSearchData.Parameters.Add(new SqlParameter("@PrivateKey", PrivateKey));
                        cmmSearchData.Parameters.Add(new SqlParameter("@PublicKey", PublicKey));
                        cmmSearchData.CommandTimeout = nTimeOut;
                        cmmSearchData.ExecuteNonQuery();
                    }
                    conn.Close();

                    // Plaintext travels as an attribute value, so the XML escaping that InnerXml
                    // applies here must be undone by whatever parses the decoded response before
                    // the signature is checked.
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    // Any database, writer or native failure after validation ends here. The three
                    // signed-output attributes are removed, ErrorCode becomes errorException, and
                    // the exception message becomes ErrorDes.
                    strError = e.Message;
                    attrResps.Remove(attrResps["Plaintext"]);
                    attrResps.Remove(attrResps["SignatureData"]);
                    attrResps.Remove(attrResps["PublicKey"]);
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    // The using block disposes conn as well. Calling Dispose on a SqlConnection a
                    // second time has no further effect.
                    if(conn != null)
                        conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Log the user operation information into the log database.
        /// </summary>
        /// <param name="inStr">Input base64 string.</param>
        /// <returns></returns>
        [WebMethod]
        public string LogUserOperation(string inStr)
        {
            string strError = null;
            // Response template with only the three status attributes. Every exit, success or
            // error, simply fills them in.
            string outStr = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"LogUserOperation\" " +
                                    "Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                strError = "the string you input is Empty.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "The xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "the xml WBSRVC node is not Request";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("LogUserOperation"))
            {
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }

            SqlConnection conn = null;
            // ConnectionInfo must be present because its Value is read. Both branches below still
            // connect with the configured connStr, whatever the attribute contains.
            string strConnString = Request.Attributes["ConnectionInfo"].Value;
            if (strConnString.Length == 0)
            {
                conn = new SqlConnection(connStr);
            }
            else
            {
                 // The caller names no database server: the log goes to the configured one.
                 conn = new SqlConnection(connStr);
            }

            // bIP and bRange record whether LogInfo has IP and PrintRange columns. They are found
            // by probing the table before the insert is built, so the same service works against
            // log tables with or without those columns.
            bool bIP = false;
            bool bRange = false;
            try
            {
                conn.Open();
                SqlCommand cmmSearchData = conn.CreateCommand();
                try
                {
                    cmmSearchData.CommandTimeout = nTimeOut;
                    // Fetches at most one row only to learn the column list. DataAdapter.Fill
                    // still creates the table schema when LogInfo is empty, so the probe also
                    // works on a table with no rows yet.
                    cmmSearchData.CommandText = "select top 1 * from LogInfo";
                    SqlDataAdapter da = new SqlDataAdapter(cmmSearchData);
                    DataSet dt = new DataSet();
                    da.Fill(dt);
                    foreach (DataColumn dc in dt.Tables[0].Columns)
                    {
                        // Column names are compared ignoring case, so a column named ip or
                        // printrange counts as present too.
                        if (string.Compare(dc.ColumnName, "IP", true) == 0)
                        {
                            bIP = true;
                        }
                        else if (string.Compare(dc.ColumnName, "PrintRange", true) == 0)
                        {
                            bRange = true;
                        }
                    }
                }
                finally
                {
                    if(cmmSearchData != null)
                        cmmSearchData.Dispose();
                }
                // The connection is only closed here, not disposed. The using block further down
                // opens it again for the insert.
                conn.Close();
            }
            catch (Exception e)
            {
                // A failed probe disposes the connection directly, because this path returns
                // before reaching the using block that would otherwise dispose it.
                conn.Dispose();
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorException;
                return DataProcess(resDoc.InnerXml);
            }

            // All nine attributes are read unconditionally. A request must carry IP, PrintRange
            // and Copies even when the table or the action means they will not be stored, and a
            // missing one throws outside any try.
            string strUser = Request.Attributes["User"].Value;
            string strIP = Request.Attributes["IP"].Value;
            string strAction = Request.Attributes["Action"].Value;
            string strFileName = Request.Attributes["FileName"].Value;
            string strPrinter = Request.Attributes["PrinterName"].Value;
            string strRange = Request.Attributes["PrintRange"].Value;
            string strCopys = Request.Attributes["Copies"].Value;
            string strTime = Request.Attributes["Datetime"].Value;
            string strResult = Request.Attributes["Result"].Value;

            bool bIsPrintedAction = false;
            // Only the exact, case-sensitive value Printed counts as a print action, and only a
            // print action stores Copies.
            if (strAction.Equals("Printed"))
                bIsPrintedAction = true;
            // using (conn) reopens the connection closed after the probe. Disposal at the end
            // covers both the success and the failure path.
            using (conn)
            {
                try
                {
                    conn.Open();
                    string strInsertLog = null;
                    // Picks one of eight insert statements from three yes/no facts: an IP column
                    // exists, the action is Printed, a PrintRange column exists. For example, any
                    // non-Printed action on a table with an IP column but no PrintRange column
                    // uses the statement that lists IP but neither PrintRange nor Copies.
                    if (bIP)
                    {
                        if (bIsPrintedAction)
                        {
                            if (bRange)
                            {
                                strInsertLog = "insert into LogInfo ([User], IP, Action, FileName, PrinterName, PrintRange, Copies, Datetime, Result) " +
                                               "values (@User, @IP, @Action, @FileName, @PrinterName, @PrintRange, @Copies, @Datetime, @Result)";
                            }
                            else
                            {
                                strInsertLog = "insert into LogInfo ([User], IP, Action, FileName, PrinterName, Copies, Datetime, Result) " +
                                               "values (@User, @IP, @Action, @FileName, @PrinterName, @Copies, @Datetime, @Result)";
                            }
                        }
                        else
                        {
                            if (bRange)
                            {
                                strInsertLog = "insert into LogInfo ([User], IP, Action, FileName, PrinterName, PrintRange, Datetime, Result) " +
                                               "values (@User, @IP, @Action, @FileName, @PrinterName, @PrintRange, @Datetime, @Result)";
                            }
                            else
                            {
                                strInsertLog = "insert into LogInfo ([User], IP, Action, FileName, PrinterName, Datetime, Result) " +
                                               "values (@User, @IP, @Action, @FileName, @PrinterName, @Datetime, @Result)";
                            }
                        }
                    }
                    else
                    {
                        if (bIsPrintedAction)
                        {
                            if (bRange)
                            {
                                strInsertLog = "insert into LogInfo ([User], Action, FileName, PrinterName, PrintRange, Copies, Datetime, Result) " +
                                                               "values (@User, @Action, @FileName, @PrinterName, @PrintRange, @Copies, @Datetime, @Result)";
                            }
                            else
                            {
                                strInsertLog = "insert into LogInfo ([User], Action, FileName, PrinterName, Copies, Datetime, Result) " +
                                                               "values (@User, @Action, @FileName, @PrinterName, @Copies, @Datetime, @Result)";
                            }
                        }
                        else
                        {
                            if (bRange)
                            {
                                strInsertLog = "insert into LogInfo ([User], Action, FileName, PrinterName, PrintRange, Datetime, Result) " +
                                                               "values (@User, @Action, @FileName, @PrinterName, @PrintRange, @Datetime, @Result)";
                            }
                            else
                            {
                                strInsertLog = "insert into LogInfo ([User], Action, FileName, PrinterName, Datetime, Result) " +
                                                               "values (@User, @Action, @FileName, @PrinterName, @Datetime, @Result)";
                            }
                        }
                    }
                    SqlCommand cmmInsertLog = new SqlCommand(strInsertLog, conn);
                    cmmInsertLog.Parameters.Add(new SqlParameter("@User", strUser));
                    cmmInsertLog.Parameters.Add(new SqlParameter("@Action", strAction));
                    cmmInsertLog.Parameters.Add(new SqlParameter("@FileName", strFileName));
                    cmmInsertLog.Parameters.Add(new SqlParameter("@PrinterName", strPrinter));
                    // Parameters are added under the same three conditions that chose the
                    // statement, so each placeholder in it gets exactly one parameter. User,
                    // Action, FileName, PrinterName, Datetime and Result are stored in every case.
                    if (bIsPrintedAction)
                    {
                        cmmInsertLog.Parameters.Add(new SqlParameter("@Copies", strCopys));
                    }
                    cmmInsertLog.Parameters.Add(new SqlParameter("@Datetime", strTime));
                    cmmInsertLog.Parameters.Add(new SqlParameter("@Result", strResult));
                    if (bIP)
                    {
                        cmmInsertLog.Parameters.Add(new SqlParameter("@IP", strIP));
                    }
                    if (bRange)
                    {
                        cmmInsertLog.Parameters.Add(new SqlParameter("@PrintRange", strRange));
                    }
                    cmmInsertLog.CommandTimeout = nTimeOut;
                    // Datetime and Copies are passed as the request's strings, and the database
                    // converts them to the column types. A value it cannot convert fails the
                    // insert, and the failure is reported as errorException.
                    cmmInsertLog.ExecuteNonQuery();
                    conn.Close();
                    strError = "success";
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = "0";
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }
        }
        /// <summary>
        /// Save the document information into the database.
        /// </summary>
        /// <param name="inStr"></param>
        /// <returns></returns>
        [WebMethod]
        public string SaveDocInfo(string inStr)
        {
            string strError = null;
            // Response template with only the three status attributes. The new document's
            // ContentID is not echoed back.
            string outStr = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"SaveDocInfo\" " +
                                    "Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                strError = "the string you input is Empty.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "The xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "the xml WBSRVC node is not Request";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("SaveDocInfo"))
            {
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            // The Doc is filled before the try, so a missing attribute, or a count that int.Parse
            // rejects, ends the method with that exception instead of an error response.
            Doc docInfo = new Doc();
            docInfo.ContentID = Request.Attributes["ContentID"].Value;
            docInfo.TemplateName = Request.Attributes["TemplateName"].Value;
            docInfo.Creator = Request.Attributes["Creator"].Value;
            docInfo.FileName = Request.Attributes["FileName"].Value;
            docInfo.CreateDate = Request.Attributes["CreateDate"].Value;
            // PrintTimes and OpenTimes are the per-document allowances. GetDocPrintTimes and
            // GetDocOpenTimes copy them into a user's own row the first time that user asks.
            docInfo.PrintTimes = int.Parse(Request.Attributes["PrintTimes"].Value);
            docInfo.OpenTimes = int.Parse(Request.Attributes["OpenTimes"].Value);
            // RevocationFlag decides whether the document takes part in revocation at all. Every
            // revocation, count, listing and index query in this service filters on
            // RevocationFlag=1.
            docInfo.RevocationFlag = int.Parse(Request.Attributes["RevocationFlag"].Value);
            // A new document always starts as not revoked. ChangeDocumentRevocationStatus is what
            // later sets IsRevocation to 1.
            docInfo.IsRevocation = 0;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    // Each call inserts a new row. Saving the same ContentID again is a second
                    // insert; whether the table accepts it depends on its constraints, and a
                    // rejection is reported as errorException.
                    string strInsertDoc = "insert into DocInfo (ContentID, TemplateName, Creator, FileName, CreateDate, PrintTimes, OpenTimes, RevocationFlag, IsRevocation) " +
                                           "values (@ContentID, @TemplateName, @Creator, @FileName, @CreateDate, @PrintTimes, @OpenTimes, @RevocationFlag, @IsRevocation)";
                    SqlCommand cmmInsertDoc = new SqlCommand(strInsertDoc, conn);
                    cmmInsertDoc.Parameters.Add(new SqlParameter("@ContentID", docInfo.ContentID));
                    cmmInsertDoc.Parameters.Add(new SqlParameter("@TemplateName", docInfo.TemplateName));
                    cmmInsertDoc.Parameters.Add(new SqlParameter("@Creator", docInfo.Creator));
                    cmmInsertDoc.Parameters.Add(new SqlParameter("@FileName", docInfo.FileName));
                    cmmInsertDoc.Parameters.Add(new SqlParameter("@CreateDate", docInfo.CreateDate));
                    cmmInsertDoc.Parameters.Add(new SqlParameter("@PrintTimes", docInfo.PrintTimes));
                    cmmInsertDoc.Parameters.Add(new SqlParameter("@OpenTimes", docInfo.OpenTimes));
                    cmmInsertDoc.Parameters.Add(new SqlParameter("@RevocationFlag", docInfo.RevocationFlag));
                    cmmInsertDoc.Parameters.Add(new SqlParameter("@IsRevocation", docInfo.IsRevocation));
                    cmmInsertDoc.CommandTimeout = nTimeOut;
                    cmmInsertDoc.ExecuteNonQuery();
                    conn.Close();
                    strError = "success";
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = "0";
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }
        }
        /// <summary>
        /// Get the revocation interval time
        /// </summary>
        /// <param name="inStr">Input base64 string.</param>
        /// <returns></returns>
        [WebMethod]
        public string GetRevocationIntervalTime(string inStr)
        {
            string strError = null;
            string outStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"GetRevocationIntervalTime\" " +
                                    "Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                strError = "the string you input is Empty.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "The xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "the xml WBSRVC node is not Request";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("GetRevocationIntervalTime"))
            {
                strError = "The xml Method attribute is not match this interface..";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    // Only the first ConfigurationInfo row is read.
                    string strSearchData = "select RevocationIntervalTime from ConfigurationInfo";
                    SqlCommand cmmSearchData = new SqlCommand(strSearchData, conn);
                    cmmSearchData.CommandTimeout = nTimeOut;
                    SqlDataReader drData = cmmSearchData.ExecuteReader();
                    if (drData.Read())
                    {
                        // The value is inserted right after Result, giving the attribute order
                        // Method, Result, RevocationIntervalTime, ErrorDes, ErrorCode. A NULL
                        // column becomes an empty string.
                        XmlAttribute revokeInfo = resDoc.CreateAttribute("RevocationIntervalTime");
                        revokeInfo.Value = drData["RevocationIntervalTime"].ToString();
                        attrResps.InsertAfter(revokeInfo, attrResps["Result"]);
                    }
                    else
                    {
                        XmlAttribute revokeInfo = resDoc.CreateAttribute("RevocationIntervalTime");
                        // With no configuration row, the interval falls back to 30.
                        revokeInfo.Value = "30";
                        attrResps.InsertAfter(revokeInfo, attrResps["Result"]);
                    }
                    drData.Close();
                    conn.Close();
                    strError = "success";
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = "0";
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }
        }
        /// <summary>
        /// Decrease print times.
        /// </summary>
        /// <param name="inStr">Input base64 string.</param>
        /// <returns>Out base64 string.</returns>
        [WebMethod]
        public string DecreasePrintTimes(string inStr)
        {
            string strError = null;
            // The response echoes ContentID and UserEmail. The empty-input, invalid-XML and
            // wrong-method exits remove them, while a database error keeps them, filled with the
            // request's values.
            string outStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"DecreasePrintTimes\" ContentID=\"\" " +
                                    "UserEmail=\"\" Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                attrResps.Remove(attrResps["ContentID"]);
                attrResps.Remove(attrResps["UserEmail"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the string you input is Empty.";
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                attrResps.Remove(attrResps["ContentID"]);
                attrResps.Remove(attrResps["UserEmail"]);
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "The xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            // Unlike the other early exits here, this one keeps ContentID and UserEmail in the
            // response, left empty.
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("DecreasePrintTimes"))
            {
                attrResps.Remove(attrResps["ContentID"]);
                attrResps.Remove(attrResps["UserEmail"]);
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            // Both values are used as given, without trimming or case folding, so they must match
            // the stored row as the database compares them.
            string strContentID = Request.Attributes["ContentID"].Value;
            string strEmail = Request.Attributes["UserEmail"].Value;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    // Subtracts one from the matching per-user row, so 3 becomes 2. The statement
                    // has no lower bound, so 0 becomes -1. When no row matches nothing changes,
                    // yet the answer is still success, because the affected-row count is not
                    // checked.
                    string strUpdateData = string.Format("update UserPrintTimes set PrintTimes=PrintTimes-1 where ContentID=@ContentID and UserEmail=@UserEmail");
                    SqlCommand cmmUpdateData = new SqlCommand(strUpdateData, conn);
                    cmmUpdateData.Parameters.Add(new SqlParameter("@ContentID", strContentID));
                    cmmUpdateData.Parameters.Add(new SqlParameter("@UserEmail", strEmail));
                    cmmUpdateData.CommandTimeout = nTimeOut;
                    cmmUpdateData.ExecuteNonQuery();
                    conn.Close();
                    strError = "success";
                    attrResps["ContentID"].Value = strContentID;
                    attrResps["UserEmail"].Value = strEmail;
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = "0";
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["ContentID"].Value = strContentID;
                    attrResps["UserEmail"].Value = strEmail;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
            }
        }

        /// <summary>
        /// Decrease open times.
        /// </summary>
        /// <param name="inStr">Input base64 string.</param>
        /// <returns></returns>
        [WebMethod]
        public string DecreaseOpenTimes(string inStr)
        {
            string strError = null;
            // Same request and response shape as DecreasePrintTimes, working on UserOpenTimes
            // instead. Here every early error exit removes ContentID and UserEmail.
            string outStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"DecreaseOpenTimes\" ContentID=\"\" " +
                                    "UserEmail=\"\" Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                attrResps.Remove(attrResps["ContentID"]);
                attrResps.Remove(attrResps["UserEmail"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the string you input is Empty.";
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps.Remove(attrResps["ContentID"]);
                attrResps.Remove(attrResps["UserEmail"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the xml you input is invalid.";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "3.\tThe xml WBSRVC node is not Request";
                attrResps.Remove(attrResps["ContentID"]);
                attrResps.Remove(attrResps["UserEmail"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("DecreaseOpenTimes"))
            {
                strError = "The xml Method attribute is not match this interface";
                attrResps.Remove(attrResps["ContentID"]);
                attrResps.Remove(attrResps["UserEmail"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            string strContentID = Request.Attributes["ContentID"].Value;
            string strEmail = Request.Attributes["UserEmail"].Value;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    // Decrements the user's open count in UserOpenTimes. As in the print version,
                    // there is no floor, and success is reported even when no row matched.
                    string strUpdateData = string.Format("update UserOpenTimes set OpenTimes=OpenTimes-1 where ContentID=@ContentID and UserEmail=@UserEmail");
                    SqlCommand cmmUpdateData = new SqlCommand(strUpdateData, conn);
                    cmmUpdateData.Parameters.Add(new SqlParameter("@ContentID", strContentID));
                    cmmUpdateData.Parameters.Add(new SqlParameter("@UserEmail", strEmail));
                    cmmUpdateData.CommandTimeout = nTimeOut;
                    cmmUpdateData.ExecuteNonQuery();
                    conn.Close();
                    strError = "success";
                    attrResps["ContentID"].Value = strContentID;
                    attrResps["UserEmail"].Value = strEmail;
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = "0";
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["ContentID"].Value = strContentID;
                    attrResps["UserEmail"].Value = strEmail;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
            }
        }
        /// <summary>
        /// Get the document open times according to user emaill and document id.
        /// </summary>
        /// <param name="inStr">Input base64 string.</param>
        /// <returns></returns>
        [WebMethod]
        public string GetDocOpenTimes(string inStr)
        {
            // Starts at 0 but is always replaced by the document's OpenTimes before it is used,
            // because a missing document returns early.
            string strOpenTimes = "0";
            string strError = null;
            string outStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"GetDocOpenTimes\" ContentID=\"\" " +
                                    "UserEmail=\"\" Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                strError = "the string you input is Empty.";
                attrResps.Remove(attrResps["ContentID"]);
                attrResps.Remove(attrResps["UserEmail"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps.Remove(attrResps["ContentID"]);
                attrResps.Remove(attrResps["UserEmail"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request";
                attrResps.Remove(attrResps["ContentID"]);
                attrResps.Remove(attrResps["UserEmail"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("GetDocOpenTimes"))
            {
                strError = "The xml Method attribute is not match this interface";
                attrResps.Remove(attrResps["ContentID"]);
                attrResps.Remove(attrResps["UserEmail"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            string strContentID = Request.Attributes["ContentID"].Value;
            string strEmail = Request.Attributes["UserEmail"].Value;

            // Get doc open times.
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    // Step one of three: the document must exist in DocInfo, and its OpenTimes is
                    // the allowance a new user starts with. Without a DocInfo row the answer is
                    // errorDocNotExist, even if the user already has a row of their own.
                    string strSearchDoc = "select OpenTimes from DocInfo where ContentID=@ContentID";
                    SqlCommand cmmSearchDoc = new SqlCommand(strSearchDoc, conn);
                    cmmSearchDoc.Parameters.Add(new SqlParameter("@ContentID", strContentID));
                    cmmSearchDoc.CommandTimeout = nTimeOut;
                    SqlDataReader drDoc = cmmSearchDoc.ExecuteReader();
                    if (drDoc.Read())
                    {
                        strOpenTimes = drDoc["OpenTimes"].ToString();
                    }
                    else
                    {
                        strError = "This document information is not exist in webservice database.";
                        attrResps["ContentID"].Value = strContentID;
                        attrResps["UserEmail"].Value = strEmail;
                        attrResps["Result"].Value = "0";
                        attrResps["ErrorDes"].Value = strError;
                        attrResps["ErrorCode"].Value = ErrorCode.errorDocNotExist;
                        return DataProcess(resDoc.InnerXml);
                    }
                    drDoc.Close();
                    conn.Close();
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["ContentID"].Value = strContentID;
                    attrResps["UserEmail"].Value = strEmail;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }

            // Step two: an existing per-user row wins. Its current count is returned as
            // DocOpenTimes, and the document's allowance is left untouched.
            using (SqlConnection conn =new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    string strSearchDoc = "select OpenTimes from UserOpenTimes where ContentID=@ContentID and UserEmail=@UserEmail";
                    SqlCommand cmmSearchDoc = new SqlCommand(strSearchDoc, conn);
                    cmmSearchDoc.Parameters.Add(new SqlParameter("@ContentID", strContentID));
                    cmmSearchDoc.Parameters.Add(new SqlParameter("@UserEmail", strEmail));
                    cmmSearchDoc.CommandTimeout = nTimeOut;
                    SqlDataReader drDoc = cmmSearchDoc.ExecuteReader();
                    if (drDoc.Read())
                    {
                        // DocOpenTimes goes right after Result, the same place the insert path
                        // below puts it.
                        XmlAttribute openTimeInfo = resDoc.CreateAttribute("DocOpenTimes");
                       
                        openTimeInfo.Value = drDoc["OpenTimes"].ToString();
                        attrResps.InsertAfter(openTimeInfo, attrResps["Result"]);
                        drDoc.Close();
                        conn.Close();
                        attrResps["ContentID"].Value = strContentID;
                        attrResps["UserEmail"].Value = strEmail;
                        attrResps["Result"].Value = "1";
                        attrResps["ErrorDes"].Value = "Success";
                        attrResps["ErrorCode"].Value = "0";
                        return DataProcess(resDoc.InnerXml);
                    }
                    drDoc.Close();
                    conn.Close();
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["ContentID"].Value = strContentID;
                    attrResps["UserEmail"].Value = strEmail;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }

            // Write new open times.
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    // Step three, reached only for a user seen for the first time: a row is
                    // inserted with the document's allowance, and that value is returned. Example:
                    // DocInfo OpenTimes 5; the first call inserts and returns 5, DecreaseOpenTimes
                    // makes it 4, and the next call returns 4 from step two.
                    string strUpdateRecord = "insert into UserOpenTimes (ContentID, UserEmail, OpenTimes) values (@ContentID, @UserEmail, @OpenTimes)";
                    SqlCommand cmmUpdateRecord = new SqlCommand(strUpdateRecord, conn);
                    cmmUpdateRecord.Parameters.Add(new SqlParameter("@ContentID", strContentID));
                    cmmUpdateRecord.Parameters.Add(new SqlParameter("@UserEmail", strEmail));
                    cmmUpdateRecord.Parameters.Add(new SqlParameter("@OpenTimes", strOpenTimes));
                    cmmUpdateRecord.CommandTimeout = nTimeOut;
                    cmmUpdateRecord.ExecuteNonQuery();
                    conn.Close();
                    XmlAttribute openTimeInfo = resDoc.CreateAttribute("DocOpenTimes");
                    openTimeInfo.Value = strOpenTimes;
                    attrResps.InsertAfter(openTimeInfo, attrResps["Result"]);
                    strError = "success";
                    attrResps["ContentID"].Value = strContentID;
                    attrResps["UserEmail"].Value = strEmail;
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = "0";
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["ContentID"].Value = strContentID;
                    attrResps["UserEmail"].Value = strEmail;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }
        }
        /// <summary>
        /// Get the document print times according to user emaill and document id.
        /// </summary>
        /// <param name="inStr">Input base64 string.</param>
        /// <returns></returns>
        [WebMethod]
        public string GetDocPrintTimes(string inStr)
        {
            // Starts at 0 but is replaced by the document's PrintTimes before the insert below
            // uses it.
            string strPrintTimes = "0";
            string strError = null;
            string outStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"GetDocPrintTimes\" ContentID=\"\" " +
                                    "UserEmail=\"\" Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                attrResps.Remove(attrResps["ContentID"]);
                attrResps.Remove(attrResps["UserEmail"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the string you input is empty";
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps.Remove(attrResps["ContentID"]);
                attrResps.Remove(attrResps["UserEmail"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request";
                attrResps.Remove(attrResps["ContentID"]);
                attrResps.Remove(attrResps["UserEmail"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("GetDocPrintTimes"))
            {
                strError = "The xml Method attribute is not match this interface.";
                attrResps.Remove(attrResps["ContentID"]);
                attrResps.Remove(attrResps["UserEmail"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            string strContentID = Request.Attributes["ContentID"].Value;
            string strEmail = Request.Attributes["UserEmail"].Value;

            // Check whether the user print times is exceeded.
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    // Checks the per-user row first, the reverse of the order in GetDocOpenTimes.
                    // A user who already has a row gets its count even if the DocInfo row no
                    // longer exists.
                    string strSearchDoc = "select PrintTimes from UserPrintTimes where ContentID=@ContentID and UserEmail=@UserEmail";
                    SqlCommand cmmSearchDoc = new SqlCommand(strSearchDoc, conn);
                    cmmSearchDoc.Parameters.Add(new SqlParameter("@ContentID", strContentID));
                    cmmSearchDoc.Parameters.Add(new SqlParameter("@UserEmail", strEmail));
                    cmmSearchDoc.CommandTimeout = nTimeOut;
                    SqlDataReader drDoc = cmmSearchDoc.ExecuteReader();
                    if (drDoc.Read())
                    {
                        XmlAttribute printTimeInfo = resDoc.CreateAttribute("DocPrintTimes");
                        printTimeInfo.Value =drDoc["PrintTimes"].ToString();
                        attrResps.InsertAfter(printTimeInfo, attrResps["Result"]);
                        drDoc.Close();
                        conn.Close();
                        attrResps["ContentID"].Value = strContentID;
                        attrResps["UserEmail"].Value = strEmail;
                        attrResps["Result"].Value = "1";
                        attrResps["ErrorDes"].Value = "Success";
                        attrResps["ErrorCode"].Value = "0";
                        return DataProcess(resDoc.InnerXml);
                    }
                    drDoc.Close();
                    conn.Close();
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["ContentID"].Value = strContentID;
                    attrResps["UserEmail"].Value = strEmail;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }

            // Get doc print times.
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    // Reached only for a first-time user. The document's PrintTimes is the
                    // starting allowance, and a missing document is answered with
                    // errorDocNotExist.
                    string strSearchDoc = "select PrintTimes from DocInfo where ContentID=@ContentID";
                    SqlCommand cmmSearchDoc = new SqlCommand(strSearchDoc, conn);
                    cmmSearchDoc.Parameters.Add(new SqlParameter("@ContentID", strContentID));
                    cmmSearchDoc.CommandTimeout = nTimeOut;
                    SqlDataReader drDoc = cmmSearchDoc.ExecuteReader();
                    if (drDoc.Read())
                    {
                        strPrintTimes = drDoc["PrintTimes"].ToString();
                    }
                    else
                    {
                        strError = "This document information is not exist in webservice database.";
                        attrResps["ContentID"].Value = strContentID;
                        attrResps["UserEmail"].Value = strEmail;
                        attrResps["Result"].Value = "0";
                        attrResps["ErrorDes"].Value = strError;
                        attrResps["ErrorCode"].Value = ErrorCode.errorDocNotExist;
                        return DataProcess(resDoc.InnerXml);
                    }
                    drDoc.Close();
                    conn.Close();
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["ContentID"].Value = strContentID;
                    attrResps["UserEmail"].Value = strEmail;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }

            // Write new print times.
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    // Seeds the user's row with the document's allowance and returns it.
                    // DecreasePrintTimes counts it down from there, for example 2, then 1, then 0.
                    string strUpdateRecord = "insert into UserPrintTimes (ContentID, UserEmail, PrintTimes) values (@ContentID, @UserEmail, @PrintTimes)";
                    SqlCommand cmmUpdateRecord = new SqlCommand(strUpdateRecord, conn);
                    cmmUpdateRecord.Parameters.Add(new SqlParameter("@ContentID", strContentID));
                    cmmUpdateRecord.Parameters.Add(new SqlParameter("@UserEmail", strEmail));
                    cmmUpdateRecord.Parameters.Add(new SqlParameter("@PrintTimes", strPrintTimes));
                    cmmUpdateRecord.CommandTimeout = nTimeOut;
                    cmmUpdateRecord.ExecuteNonQuery();
                    conn.Close();
                    XmlAttribute printTimeInfo = resDoc.CreateAttribute("DocPrintTimes");
                    printTimeInfo.Value = strPrintTimes;
                    attrResps.InsertAfter(printTimeInfo, attrResps["Result"]);
                    strError = "success";
                    attrResps["ContentID"].Value = strContentID;
                    attrResps["UserEmail"].Value = strEmail;
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = "0";
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["ContentID"].Value = strContentID;
                    attrResps["UserEmail"].Value = strEmail;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }
        }
        /// <summary>
        /// Check whether document is revoked by content id.
        /// </summary>
        /// <param name="inStr">Input base64 string.</param>
        /// <returns></returns>
        [WebMethod]
        public string IsContentRevoked(string inStr)
        {
            string strError = null;
            string outStr = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"IsContentRevoked\" ContentID=\"\" " +
                                    "Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                strError = "the string you input is Empty.";
                attrResps.Remove(attrResps["ContentID"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps.Remove(attrResps["ContentID"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request";
                attrResps.Remove(attrResps["ContentID"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("IsContentRevoked"))
            {
                strError = "The xml Method attribute is not match this interface.";
                attrResps.Remove(attrResps["ContentID"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            string strContentID = Request.Attributes["ContentID"].Value;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    // Only documents saved with RevocationFlag 1 are found. A document that exists
                    // but cannot be revoked gets the same errorDocNotExist answer as one that is
                    // missing.
                    string strSearchData = "select IsRevocation from DocInfo where ContentID=@ContentID and RevocationFlag=1";
                    SqlCommand cmmSearchData = new SqlCommand(strSearchData, conn);
                    cmmSearchData.Parameters.Add(new SqlParameter("@ContentID", strContentID));
                    cmmSearchData.CommandTimeout = nTimeOut;
                    SqlDataReader drData = cmmSearchData.ExecuteReader();
                    if (drData.Read())
                    {
                        XmlAttribute revokeInfo = resDoc.CreateAttribute("Revoked");
                        // Convert.ToBoolean on a string accepts only True or False, ignoring case
                        // and surrounding spaces; a bit column reads that way. Any other text
                        // throws and is reported as errorException.
                        bool IsRevoked = System.Convert.ToBoolean(drData[0].ToString());
                        if (true == IsRevoked)
                        {
                            revokeInfo.Value = "1";
                        }
                        else
                        {
                            revokeInfo.Value = "0";
                        }
                        // Revoked is added after Result as 1 or 0, whatever form the column itself
                        // uses.
                        attrResps.InsertAfter(revokeInfo, attrResps["Result"]);
                    }
                    else
                    {
                        strError = "This document information is not exist in webservice database.";
                        attrResps["ContentID"].Value = strContentID;
                        attrResps["Result"].Value = "0";
                        attrResps["ErrorDes"].Value = strError;
                        attrResps["ErrorCode"].Value = ErrorCode.errorDocNotExist;
                        return DataProcess(resDoc.InnerXml);
                    }
                    drData.Close();
                    conn.Close();
                    strError = "success";
                    attrResps["ContentID"].Value = strContentID;
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = "0";
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["ContentID"].Value = strContentID;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Check whether this user is revoked.
        /// </summary>
        /// <param name="inStr">Input base64 string.</param>
        /// <returns></returns>
        [WebMethod]
        public string IsUserRevoked(string inStr)
        {
            string strError = null;
            string outStr = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"IsUserRevoked\" UserEmail=\"\" Result=\"\" " +
                                    "ErrorDes=\"\" ErrorCode=\"\" />" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                strError = "the string you input is Empty.";
                attrResps.Remove(attrResps["UserEmail"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps.Remove(attrResps["UserEmail"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request";
                attrResps.Remove(attrResps["UserEmail"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("IsUserRevoked"))
            {
                strError = "The xml Method attribute is not match this interface.";
                attrResps.Remove(attrResps["UserEmail"]);
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            string strEmail = Request.Attributes["UserEmail"].Value;

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();

                    // Get all record in revocation database.
                    ArrayList allRevocationUsers = new ArrayList();   // array

                    XmlAttribute revokeInfo = resDoc.CreateAttribute("Revoked");

                    // Loads every revocation entry on each call and builds one list of lower-cased
                    // addresses. The requested email is then matched against the whole list.
                    string strRevokeUser = "select * from RevocationUser";
                    SqlCommand cmmRevokeUser = new SqlCommand(strRevokeUser, conn);
                    cmmRevokeUser.CommandTimeout = nTimeOut;
                    SqlDataReader drRevokeUser = cmmRevokeUser.ExecuteReader();
                    while (drRevokeUser.Read())
                    {
                        // IsGroup is parsed with Convert.ToBoolean, so it must read as True or
                        // False. Other text throws and ends in errorException.
                        bool bIsGroup = System.Convert.ToBoolean(drRevokeUser["IsGroup"].ToString());
                        if (bIsGroup)
                        {
                            // A group entry revokes both the group's own address and each member
                            // address found in the directory. A group with two mail-enabled
                            // members adds three entries to the list.
                            allRevocationUsers.Add(drRevokeUser["UserEmail"].ToString().ToLower());
                            // The directory is queried once per group entry while the revocation
                            // reader is still open. A directory failure is rethrown by
                            // GetADGroupMembers and answered with errorException.
                            ArrayList revokedGroupList = GetADGroupMembers(drRevokeUser["UserEmail"].ToString());
                            for (int i = 0; i < revokedGroupList.Count; i++)
                            {
                                allRevocationUsers.Add(revokedGroupList[i].ToString().ToLower());
                            }
                        }
                        else
                        {
                            allRevocationUsers.Add(drRevokeUser["UserEmail"].ToString().ToLower());
                        }
                    }

                    // Lowering both sides makes the match case-insensitive. ArrayList.Contains
                    // compares strings by value.
                    if (allRevocationUsers.Contains(strEmail.ToLower()))
                    {
                        revokeInfo.Value = "1";
                    }
                    else
                    {
                        revokeInfo.Value = "0";
                    }
                    // Revoked goes right after Result, as 1 when the address or one of its groups
                    // is listed and 0 otherwise.
                    attrResps.InsertAfter(revokeInfo, attrResps["Result"]);
                    drRevokeUser.Close();

                    conn.Close();
                    strError = "success";
                    attrResps["UserEmail"].Value = strEmail;
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = "0";
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["UserEmail"].Value = strEmail;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Get documents count number.
        /// </summary>
        /// <param name="inStr">Input base64 string.</param>
        /// <returns></returns>
        [WebMethod]
        public string GetDocInfoCount(string inStr)
        {
            int nDocInfoCount = 0;
            string strError = null;
            string outStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"GetDocInfoCount\" " +
                                    "Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the string you input is empty";
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("GetDocInfoCount"))
            {
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            // Type must be present. Its value, compared ignoring case, picks the filter below.
            string strType = Request.Attributes["Type"].Value;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    // Read database get list.
                    // Open the database
                    conn.Open();

                    string strSearchData = null;
                    SqlCommand cmmSearchData = null;

                    if (string.Equals(strType, "Revoked", StringComparison.OrdinalIgnoreCase))
                    {
                        // Revoked counts revocable documents that are currently revoked.
                        // GetDocInfo and GetDocIndex use the same filters for Revoked, NotRevoked
                        // and All, so counts, pages and indexes agree for a given Type.
                        strSearchData = "select count(1) from (select * from DocInfo where RevocationFlag=1 and IsRevocation=1)a";
                        cmmSearchData = new SqlCommand(strSearchData, conn);
                    }
                    else if (string.Equals(strType, "NotRevoked", StringComparison.OrdinalIgnoreCase))
                    {
                        strSearchData = "select count(1) from (select * from DocInfo where RevocationFlag=1 and IsRevocation=0)a";
                        cmmSearchData = new SqlCommand(strSearchData, conn);
                    }
                    else if (string.Equals(strType, "All", StringComparison.OrdinalIgnoreCase))
                    {
                        // All still covers revocable documents only, those with RevocationFlag 1,
                        // whether revoked or not.
                        strSearchData = "select count(1) from  DocInfo where RevocationFlag=1";
                        cmmSearchData = new SqlCommand(strSearchData, conn);
                    }
                    else if (string.Equals(strType, "Search", StringComparison.OrdinalIgnoreCase))
                    {
                        // Search looks only among revocable documents that are not revoked. It
                        // counts those whose chosen column contains SearchContent as a substring;
                        // charindex returns 0 when the text is absent, so >0 means found.
                        string strField = Request.Attributes["Field"].Value;
                        string strInput = Request.Attributes["SearchContent"].Value;
                        strSearchData = "select count(1) from (select * from (select * from DocInfo where RevocationFlag=1 and IsRevocation=0)a where charindex(@searchContent, {0})>0)b";
                        // The exact, case-sensitive name CreateDate is replaced by an expression:
                        // style 101 gives mm/dd/yyyy and style 108 gives hh:mi:ss. The searched
                        // text then has the MM/DD/YYYY HH:MM:SS shape that GetDocInfo returns.
                        if(strField.Equals("CreateDate"))
                        {
                            strField = "Convert(nvarchar(50),CreateDate,101) + ' ' + Convert(nvarchar(50),CreateDate,108)";
                        }
                        else
                        {
                            // Any other field name is wrapped in brackets with each ] doubled, so
                            // the whole value is read as one column name: FileName becomes
                            // [FileName], and a]b becomes [a]]b]. A name that is not a DocInfo
                            // column fails the query and returns errorException.
                            strField = "[" + strField.Replace("]", "]]") + "]";
                        }
                        // Only the column goes into the text through string.Format. The search
                        // text itself is the @searchContent parameter.
                        cmmSearchData = new SqlCommand(string.Format(strSearchData, strField), conn);
                        cmmSearchData.Parameters.Add(new SqlParameter("@searchContent", strInput));
                    }
                    else
                    {
                        // Unknown Type values end with errorInvalidType, and the value is echoed
                        // in ErrorDes.
                        strError = "GetDocInfo does not support type:{0}";
                        attrResps["Result"].Value = "0";
                        attrResps["ErrorDes"].Value = string.Format(strError, strType);
                        attrResps["ErrorCode"].Value = ErrorCode.errorInvalidType;
                        return DataProcess(resDoc.InnerXml);
                    }

                    cmmSearchData.CommandTimeout = nTimeOut;
                    // count(1) returns an int, so the unboxing cast matches the scalar's type.
                    nDocInfoCount = (int)cmmSearchData.ExecuteScalar();

                    conn.Close();

                    XmlAttribute countInfo = resDoc.CreateAttribute("Count");
                    countInfo.Value = nDocInfoCount.ToString();
                    attrResps.InsertAfter(countInfo, attrResps["Result"]);

                    strError = "success";
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = "0";
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }
        }
        /// <summary>
        /// Get document information.
        /// </summary>
        /// <param name="inStr">Input base64 string.</param>
        /// <returns></returns>
        [WebMethod]
        public string GetDocInfo(string inStr)
        {
            string strError = null;
            // This template's WBSRVC_Response element has an open and a close tag, so DocInfo
            // children can be appended to it.
            string outStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                "<WBSRVC_Response Method=\"GetDocInfo\" Result=\"\" ErrorDes=\"\" ErrorCode=\"\">" +
                                "</WBSRVC_Response>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the string you input is empty";
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }
            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("GetDocInfo"))
            {
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            // From and To are parsed before the try, so a missing or non-numeric value ends the
            // method with that exception.
            int nFrom = int.Parse(Request.Attributes["From"].Value);
            int nTo = int.Parse(Request.Attributes["To"].Value);
            string strType = Request.Attributes["Type"].Value;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    // Read database get list.
                    // Open the database
                    conn.Open();
                    string strSearchData = null;
                    SqlCommand cmmSearchData = null;
                    if (string.Equals(strType, "Revoked", StringComparison.OrdinalIgnoreCase))
                    {
                        // Paging: take To-From+1 rows whose ContentID is not among the first From
                        // rows of the same filtered set. From=0, To=9 gives the top 10 not in the
                        // top 0, the first ten; From=10, To=19 gives the next ten. From is a
                        // zero-based offset and To is inclusive.
                        strSearchData = "select top {0} * from (select * from DocInfo where RevocationFlag=1 and IsRevocation=1)a " +
                                        "where ContentID not in (" +
                                        "select top {1} ContentID from (select * from DocInfo where RevocationFlag=1 and IsRevocation=1)b)";
                        // Placeholder {0} is the page size and {1} the offset, both formatted from
                        // parsed integers. A size of 0 returns no rows, and a negative size makes
                        // the query fail into errorException.
                        cmmSearchData = new SqlCommand(string.Format(strSearchData, nTo - nFrom + 1, nFrom), conn);
                    }
                    else if (string.Equals(strType, "NotRevoked", StringComparison.OrdinalIgnoreCase))
                    {
                        strSearchData = "select top {0} * from (select * from DocInfo where RevocationFlag=1 and IsRevocation=0)a " +
                                        "where ContentID not in (" +
                                        "select top {1} ContentID from (select * from DocInfo where RevocationFlag=1 and IsRevocation=0)b)";
                        cmmSearchData = new SqlCommand(string.Format(strSearchData, nTo - nFrom + 1, nFrom), conn);
                    }
                    else if (string.Equals(strType, "All", StringComparison.OrdinalIgnoreCase))
                    {
                        // All pages through every revocable document. The inner list of skipped
                        // IDs uses the same RevocationFlag filter.
                        strSearchData = "select top {0} * from (select * from DocInfo where RevocationFlag=1)a where ContentID not in (select top {1} ContentID from DocInfo where RevocationFlag=1)";
                        cmmSearchData = new SqlCommand(string.Format(strSearchData, nTo - nFrom + 1, nFrom), conn);
                    }
                    else if (string.Equals(strType, "Search", StringComparison.OrdinalIgnoreCase))
                    {
                        string strField = Request.Attributes["Field"].Value;
                        string strInput = Request.Attributes["SearchContent"].Value;
                        // {2}, the column or the CreateDate expression, appears twice, so the
                        // skipped rows and the returned rows are filtered by the same search.
                        strSearchData = "select top {0} * from(select * from (select * from DocInfo where RevocationFlag=1 and IsRevocation=0)a " +
                                        "where charindex(@searchContent, {2})>0)b where ContentID not in (" +
                                        "select top {1} ContentID from(select * from (select * from DocInfo where RevocationFlag=1 and IsRevocation=0)c " +
                                        "where charindex(@searchContent, {2})>0)d)";
                        if(strField.Equals("CreateDate"))
                        {
                            strField = "Convert(nvarchar(50),CreateDate,101) + ' ' + Convert(nvarchar(50),CreateDate,108)";
                        }
                        else
                        {
                            strField = "[" + strField.Replace("]", "]]") + "]";
                        }
                        cmmSearchData = new SqlCommand(string.Format(strSearchData, nTo - nFrom + 1, nFrom,strField), conn);
                        cmmSearchData.Parameters.Add(new SqlParameter("@searchContent", strInput));
                    }
                    else
                    {
                        strError = "GetDocInfo does not support type:{0}";
                        attrResps["Result"].Value = "0";
                        attrResps["ErrorDes"].Value = string.Format(strError, strType);
                        attrResps["ErrorCode"].Value = ErrorCode.errorInvalidType;
                        return DataProcess(resDoc.InnerXml);
                    }

                    cmmSearchData.CommandTimeout = nTimeOut;
                    SqlDataReader drData = cmmSearchData.ExecuteReader();

                    while (drData.Read())
                    {
                        XmlElement newElement = resDoc.CreateElement("DocInfo");
                        XmlAttribute contentID = resDoc.CreateAttribute("ContentID");
                        XmlAttribute templateName = resDoc.CreateAttribute("TemplateName");
                        XmlAttribute creator = resDoc.CreateAttribute("Creator");
                        XmlAttribute fileName = resDoc.CreateAttribute("FileName");
                        XmlAttribute createDate = resDoc.CreateAttribute("CreateDate");
                        contentID.Value = drData["ContentID"].ToString();
                        templateName.Value = drData["TemplateName"].ToString();
                        creator.Value = drData["Creator"].ToString();
                        fileName.Value = drData["FileName"].ToString();

                        // CreateDate is cast straight to DateTime, so a NULL value throws and the
                        // whole page is answered with errorException.
                        DateTime _date = (DateTime)drData["CreateDate"];
                        // The custom format matches the 101 + 108 text that the Search type
                        // compares against, so a date shown to the client can be typed back as
                        // search text. The / in the format is the current culture's date
                        // separator.
                        createDate.Value = _date.ToString("MM/dd/yyyy HH:mm:ss");

                        newElement.SetAttributeNode(contentID);
                        newElement.SetAttributeNode(templateName);
                        newElement.SetAttributeNode(creator);
                        newElement.SetAttributeNode(fileName);
                        newElement.SetAttributeNode(createDate);

                        // Each row becomes one DocInfo child, in reader order. An empty page still
                        // returns success with no children.
                        nodeResp.AppendChild(newElement);
                    }

                    conn.Close();
                    strError = "success";
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = "0";
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }
        }
        /// <summary>
        /// Change the document revocation status.
        /// </summary>
        /// <param name="inStr">Input base64 string.</param>
        /// <returns></returns>
        [WebMethod]
        public string ChangeDocumentRevocationStatus(string inStr)
        {
            string strError = null;
            string outStr = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"ChangeDocumentRevocationStatus\" Result=\"\" " +
                                    "ErrorDes=\"\" ErrorCode=\"\" />" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                strError = "the string you input is Empty.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Reques";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("ChangeDocumentRevocationStatus"))
            {
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            string strContentID = Request.Attributes["ContentID"].Value;
            // IsRevocation must be present. It is parsed inside the try below, so non-numeric text
            // ends in errorException.
            string strRevocationStatus = Request.Attributes["IsRevocation"].Value;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    string strUpdateData = null;
                    // 1 revokes; any other integer, such as 0, 2 or -5, clears the revocation.
                    if (int.Parse(strRevocationStatus) == 1)
                    {
                        // Only documents with RevocationFlag 1 can change. Others are left
                        // untouched and count as not found.
                        strUpdateData = "update DocInfo set IsRevocation=1 where ContentID=@ContentID and RevocationFlag=1";
                    }
                    else
                    {
                        strUpdateData = "update DocInfo set IsRevocation=0 where ContentID=@ContentID and RevocationFlag=1";
                    }
                    SqlCommand cmmUpdateData = new SqlCommand(strUpdateData, conn);
                    cmmUpdateData.Parameters.Add(new SqlParameter("@ContentID", strContentID));
                    cmmUpdateData.CommandTimeout = nTimeOut;
                    int ret = cmmUpdateData.ExecuteNonQuery();

                    // No affected row means the ContentID is either unknown or not revocable; both
                    // are reported as errorDocNotExist.
                    if (ret == 0)
                    {
                        strError = "This document information is not exist in webservice database.";
                        attrResps["Result"].Value = "0";
                        attrResps["ErrorCode"].Value = ErrorCode.errorDocNotExist;
                    }
                    else if (ret > 0)
                    {
                        strError = "success";
                        attrResps["Result"].Value = "1";
                        attrResps["ErrorCode"].Value = "0";
                    }
                    conn.Close();
                    attrResps["ErrorDes"].Value = strError;
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }
        }
        /// <summary>
        /// Get user revocation number.
        /// </summary>
        /// <param name="inStr">Input base64 string.</param>
        /// <returns></returns>
        [WebMethod]
        public string GetUserInfoCount(string inStr)
        {
            int nUserInfoCount = 0;
            string strError = null;
            string outStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"GetUserInfoCount\" " +
                                    "Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the string you input is empty";
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("GetUserInfoCount"))
            {
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    // Read database get list.
                    // Open the database
                    conn.Open();

                    string strSearchData = null;
                    // Counts every revocation entry, users and groups alike. The members a group
                    // stands for are not counted separately.
                    strSearchData = "select count(1) from  RevocationUser";
                    SqlCommand cmmSearchData = new SqlCommand(strSearchData, conn);
                    cmmSearchData.CommandTimeout = nTimeOut;
                    nUserInfoCount = (int)cmmSearchData.ExecuteScalar();

                    conn.Close();
                    XmlAttribute countInfo = resDoc.CreateAttribute("Count");
                    countInfo.Value = nUserInfoCount.ToString();
                    attrResps.InsertAfter(countInfo, attrResps["Result"]);

                    strError = "success";
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = "0";
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }
        }
        /// <summary>
        /// Get user information.
        /// </summary>
        /// <param name="inStr">Input base64 string.</param>
        /// <returns></returns>
        [WebMethod]
        public string GetUserInfo(string inStr)
        {
            string strError = null;
            string outStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                "<WBSRVC_Response Method=\"GetUserInfo\" Result=\"\" ErrorDes=\"\" ErrorCode=\"\">" +
                                "</WBSRVC_Response>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the string you input is empty";
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }
            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("GetUserInfo"))
            {
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            // Parsed before the try, as in GetDocInfo. From is the zero-based offset and To is
            // inclusive.
            int nFrom = int.Parse(Request.Attributes["From"].Value);
            int nTo = int.Parse(Request.Attributes["To"].Value);
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    // Read database get list.
                    // Open the database
                    conn.Open();

                    string strSearchData = null;
                    // Same TOP / NOT IN paging as GetDocInfo, keyed on UserEmail. From=20, To=29
                    // returns the ten entries after the first twenty.
                    strSearchData = "select top {0} * from RevocationUser where UserEmail not in (select top {1} UserEmail from RevocationUser)";
                    SqlCommand cmmSearchData = new SqlCommand(string.Format(strSearchData, nTo - nFrom + 1, nFrom), conn);
                    cmmSearchData.CommandTimeout = nTimeOut;
                    SqlDataReader drData = cmmSearchData.ExecuteReader();

                    // Create XML document.
                    while (drData.Read())
                    {
                        // Read data for RevocationUser.
                        XmlElement newElement = resDoc.CreateElement("UserInfo");
                        XmlAttribute email = resDoc.CreateAttribute("UserEmail");
                        XmlAttribute isGroup = resDoc.CreateAttribute("IsGroup");
                        XmlAttribute revokeDate = resDoc.CreateAttribute("RevokeDate");
                        email.Value = drData["UserEmail"].ToString();
                        // IsGroup is reported as 1 or 0. Text that Convert.ToBoolean rejects fails
                        // the whole page.
                        if (Convert.ToBoolean(drData["IsGroup"].ToString()))
                        {
                            isGroup.Value = "1";
                        }
                        else
                        {
                            isGroup.Value = "0";
                        }

                        // RevokeDate is formatted like DocInfo's CreateDate. A NULL value fails
                        // the cast, and the response becomes errorException.
                        DateTime _date = (DateTime)drData["RevokeDate"];
                        revokeDate.Value = _date.ToString("MM/dd/yyyy HH:mm:ss");

                        newElement.SetAttributeNode(email);
                        newElement.SetAttributeNode(isGroup);
                        newElement.SetAttributeNode(revokeDate);

                        nodeResp.AppendChild(newElement);
                    }

                    conn.Close();
                    strError = "success";
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = "0";
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }
        }
        /// <summary>
        /// Get user from AD sever.
        /// </summary>
        /// <param name="groupEmail">Input group email.</param>
        /// <returns></returns>
        private ArrayList GetADGroupMembers(string groupEmail)
        {
            // Collects the mail address of each direct member of the group whose mail attribute
            // equals groupEmail. An unknown group gives an empty list.
            ArrayList allUsers = new ArrayList();
            // A DirectoryEntry with no path binds to the default naming context of the domain the
            // process runs in, so the search covers that domain.
            DirectorySearcher searcher = new DirectorySearcher(new DirectoryEntry());
            try
            {
                //Create a query string using the email address of the group
                searcher.Filter = string.Format("(&(objectClass=group)(mail={0}))", groupEmail);
                //Specify the property of the group that you want to extract
                searcher.PropertiesToLoad.Add("member");
                searcher.PropertiesToLoad.Add("cn");
                //Run the query
                SearchResult res = searcher.FindOne();
                //If the query return some results
                if (res != null)
                {
                    //Get all "members" of the group
                    ResultPropertyValueCollection membersCol = res.Properties["member"];
                    string groupName = res.Properties["cn"][0].ToString();
                    //Walk through the result set
                    for (int i = 0; i < membersCol.Count; i++)
                    {
                        // Each member value is a distinguished name.
                        string propString = membersCol[i].ToString();
                        // Splitting on CN= and commas leaves the member's common name first:
                        // CN=User1,OU=Staff,DC=corp,DC=local yields User1, OU=Staff, DC=corp,
                        // DC=local, and User1 is the name searched for. A nested group's name is
                        // found the same way, but the user filter below does not match it, so
                        // nested groups are skipped.
                        string[] dnParts = propString.Split(new string[] { "CN=", "," }, StringSplitOptions.RemoveEmptyEntries);
                        //Create a new searcher
                        DirectorySearcher userSearcher = new DirectorySearcher(new DirectoryEntry());
                        //Specify the name to look for
                        userSearcher.Filter = string.Format("(&(objectClass=user)(cn={0}))", dnParts[0]);
                        //Specify the properties to extract
                        userSearcher.PropertiesToLoad.Add("mail");
                        //Execute the search
                        SearchResult result = userSearcher.FindOne();
                        //A member that is no user, or has no mail, has no address to revoke
                        if (result == null || !result.Properties.Contains("mail"))
                            continue;
                        //Extract the email address(s) from the search
                        string mem = result.Properties["mail"][0].ToString();
                        //Add to the list of email address
                        allUsers.Add(mem);
                    }
                }
                // Only members found as users with a mail value are returned, in the order the
                // directory listed them.
                return allUsers;
            }
            catch (Exception)
            {
                //A failed lookup is the caller's error to report, not a shorter list of members
                throw;
            }
        }
        /// <summary>
        /// Revoke user.
        /// </summary>
        /// <param name="inStr">Input base64 string.</param>
        /// <returns></returns>
        [WebMethod]
        public string RevokeUser(string inStr)
        {
            string strError = null;
            string outStr = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"RevokeUser\" " +
                                    "Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                strError = "the string you input is Empty.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("RevokeUser"))
            {
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            // UserEmail, IsGroup and Date must all be present. They are stored as given; IsGroup
            // is later read with Convert.ToBoolean by IsUserRevoked and GetUserInfo.
            string strEmail = Request.Attributes["UserEmail"].Value;
            string strIsGroup = Request.Attributes["IsGroup"].Value;
            string strDate = Request.Attributes["Date"].Value;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    // Inserts one entry per call. Parameters bind by name, so the order in which
                    // they are added does not matter. Date is passed as text and converted by the
                    // database into RevokeDate.
                    string strRevokeUser = "insert into RevocationUser (UserEmail, IsGroup, RevokeDate) values (@UserEmail, @IsGroup, @RevokeDate)";
                    SqlCommand cmmRevokeUser = new SqlCommand(strRevokeUser, conn);
                    cmmRevokeUser.Parameters.Add(new SqlParameter("@UserEmail", strEmail));
                    cmmRevokeUser.Parameters.Add(new SqlParameter("@RevokeDate", strDate));
                    cmmRevokeUser.Parameters.Add(new SqlParameter("@IsGroup", strIsGroup));
                    cmmRevokeUser.CommandTimeout = nTimeOut;
                    cmmRevokeUser.ExecuteNonQuery();
                    conn.Close();
                    strError = "success";
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = "0";
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }
        }
        /// <summary>
        /// Remove user revocation item.
        /// </summary>
        /// <param name="inStr">Input base64 string.</param>
        /// <returns></returns>
        [WebMethod]
        public string RemoveUserRevocation(string inStr)
        {
            string strError = null;
            string outStr = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"RemoveUserRevocation\" " +
                                    "Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                strError = "the string you input is Empty.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("RemoveUserRevocation"))
            {
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            string strEmail = Request.Attributes["UserEmail"].Value;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    string strRemoveUser = null;
                    SqlCommand cmmRemoveUser = null;
                    // Deletes every entry with this exact address, user or group. When nothing
                    // matches, the call still answers success, because the affected-row count is
                    // not read.
                    strRemoveUser = "delete from RevocationUser where UserEmail=@UserEmail";
                    cmmRemoveUser = new SqlCommand(strRemoveUser, conn);
                    cmmRemoveUser.Parameters.Add(new SqlParameter("@UserEmail", strEmail));
                    cmmRemoveUser.CommandTimeout = nTimeOut;

                    cmmRemoveUser.ExecuteNonQuery();
                    conn.Close();
                    strError = "success";
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = "0";
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }
        }
        /// <summary>
        /// Return the document index.
        /// </summary>
        /// <param name="inStr">Input base64 string.</param>
        /// <returns></returns>
        [WebMethod]
        public string GetDocIndex(string inStr)
        {
            string strError = null;
            string outStr = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"GetDocIndex\" Result=\"\" " +
                                    "ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                strError = "the string you input is Empty.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("GetDocIndex"))
            {
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }

            // ContentID is compared with String.Equals below, so case and spacing must match the
            // stored value exactly.
            string strContentID = Request.Attributes["ContentID"].Value;
            string strType = Request.Attributes["Type"].Value;

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    string strSearchDoc = null;
                    // The three types give the same filtered lists as GetDocInfo. Search has no
                    // counterpart here and is answered with errorInvalidType.
                    if (string.Equals(strType, "Revoked", StringComparison.OrdinalIgnoreCase))
                    {
                        strSearchDoc = "select ContentID from DocInfo where RevocationFlag=1 and IsRevocation=1";
                    }
                    else if (string.Equals(strType, "NotRevoked", StringComparison.OrdinalIgnoreCase))
                    {
                        strSearchDoc = "select ContentID from DocInfo where RevocationFlag=1 and IsRevocation=0";
                    }
                    else if (string.Equals(strType, "All", StringComparison.OrdinalIgnoreCase))
                    {
                        strSearchDoc = "select ContentID from DocInfo where RevocationFlag=1";
                    }
                    else
                    {
                        strError = "GetDocIndex does not support type:{0}";
                        attrResps["Result"].Value = "0";
                        attrResps["ErrorDes"].Value = string.Format(strError, strType);
                        attrResps["ErrorCode"].Value = ErrorCode.errorInvalidType;
                        return DataProcess(resDoc.InnerXml);
                    }

                    SqlCommand cmmSearchDoc = new SqlCommand(strSearchDoc, conn);
                    cmmSearchDoc.CommandTimeout = nTimeOut;
                    SqlDataReader drDoc = cmmSearchDoc.ExecuteReader();
                    // nRow starts at -1 and counts the rows read, so the first row has index 0.
                    // nIndex stays -1 until the ContentID is found; a match on the third row gives
                    // DocIndex 2.
                    int nIndex = -1;
                    int nRow = -1;
                    while (drDoc.Read())
                    {
                        nRow++;
                        if (strContentID.Equals(drDoc["ContentID"].ToString()))
                        {
                            nIndex = nRow;
                            break;
                        }
                    }
                    conn.Close();

                    // DocIndex is added even when the document is not found, then carrying -1
                    // alongside errorDocNotExist.
                    XmlAttribute index = resDoc.CreateAttribute("DocIndex");
                    index.Value = nIndex.ToString();
                    attrResps.InsertAfter(index, attrResps["Result"]);
                    if (-1 == nIndex)
                    {
                        strError = "This document information is not exist in webservice database.";
                        attrResps["Result"].Value = "0";
                        attrResps["ErrorCode"].Value = ErrorCode.errorDocNotExist;
                    }
                    else
                    {
                        strError = "success";
                        attrResps["Result"].Value = "1";
                        attrResps["ErrorCode"].Value = "0";
                    }
                    attrResps["ErrorDes"].Value = strError;
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
                finally
                {
                    if(conn != null)
                        conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Get extension configuration status
        /// </summary>
        /// <param name="inStr"></param>
        /// <returns></returns>
        [WebMethod]
        public string GetConfigStatus(string inStr)
        {
            string strError = null;
            string outStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"GetConfigStatus\" Key=\"\" Status=\"\" Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                // This template keeps Key and Status on every exit. The early error paths set them
                // to empty text instead of removing them.
                attrResps["Key"].Value = "";
                attrResps["Status"].Value = "";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the string you input is Empty.";
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }

            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                attrResps["Key"].Value = "";
                attrResps["Status"].Value = "";
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "The xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }
            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                attrResps["Key"].Value = "";
                attrResps["Status"].Value = "";
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            // Unlike most methods here, this one matches Method ignoring case.
            if (!strRequestType.Equals("GetConfigStatus", StringComparison.OrdinalIgnoreCase))
            {
                attrResps["Key"].Value = "";
                attrResps["Status"].Value = "";
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            string strKey = Request.Attributes["Key"].Value;

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    string strColumnName = null;
                    string strSearchData = null;
                    // Maps Key, ignoring case, to a table and column. Revocation and ExtenedPolicy
                    // read ConfigurationInfo; AuditLog, PrinterSetting and CustomWrapper read the
                    // Status column of LogConfig, PrinterInfo and CustomWrapper.
                    if (string.Equals(strKey, "Revocation", StringComparison.OrdinalIgnoreCase))
                    {
                        strColumnName = "DynamicRevocation";
                        strSearchData = "select top 1 DynamicRevocation from ConfigurationInfo";
                    }
                    else if (string.Equals(strKey, "ExtenedPolicy", StringComparison.OrdinalIgnoreCase))
                    {
                        strColumnName = "ExtendedRights";
                        strSearchData = "select top 1 ExtendedRights from ConfigurationInfo";
                    }
                    else if (string.Equals(strKey, "AuditLog", StringComparison.OrdinalIgnoreCase))
                    {
                        strColumnName = "Status";
                        strSearchData = "select top 1 Status from LogConfig";
                    }
                    else if (string.Equals(strKey, "PrinterSetting", StringComparison.OrdinalIgnoreCase))
                    {
                        strColumnName = "Status";
                        strSearchData = "select top 1 Status from PrinterInfo";
                    }
                    else if (string.Equals(strKey, "CustomWrapper", StringComparison.OrdinalIgnoreCase))
                    {
                        strColumnName = "Status";
                        strSearchData = "select top 1 Status from CustomWrapper";
                    }
                    // An unknown Key leaves strSearchData null. Executing a command without text
                    // throws, so the answer is errorException, with Key echoed and Status 0.
                    SqlCommand cmmSearchData = new SqlCommand(strSearchData, conn);
                    cmmSearchData.CommandTimeout = nTimeOut;
                    SqlDataReader drData = cmmSearchData.ExecuteReader();

                    if (drData.Read())
                    {
                        attrResps["Key"].Value = strKey;
                        // Status is returned as stored, NULL as empty text. For PrinterSetting
                        // only the first PrinterInfo row counts.
                        attrResps["Status"].Value = drData[strColumnName].ToString();
                        attrResps["Result"].Value = "1";
                        attrResps["ErrorDes"].Value = "success";
                        attrResps["ErrorCode"].Value = "0";
                    }
                    else
                    {
                        // No row means the feature was never configured. It is reported as status
                        // 0, with success.
                        attrResps["Key"].Value = strKey;
                        attrResps["Status"].Value = "0";
                        attrResps["Result"].Value = "1";
                        attrResps["ErrorDes"].Value = "success";
                        attrResps["ErrorCode"].Value = "0";
                    }

                    conn.Close();
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Key"].Value = strKey;
                    attrResps["Status"].Value = "0";
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
            }
        }

        /// <summary>
        /// Set config status(Revocation Policy CustomeWrapper PrinterSetting AuditLog)
        /// </summary>
        /// <param name="inStr"></param>
        /// <returns></returns>
        [WebMethod]
        public string SetConfigStatus(string inStr)
        {
            string strError = null;
            string outStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"SetConfigStatus\" Key=\"\" Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                attrResps["Key"].Value = "";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the string you input is Empty.";
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                attrResps["Key"].Value = "";
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "The xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                attrResps["Key"].Value = "";
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("SetConfigStatus"))
            {
                attrResps["Key"].Value = "";
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            // Key picks the target, as in GetConfigStatus. Status is passed on as text and
            // converted by the database to each column's type.
            string strKey = Request.Attributes["Key"].Value;
            string strStatus = Request.Attributes["Status"].Value;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    string strSearchData = null;
                    if (string.Equals(strKey, "Revocation", StringComparison.OrdinalIgnoreCase))
                    {
                        // Updates without a WHERE clause change every row of the table, which
                        // keeps all rows in step with the first-row reads in GetConfigStatus and
                        // GetExConfiguration.
                        strSearchData = "update ConfigurationInfo set DynamicRevocation=(@Status)";
                    }
                    else if (string.Equals(strKey, "ExtenedPolicy", StringComparison.OrdinalIgnoreCase))
                    {
                        strSearchData = "update ConfigurationInfo set ExtendedRights=(@Status)";
                    }
                    else if (string.Equals(strKey, "AuditLog", StringComparison.OrdinalIgnoreCase))
                    {
                        strSearchData = "update LogConfig set Status=(@Status)";
                    }
                    else if (string.Equals(strKey, "PrinterSetting", StringComparison.OrdinalIgnoreCase))
                    {
                        // PrinterInfo may have no rows yet, and an update would then change
                        // nothing. The row count decides between inserting a first row and
                        // updating the existing ones.
                        string strICount = "select count(1) from PrinterInfo";
                        SqlCommand cmmICount = new SqlCommand(strICount, conn);
                        cmmICount.CommandTimeout = nTimeOut;
                        string strCount = cmmICount.ExecuteScalar().ToString();
                        conn.Close();
                        conn.Open();
                        if (strCount.Equals("0"))
                        {
                            // The first row gets only Status, with no Port value.
                            strSearchData = "insert into PrinterInfo (Status) values (@Status)";
                        }
                        else
                        {
                            // With printers already listed, every row takes the new status. The
                            // first-row read in GetExConfiguration and the last-row read in
                            // GetPrintersInfo then agree.
                            strSearchData = "update PrinterInfo set Status=(@Status)";
                        }
                    }
                    else if (string.Equals(strKey, "CustomWrapper", StringComparison.OrdinalIgnoreCase))
                    {
                        strSearchData = "update CustomWrapper set Status=(@Status)";
                    }
                    // An unknown Key leaves strSearchData null, and the command throws. Nothing is
                    // written, the keys are kept, and the answer is errorException.
                    SqlCommand cmmSearchData = new SqlCommand(strSearchData, conn);
                    cmmSearchData.Parameters.Add(new SqlParameter("@Status", strStatus));
                    cmmSearchData.CommandTimeout = nTimeOut;
                    cmmSearchData.ExecuteNonQuery();
                    conn.Close();
                    // The result is set before the keys are cleared. The clearing step signals
                    // failure only through a return value that is ignored, so the client sees
                    // success once the status has been written.
                    attrResps["Key"].Value = strKey;
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = "success";
                    attrResps["ErrorCode"].Value = "0";
                    //Empty the public key nad private key to make sure we can generate pair.
                    EmptyPublicKeyAndPrivateKey();
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Key"].Value = strKey;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
            }
        }
        /// <summary>
        /// Get Printers Info(Print Limitation)
        /// </summary>
        /// <param name="inStr"></param>
        /// <returns></returns>
        [WebMethod]
        public string GetPrintersInfo(string inStr)
        {
            string strError = null;
            // The Status attribute summarises the printer limit, and one Printer child per row
            // carries its Port as Name.
            string outStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"GetPrintersInfo\" Status=\"\" Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                attrResps["Status"].Value = "";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the string you input is Empty.";
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                attrResps["Status"].Value = "";
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "The xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                attrResps["Status"].Value = "";
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("GetPrintersInfo"))
            {
                attrResps["Status"].Value = "";
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    string strSearchData = null;
                    strSearchData = "select * from PrinterInfo";
                    SqlCommand cmmSearchData = new SqlCommand(strSearchData, conn);
                    cmmSearchData.CommandTimeout = nTimeOut;
                    SqlDataReader drData = cmmSearchData.ExecuteReader();
                    int nCount = 0;
                    while (drData.Read())
                    {
                        nCount++;
                        // Status is overwritten on every row, so the last row's value is reported.
                        // GetExConfiguration uses the first row's value instead; the two agree
                        // once SetConfigStatus has written one status to all rows.
                        nodeResp.Attributes["Status"].Value = drData["Status"].ToString();
                        XmlNode Printer = resDoc.CreateElement("Printer");
                        XmlAttribute Name = resDoc.CreateAttribute("Name");
                        Name.Value = drData["Port"].ToString();

                        Printer.Attributes.Append(Name);
                        nodeResp.AppendChild(Printer);
                    }
                    // With no PrinterInfo rows, the limit is reported as off, 0.
                    if (nCount == 0)
                    {
                        attrResps["Status"].Value = "0";
                    }
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = "success";
                    attrResps["ErrorCode"].Value = "0";
                    conn.Close();
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Status"].Value = "0";
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
            }
        }
        /// <summary>
        /// Modify printers information(Add Modify Delete)
        /// </summary>
        /// <param name="inStr"></param>
        /// <returns></returns>
        [WebMethod]
        public string ModifyPrintersInfo(string inStr)
        {
            string strError = null;
            string outStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"ModifyPrintersInfo\" Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the string you input is Empty.";
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "The xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("ModifyPrintersInfo"))
            {
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            // Type, OldPrinter and NewPrinter must all be present, even when a type uses only one
            // of the names.
            string strType = Request.Attributes["Type"].Value;
            string strOldPrinter = Request.Attributes["OldPrinter"].Value;
            string strNewPrinter = Request.Attributes["NewPrinter"].Value;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    string strSearchData = null;
                    SqlCommand cmmSearchData = null;
                    if (string.Equals(strType, "Add", StringComparison.OrdinalIgnoreCase))
                    {
                        // Add inserts a printer with Status 1, whatever the current limit status
                        // is. After an add the rows can therefore disagree until SetConfigStatus
                        // sets them all.
                        strSearchData = "insert into PrinterInfo (Status, Port) values (@Status, @NewPrinter)";
                        cmmSearchData = new SqlCommand(strSearchData, conn);
                        cmmSearchData.Parameters.Add(new SqlParameter("@Status", "1"));
                        cmmSearchData.Parameters.Add(new SqlParameter("@NewPrinter", strNewPrinter));
                        cmmSearchData.CommandTimeout = nTimeOut;
                    }
                    else if (string.Equals(strType, "Modify", StringComparison.OrdinalIgnoreCase))
                    {
                        // Modify renames every row whose Port equals OldPrinter. If none matches,
                        // nothing changes and the call still reports success.
                        strSearchData = "update PrinterInfo set Port=(@NewPrinterName) where Port=(@OldPrinterName)";
                        cmmSearchData = new SqlCommand(strSearchData, conn);
                        cmmSearchData.Parameters.Add(new SqlParameter("@NewPrinterName", strNewPrinter));
                        cmmSearchData.Parameters.Add(new SqlParameter("@OldPrinterName", strOldPrinter));
                        cmmSearchData.CommandTimeout = nTimeOut;
                    }
                    else if (string.Equals(strType, "Delete", StringComparison.OrdinalIgnoreCase))
                    {
                        // Delete removes every row with that port. Deleting the last row leaves
                        // none, which both readers then report as status 0.
                        strSearchData = "delete from PrinterInfo where Port=(@PrinterName)";
                        cmmSearchData = new SqlCommand(strSearchData, conn);
                        cmmSearchData.Parameters.Add(new SqlParameter("@PrinterName", strOldPrinter));
                        cmmSearchData.CommandTimeout = nTimeOut;
                    }
                    // Types other than Add, Modify and Delete leave no command, and they are
                    // answered as errorInvalidXML.
                    if (null == cmmSearchData)
                    {
                        conn.Close();
                        attrResps["Result"].Value = "0";
                        attrResps["ErrorDes"].Value = "The xml you input is invalid";
                        attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                        return DataProcess(resDoc.InnerXml);
                    }
                    cmmSearchData.ExecuteNonQuery();
                    conn.Close();

                    // Clearing the key pair after a change means the next GetExConfiguration,
                    // whose signed plaintext lists these printers, signs with a newly generated
                    // pair.
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = "success";
                    attrResps["ErrorCode"].Value = "0";
                    //Empty the public key nad private key to make sure we can generate pair.
                    EmptyPublicKeyAndPrivateKey();
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
            }
        }

        /// <summary>
        /// Get Log info.
        /// </summary>
        /// <param name="inStr"></param>
        /// <returns></returns>
        [WebMethod]
        public string GetLogInfo(string inStr)
        {
            string strError = null;
            // Count starts empty in the template and is set on every exit: 0 on errors and when no
            // rows are found, and the total from the count query otherwise.
            string outStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"GetLogInfo\" Count=\"\" Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                attrResps["Count"].Value = "0";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the string you input is Empty.";
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                attrResps["Count"].Value = "0";
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "The xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request";
                attrResps["Result"].Value = "0";
                attrResps["Count"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("GetLogInfo", StringComparison.OrdinalIgnoreCase))
            {
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Count"].Value = "0";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            // All five attributes must be present whatever the Type. OnePageCount and StartPos are
            // parsed only by the paged types, and SearchKey is bracketed even when no branch uses
            // it.
            string strType = Request.Attributes["Type"].Value;
            string strOnePageCount = Request.Attributes["OnePageCount"].Value;
            string strStartPos = Request.Attributes["StartPos"].Value;
            string strSearchKey = Request.Attributes["SearchKey"].Value;
            string strSearchInfo = Request.Attributes["SearchInfo"].Value;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    string strSearchData = null;
                    string strCountData = null;
                    // SearchKey becomes a bracketed column name with ] doubled, so User gives
                    // [User]. Only this column name is placed in the text; the search value stays
                    // the @SearchInfo parameter.
                    string strKeyColumn = "[" + strSearchKey.Replace("]", "]]") + "]";
                    if (string.Equals(strType, "SQL_search_all", StringComparison.OrdinalIgnoreCase))
                    {
                        // The unpaged listing is newest first, while the paged types number rows
                        // oldest first by DateTime.
                        strSearchData = "select * from LogInfo ORDER BY DateTime DESC";
                        strCountData = "select count(1) from LogInfo";
                    }
                    else if (string.Equals(strType, "SQL_search_all_one_page", StringComparison.OrdinalIgnoreCase))
                    {
                        // Paging by row number: with OnePageCount 10 and StartPos 20, the rows
                        // numbered 21 to 30 in ascending DateTime order are returned, and StartPos
                        // 0 gives the first page. Both values are parsed inside the try, so bad
                        // text ends in errorException.
                        strSearchData = string.Format("select top {0} * from (select ROW_NUMBER() OVER (ORDER BY DateTime) AS RowNumber,* FROM LogInfo)A where RowNumber > {1}", int.Parse(strOnePageCount), int.Parse(strStartPos));
                        strCountData = "select count(1) from LogInfo";
                    }
                    else if (string.Equals(strType, "SQL_search_by_key", StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.Equals(strSearchKey, "DateTime", StringComparison.OrdinalIgnoreCase))
                        {
                            // A DateTime key is searched as text in the 101 + 108 form, MM/DD/YYYY
                            // HH:MM:SS, so a fragment such as the time part alone matches.
                            strSearchData = string.Format("select * from LogInfo where Convert(nvarchar(50),{0},101) + ' ' + Convert(nvarchar(50),{1},108) like '%' + @SearchInfo + '%'", strKeyColumn, strKeyColumn);
                            strCountData = string.Format("select count(1) from (select * from LogInfo where Convert(nvarchar(50),{0},101) + ' ' + Convert(nvarchar(50),{1},108) like '%' + @SearchInfo + '%')a", strKeyColumn, strKeyColumn);
                        }
                        else
                        {
                            // LIKE with the value between % signs finds it anywhere in the column.
                            // Any % or _ typed into SearchInfo keeps its wildcard meaning.
                            strSearchData = string.Format("select * from LogInfo where {0} like '%' + @SearchInfo + '%' ORDER BY DateTime", strKeyColumn);
                            strCountData = string.Format("select count(1) from (select * from LogInfo where {0} like '%' + @SearchInfo + '%')a", strKeyColumn);
                        }
                    }
                    else if (string.Equals(strType, "SQL_search_by_key_one_page", StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.Equals(strSearchKey, "DateTime", StringComparison.OrdinalIgnoreCase))
                        {
                            // Paged search: filter first, then number the matching rows by
                            // DateTime and skip StartPos of them. StartPos therefore counts
                            // matches, not log rows.
                            strSearchData = string.Format("select top {0} * from ( select ROW_NUMBER() OVER (ORDER BY DateTime) AS RowNumber,* FROM (select * from LogInfo where Convert(nvarchar(50),{1},101) + ' ' + Convert(nvarchar(50),{2},108) like '%' + @SearchInfo + '%')A)B where RowNumber > {3}", int.Parse(strOnePageCount), strKeyColumn, strKeyColumn, int.Parse(strStartPos));
                            strCountData = string.Format("select count(1) from (select * from LogInfo where Convert(nvarchar(50),{0},101) + ' ' + Convert(nvarchar(50),{1},108) like '%' + @SearchInfo + '%')a", strKeyColumn, strKeyColumn);
                        }
                        else
                        {
                            // Only this branch writes the % literals as N'%'. The parameter is
                            // already Unicode text, so the concatenation yields the same Unicode
                            // pattern either way.
                            strSearchData = string.Format("select top {0} * from ( select ROW_NUMBER() OVER (ORDER BY DateTime) AS RowNumber,* FROM (select * from LogInfo where {1} like N'%' + @SearchInfo + N'%')A)B where RowNumber > {2}", int.Parse(strOnePageCount), strKeyColumn, int.Parse(strStartPos));
                            strCountData = string.Format("select count(1) from (select * from LogInfo where {0} like N'%' + @SearchInfo + N'%')a", strKeyColumn);
                        }
                    }
                    // An unknown Type leaves strSearchData null and the command throws, giving
                    // errorException with Count 0.
                    SqlCommand cmmSearchData = new SqlCommand(strSearchData, conn);
                    cmmSearchData.Parameters.Add(new SqlParameter("@SearchInfo", strSearchInfo));
                    cmmSearchData.CommandTimeout = nTimeOut;
                    SqlDataReader drData = cmmSearchData.ExecuteReader();

                    // Read data...
                    int nCount = 0;
                    // Each row becomes a LogInfo child with nine fixed attributes read by column
                    // name. A LogInfo table without IP or PrintRange, which LogUserOperation can
                    // still write to, makes the indexer throw, and the answer becomes
                    // errorException.
                    while (drData.Read())
                    {
                        nCount++;
                        XmlNode LogInfo = resDoc.CreateElement("LogInfo");
                        XmlAttribute User = resDoc.CreateAttribute("User");
                        User.Value = drData["User"].ToString();
                        LogInfo.Attributes.Append(User);
                        XmlAttribute Action = resDoc.CreateAttribute("Action");
                        Action.Value = drData["Action"].ToString();
                        LogInfo.Attributes.Append(Action);
                        XmlAttribute FileName = resDoc.CreateAttribute("FileName");
                        FileName.Value = drData["FileName"].ToString();
                        LogInfo.Attributes.Append(FileName);
                        XmlAttribute DateTime = resDoc.CreateAttribute("DateTime");
                        DateTime.Value = drData["DateTime"].ToString().Trim();
                        LogInfo.Attributes.Append(DateTime);
                        XmlAttribute PrinterName = resDoc.CreateAttribute("PrinterName");
                        PrinterName.Value = drData["PrinterName"].ToString();
                        LogInfo.Attributes.Append(PrinterName);
                        XmlAttribute Copies = resDoc.CreateAttribute("Copies");
                        Copies.Value = drData["Copies"].ToString();
                        LogInfo.Attributes.Append(Copies);
                        XmlAttribute Range = resDoc.CreateAttribute("PrintRange");
                        Range.Value = drData["PrintRange"].ToString();
                        LogInfo.Attributes.Append(Range);
                        XmlAttribute Result = resDoc.CreateAttribute("Result");
                        Result.Value = drData["Result"].ToString();
                        LogInfo.Attributes.Append(Result);
                        XmlAttribute IP = resDoc.CreateAttribute("IP");
                        IP.Value = drData["IP"].ToString();
                        LogInfo.Attributes.Append(IP);
                        nodeResp.AppendChild(LogInfo);
                    }
                    if (nCount == 0)
                    {
                        attrResps["Count"].Value = "0";
                        attrResps["Result"].Value = "1";
                        attrResps["ErrorDes"].Value = "success";
                        attrResps["ErrorCode"].Value = "0";
                    }
                    else
                    {
                        // Count is first set to 1 and then replaced by the count query's result,
                        // which counts all matches, not just this page. 35 matches with a page
                        // size of 10 give ten LogInfo children and Count 35.
                        attrResps["Count"].Value = "1";
                        attrResps["Result"].Value = "1";
                        attrResps["ErrorDes"].Value = "success";
                        attrResps["ErrorCode"].Value = "0";
                        // drData is still open on this connection. Closing and reopening releases
                        // it, so the count command can run without multiple active result sets.
                        conn.Close();
                        conn.Open();

                        SqlCommand cmmCountData = new SqlCommand(strCountData, conn);
                        // The count command gets its own @SearchInfo parameter object, because one
                        // SqlParameter cannot belong to two commands' collections at once.
                        cmmCountData.Parameters.Add(new SqlParameter("@SearchInfo", strSearchInfo));
                        cmmCountData.CommandTimeout = nTimeOut;
                        nodeResp.Attributes["Count"].Value = cmmCountData.ExecuteScalar().ToString();
                    }
                    conn.Close();
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Count"].Value = "0";
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
            }
        }

        /// <summary>
        /// Get Log info count.
        /// </summary>
        /// <param name="inStr"></param>
        /// <returns></returns>
        [WebMethod]
        public string GetLogInfoCount(string inStr)
        {
            string strError = null;
            string outStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"GetLogInfoCount\" Count=\"\" Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                attrResps["Count"].Value = "0";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the string you input is Empty.";
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps["Count"].Value = "0";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "The xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request";
                attrResps["Result"].Value = "0";
                attrResps["Count"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("GetLogInfoCount", StringComparison.OrdinalIgnoreCase))
            {
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Count"].Value = "0";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    string strCountData = null;

                    // Counts every LogInfo row. The request needs only a matching Method; no
                    // search filter applies.
                    strCountData = "select count(1) from LogInfo";

                    // The success values are set before the query runs. A failure in the query
                    // reaches the catch, which overwrites all four attributes.
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = "success";
                    attrResps["ErrorCode"].Value = "0";

                    SqlCommand cmmCountData = new SqlCommand(strCountData, conn);
                    cmmCountData.CommandTimeout = nTimeOut;
                    nodeResp.Attributes["Count"].Value = cmmCountData.ExecuteScalar().ToString();

                    conn.Close();
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Count"].Value = "0";
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
            }
        }
        /// <summary>
        /// Get Wrapper information.
        /// </summary>
        /// <param name="inStr"></param>
        /// <returns></returns>
        [WebMethod]
        public string GetWrapperInfo(string inStr)
        {
            string strError = null;
            string outStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"GetWrapperInfo\" Status=\"\" Result=\"\" " +
                                    "WrapperFileName=\"\" WrapperFileData=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                // The empty-input exit reports Status 0, while the other early exits leave Status
                // empty.
                attrResps["Status"].Value = "0";
                attrResps["Result"].Value = "0";
                attrResps["WrapperFileName"].Value = "";
                attrResps["WrapperFileData"].Value = "";
                attrResps["ErrorDes"].Value = "the string you input is Empty.";
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                attrResps["Status"].Value = "";
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["WrapperFileName"].Value = "";
                attrResps["WrapperFileData"].Value = "";
                attrResps["ErrorDes"].Value = "The xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request";
                attrResps["Result"].Value = "0";
                attrResps["WrapperFileName"].Value = "";
                attrResps["WrapperFileData"].Value = "";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                attrResps["Status"].Value = "";
                return DataProcess(resDoc.InnerXml);
            }

            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("GetWrapperInfo", StringComparison.OrdinalIgnoreCase))
            {
                attrResps["Status"].Value = "";
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Result"].Value = "0";
                attrResps["WrapperFileName"].Value = "";
                attrResps["WrapperFileData"].Value = "";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    string strSearchData = string.Format("select * from CustomWrapper");
                    SqlCommand cmmSearchData = new SqlCommand(strSearchData, conn);
                    cmmSearchData.CommandTimeout = nTimeOut;
                    SqlDataReader drData = cmmSearchData.ExecuteReader();
                    // Only the first CustomWrapper row is read, and the file name and data are
                    // returned whatever the status. GetExConfiguration, by contrast, includes them
                    // only when the status is 1.
                    if (drData.Read())
                    {
                        attrResps["Status"].Value = drData["Status"].ToString();
                        attrResps["Result"].Value = "1";
                        attrResps["WrapperFileName"].Value = drData["WrapperFileName"].ToString();
                        attrResps["WrapperFileData"].Value = drData["WrapperFileData"].ToString();
                        attrResps["ErrorDes"].Value = "success";
                        attrResps["ErrorCode"].Value = "0";
                    }
                    else
                    {
                        // No row: reported as a disabled wrapper with empty file fields, and as
                        // success.
                        attrResps["Status"].Value = "0";
                        attrResps["Result"].Value = "1";
                        attrResps["WrapperFileName"].Value = "";
                        attrResps["WrapperFileData"].Value = "";
                        attrResps["ErrorDes"].Value = "success";
                        attrResps["ErrorCode"].Value = "0";
                    }
                    conn.Close();
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Status"].Value = "0";
                    attrResps["Result"].Value = "0";
                    attrResps["WrapperFileName"].Value = "";
                    attrResps["WrapperFileData"].Value = "";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
            }
        }
        /// <summary>
        /// Set wrapper information.
        /// </summary>
        /// <param name="inStr"></param>
        /// <returns></returns>
        [WebMethod]
        public string SetWrapperInfo(string inStr)
        {
            string strError = null;
            string outStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<FXRMSRightExt version=\"1\">" +
                                    "<WBSRVC_Response Method=\"SetWrapperInfo\" Result=\"\" ErrorDes=\"\" ErrorCode=\"\"/>" +
                                "</FXRMSRightExt>";
            XmlDocument resDoc = new XmlDocument();
            resDoc.LoadXml(outStr);
            XmlNode nodeResp = resDoc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
            XmlAttributeCollection attrResps = nodeResp.Attributes;
            if (string.IsNullOrEmpty(inStr))
            {
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "the string you input is Empty.";
                attrResps["ErrorCode"].Value = ErrorCode.errorEmptyStr;
                return DataProcess(resDoc.InnerXml);
            }
            string decodeStr = DataExtract(inStr);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(decodeStr);
            }
            catch (Exception e)
            {
                strError = e.Message;
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = "The xml you input is invalid";
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidXML;
                return DataProcess(resDoc.InnerXml);
            }

            XmlNode Request = doc.SelectSingleNode("/FXRMSRightExt/WBSRVC_Request");
            if (Request == null)
            {
                strError = "The xml WBSRVC node is not Request";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidNode;
                return DataProcess(resDoc.InnerXml);
            }
            string strRequestType = Request.Attributes["Method"].Value;
            if (!strRequestType.Equals("SetWrapperInfo"))
            {
                strError = "The xml Method attribute is not match this interface.";
                attrResps["Result"].Value = "0";
                attrResps["ErrorDes"].Value = strError;
                attrResps["ErrorCode"].Value = ErrorCode.errorInvalidMethod;
                return DataProcess(resDoc.InnerXml);
            }
            // All four attributes must be present, even when only the status changes.
            string strIsOnlyStatus = Request.Attributes["OnlyStatus"].Value;
            string strStatus = Request.Attributes["Status"].Value;
            string strWrapperFileName = Request.Attributes["WrapperFileName"].Value;
            string strWrapperFileData = Request.Attributes["WrapperFileData"].Value;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                try
                {
                    conn.Open();
                    // OnlyStatus exactly 1 changes Status alone and keeps the stored file. Any
                    // other value replaces the status, file name and data together.
                    if (string.Equals(strIsOnlyStatus,"1",StringComparison.OrdinalIgnoreCase))
                    {
                        string strSearchData = string.Format("update CustomWrapper set Status=(@Status)");
                        SqlCommand cmmSearchData = new SqlCommand(strSearchData, conn);
                        cmmSearchData.Parameters.Add(new SqlParameter("@Status", strStatus));
                        cmmSearchData.CommandTimeout = nTimeOut;
                        cmmSearchData.ExecuteNonQuery();
                    }
                    else 
                    {
                        // Updates every row and inserts none, so with an empty CustomWrapper table
                        // nothing is stored, yet the call reports success.
                        string strSearchData = string.Format("update CustomWrapper set Status=@Status, WrapperFileName=@WrapperFileName,WrapperFileData=@WrapperFileData");
                        SqlCommand cmmSearchData = new SqlCommand(strSearchData, conn);
                        cmmSearchData.Parameters.Add(new SqlParameter("@Status", strStatus));
                        cmmSearchData.Parameters.Add(new SqlParameter("@WrapperFileName", strWrapperFileName));
                        cmmSearchData.Parameters.Add(new SqlParameter("@WrapperFileData", strWrapperFileData));
                        cmmSearchData.CommandTimeout = nTimeOut;
                        cmmSearchData.ExecuteNonQuery();
                    }
                    conn.Close();
                    // As with the other setting changes, success is reported first and the key
                    // pair is then cleared. The next GetExConfiguration signs the new wrapper
                    // settings with a newly generated pair.
                    attrResps["Result"].Value = "1";
                    attrResps["ErrorDes"].Value = "success";
                    attrResps["ErrorCode"].Value = "0";
                    //Empty the public key nad private key to make sure we can generate pair.
                    EmptyPublicKeyAndPrivateKey();
                    return DataProcess(resDoc.InnerXml);
                }
                catch (Exception e)
                {
                    strError = e.Message;
                    attrResps["Result"].Value = "0";
                    attrResps["ErrorDes"].Value = strError;
                    attrResps["ErrorCode"].Value = ErrorCode.errorException;
                    return DataProcess(resDoc.InnerXml);
                }
            }
        }
    }
}
