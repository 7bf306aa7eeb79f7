/*
 * Handles one JSON request from a caller and answers through a callback with a JSON reply that
 * echoes the request's nonce. A request whose type contains "CERT" opens a certificate picker over
 * the current user's personal store and returns the chosen certificate and its serial. For
 * hashtype "xml" or "xmlwithcert" it instead signs one base64 hash, or an array of them, with the
 * private key of the certificate sent in "cert". OpenStandardStreamIn is the entry point and
 * stores the nonce in a field that both reply builders read, so it runs before any reply is built.
 * Selection and signing failures become error replies: "user_cancelled" when the message mentions
 * cancellation by the user, "technical_error" otherwise.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace TeldaLia
{
    public class TokenSigning
    {
        /// <summary>
        /// Key of the store certificate whose serial matches the requested certificate; set by
        /// GetPrivateKey and read by both signing paths.
        /// </summary>
        private RSACryptoServiceProvider rsaCryptoService;
        /// <summary>
        /// Base64 DER certificate, taken from the picker on a CERT request or from the request's
        /// "cert" field when signing, and echoed in replies.
        /// </summary>
        private string certBase64;
        private string certSerial;
        /// <summary>
        /// Nonce of the latest request; every reply carries it, or an empty string if no nonce has
        /// been read yet.
        /// </summary>
        private string extensionNonce;
        /// <summary>
        /// Every reply, ok or error, leaves only through this callback as a finished JSON string.
        /// </summary>
        private Action<string> _responseCallback;

        public TokenSigning(Action<string> responseCallback)
        {
            _responseCallback = responseCallback;
        }
        /// <summary>
        /// Wraps the array path so any failure from key lookup or signing becomes an error reply
        /// instead of escaping to the caller.
        /// </summary>
        private void SignWithJArray(Newtonsoft.Json.Linq.JArray arrayInput)
        {
            try
            {
                SignXmlArray(arrayInput);
            }
            catch (Exception ce)
            {
                if (ce.Message.Contains("cancelled by the user"))
                {
                    OpenErrorStandardStreamOut("Huy ky so.", "user_cancelled");
                }
                else
                {
                    OpenErrorStandardStreamOut("Loi ky so:" + ce.Message, "technical_error");
                }
            }
        }

        public int OpenStandardStreamIn(string message)
        {
            // Blank input gets no reply at all, only a return value of 1.
            if (string.IsNullOrWhiteSpace(message))
            {
                return 1;
            }
            // Cheap substring test before parsing; the two words may appear anywhere in the text,
            // not only as keys, and a message lacking either gets an invalid_argument reply.
            if (!message.Contains("type") || !message.Contains("nonce"))
            {
                OpenErrorStandardStreamOut("Khong co gia tri.", "invalid_argument");
                return 1;
            }
            // Strips every backslash before parsing, so a JSON text that was itself serialized as
            // a string parses as an object, e.g. {\"type\":\"CERT\"} becomes {"type":"CERT"}.
            foreach (var c in new[] { "\\" })
            {
                message = message.Replace(c, string.Empty);
            }
            Newtonsoft.Json.Linq.JObject json = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(message);
            string type = json["type"].Value<string>();
            // Stored before branching so that every reply from here on carries this nonce.
            extensionNonce = json["nonce"].Value<string>();
            // Any type containing CERT takes this branch and never reads the hash fields.
            if (type.Contains("CERT"))
            {
                GetCertSerial();
                return 0;
            }

            var hashType = json["hashtype"].Value<string>();
            // Any other hash type sends no reply and still returns 0.
            if (hashType.ToLower().Equals("xml") || hashType.ToLower().Equals("xmlwithcert"))
            {
                certBase64 = json["cert"].Value<string>();
                // An array of base64 hashes yields an array of signatures, a single string yields
                // one signature, and any other token type sends no reply.
                if (json["hash"].Type == Newtonsoft.Json.Linq.JTokenType.Array)
                {
                    SignWithJArray(json["hash"].Value<Newtonsoft.Json.Linq.JArray>());
                }
                else if (json["hash"].Type == Newtonsoft.Json.Linq.JTokenType.String)
                {
                    SignXMLData(json["hash"].Value<string>());
                }
            }
            return 0;
        }

        private void OpenErrorStandardStreamOut(string msgdata, string result)
        {
            // Nonce and message are quoted and escaped by JsonConvert.ToString; result is inserted
            // raw, so only fixed words are passed for it.
            string str = "{\"api\": 1,\"nonce\": " + Newtonsoft.Json.JsonConvert.ToString(extensionNonce ?? "") + ",\"result\": \"" + result + "\",\"message\": " + Newtonsoft.Json.JsonConvert.ToString(msgdata) + "}";
            _responseCallback(str);
        }
        private void OpenStandardMessageStreamOut(string message, string result)
        {
            // message must already be JSON members without braces, such as "cert":"...",
            // "serial":"...", and is spliced in unchanged.
            string str = "{\"api\": 1,\"nonce\": " + Newtonsoft.Json.JsonConvert.ToString(extensionNonce ?? "") + ",\"result\": \"" + result + "\"," + message + "}";
            _responseCallback(str);
        }

        private void SelectCertificate()
        {
            try
            {
                var parentProcess = Process.GetCurrentProcess();
                // A background thread waits 500 ms so the picker below can appear, then asks
                // ProcessManager to bring this process to the top; being background, it cannot
                // keep the process alive.
                new Thread(new ThreadStart(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    Thread.Sleep(500);
                    ProcessManager.SetProcessAlwaysTop(parentProcess);
                })).Start();

                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // Blocks until the user closes the Windows certificate dialog, which allows a
                // single choice and is owned by this process's main window.
                var selection = X509Certificate2UI.SelectFromCollection(store.Certificates, "Danh sách chứng thư", "Chọn chứng thư để ký số", X509SelectionFlag.SingleSelection, parentProcess.MainWindowHandle);
                if (selection.Count <= 0)
                {
                    store.Close();
                    // Callers recognise cancellation by searching the message for "cancelled by
                    // the user", so this text must keep that phrase.
                    throw new Exception("Action cancelled by the user");
                }
                // Single selection means the first element is the chosen certificate.
                var certs = selection.GetEnumerator();
                certs.MoveNext();
                var cert = certs.Current;
                certSerial = cert.SerialNumber;
                // Exports only the public certificate in DER form, base64-encoded for the reply.
                certBase64 = Convert.ToBase64String(cert.Export(X509ContentType.Cert));
                store.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void GetCertSerial()
        {
            try
            {
                SelectCertificate();
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("cancelled by the user"))
                {
                    OpenErrorStandardStreamOut("Huy ky so.", "user_cancelled");
                }
                else
                {
                    OpenErrorStandardStreamOut("Loi lay chung thu: " + ex.Message, "technical_error");
                }
                return;
            }
            // Reached only when selection succeeded, so both fields hold the chosen certificate.
            OpenStandardMessageStreamOut("\"cert\":\"" + certBase64 + "\", \"serial\": \"" + certSerial + "\"", "ok");
        }
        private void GetPrivateKey(string certBase64Input)
        {
            try
            {
                // Only the serial number of the supplied certificate is used to find its match in
                // the store.
                var certInput = new X509Certificate(Convert.FromBase64String(certBase64Input));
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                var certs = store.Certificates.GetEnumerator();
                while (certs.MoveNext())
                {
                    var cert = certs.Current;
                    // Serials are compared after uppercasing both; the first match ends the search
                    // or throws if it has no private key, and if nothing matches the field keeps
                    // its previous value.
                    if (cert.GetSerialNumberString().ToUpper() == certInput.GetSerialNumberString().ToUpper())
                    {
                        rsaCryptoService = (RSACryptoServiceProvider)cert.PrivateKey;
                        if (rsaCryptoService != null)
                        {
                            break;
                        }
                        else
                        {
                            throw new Exception("Can not find private key");
                        }
                    }
                }
                store.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        private void SignXmlArray(Newtonsoft.Json.Linq.JArray hashValue)
        {
            try
            {
                GetPrivateKey(certBase64);
                Newtonsoft.Json.Linq.JArray arrSig = new Newtonsoft.Json.Linq.JArray();
                foreach (Newtonsoft.Json.Linq.JToken token in hashValue.Children())
                {
                    string hashValueXml = (string)token;
                    var hashBytes = Convert.FromBase64String(hashValueXml);
                    // The decoded bytes are signed as an already computed hash under the SHA-1
                    // OID; nothing here hashes the data.
                    var signValue = Convert.ToBase64String(rsaCryptoService.SignHash(hashBytes, CryptoConfig.MapNameToOID("SHA1")));
                    arrSig.Add(signValue);
                }
                // Signatures keep the order of the input hashes; line breaks from the formatted
                // array are removed so the reply stays on one line.
                OpenStandardMessageStreamOut("\"signature\":" + arrSig.ToString().Replace("\r\n", string.Empty) + ", \"cert\":\"" + certBase64 + "\", \"serial\": \"" + certSerial + "\"", "ok");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        private void SignXMLData(string hashValue)
        {
            try
            {
                // Errors are reported inside this method, so failures on the single-hash path
                // never reach OpenStandardStreamIn.
                GetPrivateKey(certBase64);
                // Whitespace around the base64 hash is trimmed before decoding.
                OpenStandardMessageStreamOut("\"signature\":\"" + Convert.ToBase64String(rsaCryptoService.SignHash(Convert.FromBase64String(hashValue.Trim()), CryptoConfig.MapNameToOID("SHA1"))) + "\", \"cert\":\"" + certBase64 + "\", \"serial\": \"" + certSerial + "\"", "ok");
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("cancelled by the user"))
                {
                    OpenErrorStandardStreamOut("Huy ky so.", "user_cancelled");
                }
                else
                {
                    OpenErrorStandardStreamOut("Loi ky so:" + ex.Message, "technical_error");
                }
            }
        }
    }
}
