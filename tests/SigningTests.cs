/*
 * Exercises the signing WebSocket service and its origin checks. One test makes a fresh RSA key
 * and certificate with openssl and puts them into the CurrentUser My store with certmgr. It then
 * asks the service to sign one hash and then an array of two, verifying each signature with the
 * certificate's public key. The other tests send messages a valid request would reject, or from a
 * foreign Origin, and check that no answer or side effect comes back.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    [Collection("App")]
    public class SigningTests
    {
        private readonly AppFixture app;

        public SigningTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void Sign_answers_signatures_that_verify_against_the_certificate()
        {
            // The token stand-in: a software key in Mono's CurrentUser My store, as the README says.
            string folder = Path.Combine(app.Root, "cert");
            Directory.CreateDirectory(folder);
            // Quotes each path so a folder containing spaces reaches the tool as one argument.
            string Out(string name) => "\"" + Path.Combine(folder, name) + "\"";
            // Mono's btls loses a stored key with a needlessly zero-led number (a few in a hundred of
            // openssl's keys), so such a key is made again.
            X509Certificate2 cert;
            // The loop stops after ten attempts whether or not the key was stored, and the last
            // certificate made is the one used.
            int tries = 0;
            do
            {
                AppFixture.RunTool("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=Test -days 30 -keyout " + Out("k.pem") + " -out " + Out("c.pem"));
                AppFixture.RunTool("openssl", "pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass:test -in " + Out("c.pem") + " -inkey " + Out("k.pem") + " -out " + Out("t.pfx"));
                AppFixture.RunTool("openssl", "x509 -outform der -in " + Out("c.pem") + " -out " + Out("t.cer"));
                AppFixture.RunTool("certmgr", "-importKey -c -p test My " + Out("t.pfx"));
                AppFixture.RunTool("certmgr", "-add -c My " + Out("t.cer"));
                cert = new X509Certificate2(Path.Combine(folder, "t.cer"));
            }
            while (!Stored(cert) && ++tries < 10);
            // The service is given 32-byte SHA-256 digests, not data, so checking uses VerifyHash
            // with SHA256 and PKCS#1 v1.5 padding.
            byte[] one = SHA256.Create().ComputeHash(new byte[] { 1 });
            byte[] two = SHA256.Create().ComputeHash(new byte[] { 2 });
            // "cert" names the signing certificate by its base64 DER bytes, and "nonce" is
            // expected back unchanged in the answer.
            JObject message = new JObject
            {
                ["type"] = "SIGN", ["nonce"] = "n2", ["hashtype"] = "xml",
                ["cert"] = Convert.ToBase64String(cert.RawData), ["hash"] = Convert.ToBase64String(one)
            };

            JObject single = JObject.Parse(AppFixture.Send("ws://127.0.0.1:8139", message.ToString()));
            // The same message is sent again with "hash" as an array; the answer's "signature"
            // array must keep that order, index 0 for one and 1 for two.
            message["hash"] = new JArray(Convert.ToBase64String(one), Convert.ToBase64String(two));
            JObject array = JObject.Parse(AppFixture.Send("ws://127.0.0.1:8139", message.ToString()));

            RSA key = (RSA)cert.PublicKey.Key;
            Assert.Equal("ok", (string)single["result"]);
            Assert.Equal("n2", (string)single["nonce"]);
            Assert.True(key.VerifyHash(one, Convert.FromBase64String((string)single["signature"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            Assert.Equal("ok", (string)array["result"]);
            Assert.True(key.VerifyHash(one, Convert.FromBase64String((string)array["signature"][0]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            Assert.True(key.VerifyHash(two, Convert.FromBase64String((string)array["signature"][1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        /// <summary>
        /// Finds the certificate by serial number; indexing [0] throws if certmgr did not add it.
        /// Returns whether the stored copy has its private key.
        /// </summary>
        private static bool Stored(X509Certificate2 cert)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.Find(X509FindType.FindBySerialNumber, cert.SerialNumber, false)[0].HasPrivateKey;
        }

        [Fact]
        public void A_message_without_nonce_is_an_invalid_argument()
        {
            JObject answer = JObject.Parse(AppFixture.Send("ws://127.0.0.1:8139", "{\"type\":\"CERT\"}"));

            Assert.Equal("invalid_argument", (string)answer["result"]);
        }

        [Fact]
        public void Only_pages_of_the_allowed_origins_are_answered()
        {
            // The third argument is the page Origin; null means the service did not answer. The
            // allowed origin is answered but, lacking a nonce, gets invalid_argument.
            Assert.Null(AppFixture.Send("ws://127.0.0.1:8139", "{\"type\":\"CERT\"}", "http://other.example"));
            Assert.Equal("invalid_argument", (string)JObject.Parse(AppFixture.Send("ws://127.0.0.1:8139", "{\"type\":\"CERT\"}", "http://127.0.0.1:8150"))["result"]);

            // A CONNECT from a foreign origin on the second port must be ignored; the absent data
            // file for that tax code shows it was never acted on.
            Assert.Null(AppFixture.Send("ws://127.0.0.1:8140", "{\"type\":\"CONNECT\",\"nonce\":\"o\",\"taxCode\":\"0500000009\",\"user\":\"u\",\"pass\":\"p\",\"domain\":\"http://other.example\"}", "http://other.example"));
            Assert.False(File.Exists(Path.Combine(app.Metadata, "data_0500000009.txt")));
        }
    }
}
