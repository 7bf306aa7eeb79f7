/*
 * Speaks the same request-and-reply protocol as TokenSigning, but the certificate picker is owned
 * by a window handle given by the host, and signing picks the hash algorithm from each hash's byte
 * length and retries key lookups and signatures. OpenStandardStreamIn is the entry point. The
 * certificate, serial, key and nonce are static fields, so all instances share them and one
 * request's values remain visible to the next. After signing, Release disposes the shared key, so
 * each signing request looks the key up again through GetPrivateKey. SHA-256 hashes are signed
 * through a second provider opened on the same key container, falling back to a PKCS#1 formatter
 * when that fails.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace TeldaLia
{
    public class TokenSigningSHA2
    {
        /// <summary>
        /// Static, like the three fields below: shared by every instance and kept between requests
        /// until overwritten.
        /// </summary>
        private static RSACryptoServiceProvider rsaCryptoService;
        private static string certBase64;
        private static string certSerial;
        private static string extensionNonce;
        /// <summary>
        /// Retry bound: GetPrivateKey makes up to six attempts (counter 0 to 5), while Sign's loop
        /// runs at most five passes.
        /// </summary>
        private const int TRY_TIME = 5;
        private Action<string> _responseCallback;
        /// <summary>
        /// Owner window for the certificate picker, supplied by the host.
        /// </summary>
        private IntPtr _hwndParent;
        public TokenSigningSHA2(Action<string> responseCallback, IntPtr hwndParent)
        {
            _responseCallback = responseCallback;
            _hwndParent = hwndParent;
        }
        /// <summary>
        /// Turns any failure in the array path, including the exception SignXmlArray rethrows with
        /// only the message, into an error reply.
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
            if (string.IsNullOrWhiteSpace(message))
            {
                return 1;
            }
            // Substring test only; a message lacking either word is refused with an
            // invalid_argument reply before parsing.
            if (!message.Contains("type") || !message.Contains("nonce"))
            {
                OpenErrorStandardStreamOut("Khong co gia tri.", "invalid_argument");
                return 1;
            }
            // Removes all backslashes so a JSON text serialized inside a string parses as an
            // object, e.g. {\"nonce\":\"a1\"} becomes {"nonce":"a1"}.
            foreach (var c in new[] { "\\" })
            {
                message = message.Replace(c, string.Empty);
            }
            Newtonsoft.Json.Linq.JObject json = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(message);
            string type = json["type"].Value<string>();
            // Set before branching; as the field is static, replies from any instance carry this
            // nonce until another request replaces it.
            extensionNonce = json["nonce"].Value<string>();
            if (type.Contains("CERT"))
            {
                GetCertSerial();
                return 0;
            }

            var hashType = json["hashtype"].Value<string>();
            if (hashType.ToLower().Equals("xml") || hashType.ToLower().Equals("xmlwithcert"))
            {
                // The request's certificate replaces whatever an earlier CERT request left in the
                // shared field.
                certBase64 = json["cert"].Value<string>();
                if (json["hash"].Type == Newtonsoft.Json.Linq.JTokenType.Array)
                {
                    SignWithJArray(json["hash"].Value<Newtonsoft.Json.Linq.JArray>());
                }
                else if (json["hash"].Type == Newtonsoft.Json.Linq.JTokenType.String)
                {
                    SignXMLData(json["hash"].Value<string>());
                }
            }
            // Unknown hash types and non-string, non-array hashes reach here without any reply.
            return 0;
        }

        private void OpenErrorStandardStreamOut(string msgdata, string result)
        {
            string str = "{\"api\": 1,\"nonce\": " + Newtonsoft.Json.JsonConvert.ToString(extensionNonce ?? "") + ",\"result\": \"" + result + "\",\"message\": " + Newtonsoft.Json.JsonConvert.ToString(msgdata) + "}";
            _responseCallback(str);
        }
        private void OpenStandardMessageStreamOut(string message, string result)
        {
            string str = "{\"api\": 1,\"nonce\": " + Newtonsoft.Json.JsonConvert.ToString(extensionNonce ?? "") + ",\"result\": \"" + result + "\"," + message + "}";
            _responseCallback(str);
        }

        private void SelectCertificate()
        {
            try
            {
                var parentProcess = Process.GetCurrentProcess();
                new Thread(new ThreadStart(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    // Gives the picker below 500 ms to appear before the process is raised to the
                    // top.
                    Thread.Sleep(500);
                    ProcessManager.SetProcessAlwaysTop(parentProcess);
                })).Start();

                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // The dialog is owned by the handle passed to the constructor, not by this
                // process's main window.
                var selection = X509Certificate2UI.SelectFromCollection(store.Certificates, "Danh sách chứng thư", "Chọn chứng thư để ký số", X509SelectionFlag.SingleSelection, _hwndParent);
                if (selection.Count <= 0)
                {
                    store.Close();
                    // Cancellation is signalled by this message text, which callers search for.
                    throw new Exception("Action cancelled by the user");
                }
                var certs = selection.GetEnumerator();
                certs.MoveNext();
                var cert = certs.Current;
                certSerial = cert.SerialNumber;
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
            // Reached only after a successful selection, so the shared fields hold the chosen
            // certificate.
            OpenStandardMessageStreamOut("\"cert\":\"" + certBase64 + "\", \"serial\": \"" + certSerial + "\"", "ok");
        }

        /// <summary>
        /// Retries by recursion: any failure whose message does not mention cancellation by the
        /// user makes it call itself with counter + 1, and once counter reaches TRY_TIME the
        /// exception is rethrown; e.g. a certificate without a private key throws on every attempt
        /// and surfaces after the sixth.
        /// </summary>
        private void GetPrivateKey(string certBase64Input, int counter = 0)
        {
            // Decoding runs before the try, so bad base64 or certificate bytes throw straight to
            // the caller without any retry.
            var certInput = new X509Certificate(Convert.FromBase64String(certBase64Input));
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                var certs = store.Certificates.GetEnumerator();
                while (certs.MoveNext())
                {
                    var cert = certs.Current;
                    // Match is by serial number, compared after uppercasing; the first match with
                    // a key ends the search.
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
                // Each attempt opens its own store, so it is closed before retrying or rethrowing.
                if (store != null)
                {
                    store.Close();
                }
                if (!ex.Message.Contains("cancelled by the user") && counter < TRY_TIME)
                {
                    GetPrivateKey(certBase64Input, counter + 1);
                }
                else
                {
                    throw ex;
                }
            }
        }
        private void SignXmlArray(Newtonsoft.Json.Linq.JArray hashValue)
        {
            try
            {
                // The key is looked up once and every hash in the array is signed with it.
                GetPrivateKey(certBase64);
                Newtonsoft.Json.Linq.JArray arrSig = new Newtonsoft.Json.Linq.JArray();
                foreach (Newtonsoft.Json.Linq.JToken token in hashValue.Children())
                {
                    // Each element's decoded length chooses its algorithm, so one array may mix
                    // SHA-1 and SHA-256 hashes.
                    var hashValueBytes = Convert.FromBase64String((string)token);
                    var hashLength = hashValueBytes.Length;
                    var oid = GetOID(hashLength);
                    var signature = Sign((string)token, oid);
                    arrSig.Add(signature);
                }

                // The key is disposed before the reply is sent; the catch below disposes it too,
                // so neither outcome leaves it open.
                Release();
                OpenStandardMessageStreamOut("\"signature\":" + arrSig.ToString().Replace("\r\n", string.Empty) + ", \"cert\":\"" + certBase64 + "\", \"serial\": \"" + certSerial + "\"", "ok");
            }
            catch (Exception ce)
            {
                Release();
                // Only the message is kept, which is what SignWithJArray inspects for a
                // cancellation.
                throw new Exception(ce.Message);
            }
        }

        /// <summary>
        /// With a length, the algorithm follows the hash size in bytes: 20 SHA-1, 32 SHA-256, 48
        /// SHA-384, 64 SHA-512, anything else SHA-1; e.g. a 44-character base64 hash ending in one
        /// "=" decodes to 32 bytes and gets "SHA256". With length 0 it is SHA-1 unless the
        /// certificate's own signature algorithm name contains "sha256".
        /// </summary>
        private string GetOID(int lengthHash = 0)
        {
            string oid;

            if (lengthHash == 0)
            {
                oid = CryptoConfig.MapNameToOID("SHA1");
                // The length-zero case needs certBase64 already set, since it reads that
                // certificate's signature algorithm.
                X509Certificate2 cert2 = new X509Certificate2(Convert.FromBase64String(certBase64));
                if (cert2.SignatureAlgorithm.FriendlyName.Contains("sha256"))
                {
                    oid = "SHA256";
                }
            }
            else
            {
                switch (lengthHash)
                {
                    case 20:
                        oid = CryptoConfig.MapNameToOID("SHA1");
                        break;
                    case 32:
                        // Kept as the plain name "SHA256" rather than an OID; Sign checks for that
                        // substring to take its separate SHA-256 route.
                        oid = "SHA256";
                        break;
                    case 48:
                        oid = CryptoConfig.MapNameToOID("SHA384");
                        break;
                    case 64:
                        oid = CryptoConfig.MapNameToOID("SHA512");
                        break;
                    default:
                        oid = CryptoConfig.MapNameToOID("SHA1");
                        break;
                }
            }

            return oid;
        }
        /// <summary>
        /// Signs the base64 hash s under oid, looping up to TRY_TIME times while no signature
        /// exists; an error mentioning cancellation by the user ends the loop at once, and if the
        /// loop ends with an error still recorded, that error is thrown.
        /// </summary>
        private string Sign(string s, string oid)
        {
            string signature = null;
            int i = 0;
            Exception error = null;
            do
            {
                try
                {
                    i++;
                    // The SHA-256 route returns from inside the loop: first through a new provider
                    // of type 24 opened on the existing key container with the SHA-256 OID, and if
                    // that throws, through a PKCS#1 formatter over the stored key; only an
                    // exception from the fallback reaches the retry handler.
                    if (oid.Contains("SHA256"))
                    {
                        try
                        {
                            var cspParameters = new CspParameters();
                            cspParameters.ProviderType = 24;
                            cspParameters.KeyContainerName = rsaCryptoService.CspKeyContainerInfo.KeyContainerName;
                            cspParameters.Flags = CspProviderFlags.UseExistingKey;

                            // The using disposes only this second provider; the shared key stays
                            // open for the fallback and for later hashes.
                            using (var cryptoService = new RSACryptoServiceProvider(cspParameters))
                            {
                                var hashbytes = Convert.FromBase64String(s);
                                return Convert.ToBase64String(cryptoService.SignHash(hashbytes, CryptoConfig.MapNameToOID("SHA256")));
                            }
                        }
                        catch
                        {
                            RSAPKCS1SignatureFormatter rsaFormatter = new RSAPKCS1SignatureFormatter(rsaCryptoService);
                            rsaFormatter.SetHashAlgorithm(oid);

                            var bytesToBeSigned = Convert.FromBase64String(s);
                            byte[] signedBytes = rsaFormatter.CreateSignature(bytesToBeSigned);
                            return Convert.ToBase64String(signedBytes);
                        }


                    }
                    // Every other algorithm signs directly with the stored key.
                    signature = Convert.ToBase64String(rsaCryptoService.SignHash(Convert.FromBase64String(s), oid));
                    // Cleared so that a success after earlier failed passes is not thrown as an
                    // error.
                    error = null;
                    break;
                }
                catch (Exception e)
                {
                    error = e;
                    if (e.Message.Contains("cancelled by the user"))
                    {
                        break;
                    }
                }

            } while (i < TRY_TIME && signature == null);

            if (error != null)
            {
                throw error;
            }

            return signature;
        }
        private void SignXMLData(string hashValue)
        {
            try
            {
                // Decoded only to measure its length for GetOID; a hash that is not base64 fails
                // here, before the key lookup, and becomes a technical_error reply.
                var hashValueBytes = Convert.FromBase64String(hashValue);
                var hashLength = hashValueBytes.Length;
                GetPrivateKey(certBase64);
                OpenStandardMessageStreamOut("\"signature\":\"" + Sign(hashValue, GetOID(hashLength)) + "\", \"cert\":\"" + certBase64 + "\", \"serial\": \"" + certSerial + "\"", "ok");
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
            // Runs after either outcome, so the key is disposed even when an error reply was sent.
            Release();
        }
        /// <summary>
        /// Disposes the shared key but leaves the field assigned; GetPrivateKey sets a fresh key
        /// before the next signature, and exceptions from Dispose are swallowed.
        /// </summary>
        private static void Release()
        {
            try
            {
                if (rsaCryptoService != null)
                    rsaCryptoService.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
