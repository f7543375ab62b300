/*
 * Drives the hosted SOAP service the way its clients do. Call and CallAs build a FXRMSRightExt
 * request document, and Encode encrypts, flates and Base64-encodes it. CallRaw wraps the result in
 * a SOAP 1.1 envelope, posts it, and runs Decode on the matching Result element before returning
 * the reply's WBSRVC_Response element. The static constructor must find src/MyEvviriaSign.asmx
 * above the test output folder, so that the flate entry points can be bound to
 * src/bin/RMSFlate.dll. Test parallelization is off for the assembly because the tests compare
 * server-wide counts before and after their own writes.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceTests
{
    /// <summary>
    /// A client of the hosted service, as its real clients are: SOAP 1.1 to MyEvviriaSign.asmx, with the request
    /// XML AES-encrypted (the service's key, zero IV, zero padding), flated by RMSFlate.dll and Base64-encoded.
    /// </summary>
    public static class Service
    {
        /// <summary>
        /// Used in three places: as the body element's namespace, as the SOAPAction prefix, and as
        /// the namespace of the Result element that CallRaw looks up.
        /// </summary>
        private const string Namespace = "http://www.vendor.example/RMSExtWebServices";
        /// <summary>
        /// SERVICE_URL, when set, replaces the local default address.
        /// </summary>
        private static readonly string Url = Environment.GetEnvironmentVariable("SERVICE_URL") ?? "http://127.0.0.1:8080/MyEvviriaSign.asmx";
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// PadRight(24) pads with spaces to 24 characters, which with one-byte characters gives a
        /// 24-byte, AES-192 key; it has to match the service's key or Decode yields unreadable
        /// text.
        /// </summary>
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("YOUR_AES_PASSWORD".PadRight(24));

        /// <summary>
        /// The type initializer runs before the first call to any extern method below, so the
        /// resolver is registered before RMSFlate.dll is first bound.
        /// </summary>
        static Service()
        {
            string root = AppContext.BaseDirectory;
            // Climbs one folder at a time from the test output folder. TrimEnd('/') makes
            // GetDirectoryName drop the last folder rather than only the trailing slash: for
            // "a/b/c/" it would otherwise return "a/b/c".
            while (!File.Exists(Path.Combine(root, "src", "MyEvviriaSign.asmx")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            string library = Path.Combine(root, "src", "bin", "RMSFlate.dll");
            // Only the name RMSFlate.dll is redirected; returning IntPtr.Zero for any other name
            // leaves the default probing in charge.
            NativeLibrary.SetDllImportResolver(typeof(Service).Assembly,
                (name, assembly, path) => name == "RMSFlate.dll" ? NativeLibrary.Load(library) : IntPtr.Zero);
        }

        /// <summary>
        /// fnGetLength writes into outSize the buffer size needed to encode (bEncode true) or
        /// decode (false) inByte; callers allocate outByte from it before the matching encode or
        /// decode call.
        /// </summary>
        [DllImport("RMSFlate.dll")]
        private static extern void fnGetLength(byte[] inByte, int inSize, ref int outSize, bool bEncode);
        [DllImport("RMSFlate.dll")]
        private static extern void fnRMSFlateEncode(byte[] inByte, int inSize, byte[] outByte);
        [DllImport("RMSFlate.dll")]
        private static extern void fnRMSFlateDecode(byte[] inByte, int inSize, byte[] outByte);

        private static Aes Cipher()
        {
            Aes aes = Aes.Create();
            aes.Key = Key;
            aes.IV = new byte[16];
            aes.Padding = PaddingMode.Zeros;
            return aes;
        }

        /// <summary>
        /// The text is UTF-8 encoded, zero-padded to a 16-byte block and CBC-encrypted. It is then
        /// flated into a buffer sized by fnGetLength and Base64-encoded.
        /// </summary>
        public static string Encode(string text)
        {
            using Aes aes = Cipher();
            byte[] encrypted = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV, PaddingMode.Zeros);
            int size = 0;
            fnGetLength(encrypted, encrypted.Length, ref size, true);
            byte[] flated = new byte[size];
            fnRMSFlateEncode(encrypted, encrypted.Length, flated);
            return Convert.ToBase64String(flated);
        }

        public static string Decode(string base64)
        {
            byte[] flated = Convert.FromBase64String(base64);
            int size = 0;
            fnGetLength(flated, flated.Length, ref size, false);
            byte[] encrypted = new byte[size];
            fnRMSFlateDecode(flated, flated.Length, encrypted);
            using Aes aes = Cipher();
            // Zero padding leaves NUL bytes after the text. A 20-byte reply decrypts to 32 bytes,
            // and TrimEnd removes the 12 trailing NULs.
            return Encoding.UTF8.GetString(aes.DecryptCbc(encrypted, aes.IV, PaddingMode.Zeros)).TrimEnd('\0');
        }

        /// <summary>Calls a web method with inStr as it is; returns the decoded reply's WBSRVC_Response.</summary>
        public static XmlElement CallRaw(string method, string inStr)
        {
            // SecurityElement.Escape turns <, >, &, and both quote characters into entities, so
            // inStr arrives as one text node whatever it holds.
            string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                $"<{method} xmlns=\"{Namespace}\"><inStr>{System.Security.SecurityElement.Escape(inStr)}</inStr></{method}>" +
                "</soap:Body></soap:Envelope>";
            var request = new HttpRequestMessage(HttpMethod.Post, Url) { Content = new StringContent(envelope, Encoding.UTF8, "text/xml") };
            request.Headers.Add("SOAPAction", $"\"{Namespace}/{method}\"");
            HttpResponseMessage response = Http.Send(request);
            var soap = new XmlDocument();
            soap.LoadXml(response.Content.ReadAsStringAsync().Result);
            // The encoded reply sits in the {method}Result element of the service namespace. When
            // that element is absent, as with a SOAP fault, the whole response becomes the
            // exception message.
            XmlNode result = soap.GetElementsByTagName(method + "Result", Namespace)[0];
            if (result == null)
                throw new InvalidOperationException(soap.InnerXml);
            var reply = new XmlDocument();
            reply.LoadXml(Decode(result.InnerText));
            return (XmlElement)reply.SelectSingleNode("/FXRMSRightExt/WBSRVC_Response");
        }

        /// <summary>Calls a web method with a request of that Method and these attributes.</summary>
        public static XmlElement Call(string method, params (string Name, string Value)[] attributes)
        {
            return CallAs(method, method, attributes);
        }

        /// <summary>
        /// requestMethod fills the request's Method attribute and may differ from the web method
        /// named by method; Call passes the same name for both.
        /// </summary>
        public static XmlElement CallAs(string method, string requestMethod, params (string Name, string Value)[] attributes)
        {
            var doc = new XmlDocument();
            XmlElement root = doc.CreateElement("FXRMSRightExt");
            root.SetAttribute("version", "1");
            XmlElement request = doc.CreateElement("WBSRVC_Request");
            request.SetAttribute("Method", requestMethod);
            foreach (var (name, value) in attributes)
                request.SetAttribute(name, value);
            root.AppendChild(request);
            doc.AppendChild(root);
            return CallRaw(method, Encode(doc.OuterXml));
        }

        /// <summary>
        /// GUID format "N" is 32 hex digits without hyphens, and the first 12 form the suffix, so
        /// Unique("doc-") yields "doc-" followed by 12 hex digits.
        /// </summary>
        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 12);
    }
}
