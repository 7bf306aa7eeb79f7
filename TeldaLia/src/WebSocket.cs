using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using Fleck;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace TeldaLia
{
    public static class WebSocket
    {
        /// <summary>
        /// The one server shared by Start and Stop; null while not running.
        /// </summary>
        private static WebSocketServer server;
        /// <summary>
        /// Accepts a certificate only when TLS reports no policy errors; Start installs it as the
        /// process-wide check for outgoing connections through ServicePointManager.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        /// <summary>
        /// A browser names the page's origin, which must be among the AllowedOrigins setting; a
        /// client that names none is no web page.
        /// </summary>
        public static bool IsAllowedOrigin(string origin)
        {
            // Comparison ignores letter case against the space-separated list, and a missing
            // setting accepts no named origin; e.g. a list of two origins accepts either one in
            // any case and rejects every other.
            return string.IsNullOrEmpty(origin) || (ConfigurationManager.AppSettings["AllowedOrigins"] ?? "")
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(allowed => string.Equals(allowed, origin, StringComparison.OrdinalIgnoreCase));
        }
        public static void Stop()
        {
            if (server != null)
            {
                server.Dispose();
                server = null;
            }
        }
        public static void Start(IntPtr hwndParent)
        {
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
            FleckLog.Level = LogLevel.Debug;

            server = new WebSocketServer("ws://127.0.0.1:8139", false);

            server.Start(socket =>
            {
                socket.OnOpen = () => { Console.WriteLine("Open!"); };
                socket.OnClose = () => { Console.WriteLine("Close!"); };
                socket.OnMessage = message =>
                {
                    // Checked on every message rather than at open; a refused page has its
                    // connection closed and gets no reply.
                    if (!IsAllowedOrigin(socket.ConnectionInfo.Origin))
                    {
                        socket.Close();
                        return;
                    }
                    // A fresh signer per message, whose callback writes each JSON reply to this
                    // socket.
                    TokenSigningSHA2 callToken = new TokenSigningSHA2(res => socket.Send(res), hwndParent);
                    callToken.OpenStandardStreamIn(message);
                };
                // Socket errors are shown to the user in a message box rather than sent to the
                // page.
                socket.OnError = ex => System.Windows.Forms.MessageBox.Show(ex.Message);
            });
        }
    }
}
