/*
 * A WebSocket server on the loopback address receives a unit's connection request and answers it
 * as JSON. For each message from an allowed origin, it replies with what HandleMessage returns.
 * Handling a message writes the unit's data file and, for a new unit, a Free status-sync file,
 * then records the connection in ConnectedUnits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EasyInvoiceSigning.Common;
using Fleck;
using GarveVex.Common;
using GarveVex.Enum;
using GarveVex.Helper;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TeldaLia
{
    /// <summary>
    /// Local server through which a unit connects itself to the tool for tax sync. Messages are
    /// JSON with type and nonce, answered as {"api":1,"nonce":…,"result":…,"message":…}.
    /// </summary>
    public static class TaxSyncWebSocketServer
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(TaxSyncWebSocketServer));
        /// <summary>
        /// The server is null before Start and after Stop.
        /// </summary>
        private static WebSocketServer server;

        public static void Stop()
        {
            // Calling Stop before Start, or a second time, does nothing.
            if (server != null)
            {
                server.Dispose();
                server = null;
            }
        }

        public static void Start(IntPtr hwndParent)
        {
            FleckLog.Level = LogLevel.Debug;

            server = new WebSocketServer("ws://127.0.0.1:8140", false);

            server.Start(socket =>
            {
                socket.OnOpen = () => { Console.WriteLine("Open!"); };
                socket.OnClose = () => { Console.WriteLine("Close!"); };
                socket.OnMessage = message =>
                {
                    // The origin is checked on every message rather than at open. A socket from a
                    // disallowed origin gets no answer and is closed.
                    if (WebSocket.IsAllowedOrigin(socket.ConnectionInfo.Origin))
                        socket.Send(HandleMessage(message));
                    else
                        socket.Close();
                };
                socket.OnError = ex => logger.Error("Tax sync socket error", ex);
            });
        }

        /// <summary>
        /// CONNECT with taxCode, user, pass, domain and an optional proxyCode writes the unit's data
        /// file, its status-sync file when none exists, and its connection time.
        /// </summary>
        private static string HandleMessage(string message)
        {
            JObject json;
            try
            {
                json = JsonConvert.DeserializeObject<JObject>(message);
            }
            catch (JsonException)
            {
                return Answer(null, "invalid_argument", "Khong co gia tri.");
            }
            // The null-conditional covers a message of just null, which deserializes to a null
            // JObject and then fails the type check.
            string nonce = (string)json?["nonce"];
            string taxCode = (string)json?["taxCode"];
            string user = (string)json?["user"];
            string pass = (string)json?["pass"];
            string domain = (string)json?["domain"];
            string proxyCode = (string)json?["proxyCode"];
            if ((string)json?["type"] != "CONNECT" || string.IsNullOrEmpty(nonce) || string.IsNullOrEmpty(taxCode)
                || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass) || string.IsNullOrEmpty(domain))
            {
                return Answer(nonce, "invalid_argument", "Khong co gia tri.");
            }
            try
            {
                // The order matches ReadUnitData: account, password, domain, then the proxy tax
                // code only when given.
                List<string> lines = new List<string> { user, pass, domain };
                if (!string.IsNullOrEmpty(proxyCode))
                    lines.Add(proxyCode);
                FileUtils.CreateMetadataDirectory();
                // Reconnecting overwrites the stored account, password and domain.
                File.WriteAllLines(Path.Combine(FileUtils.GetMetadataPath(), "data_" + taxCode + ".txt"), lines);
                // An existing status file is kept, so reconnecting does not reset the sync state.
                // The data file must be written first, because WriteStatusSync reads it.
                if (!File.Exists(Path.Combine(FileUtils.GetMetadataPath(), "status-sync_" + taxCode + ".txt")))
                {
                    PurchaseInvUtils.WriteStatusSync(SyncStatus.Free, new InforRes
                    {
                        UserName = taxCode,
                        Type = "syncing",
                        FromDate = DateTime.Today,
                        ToDate = DateTime.Today
                    });
                }
                // Connect also lifts a pending disconnect of the unit.
                ConnectedUnits.Connect(taxCode);
                return Answer(nonce, "ok", "Ket noi thanh cong.");
            }
            catch (Exception ex)
            {
                logger.Error("Connect " + taxCode + " failed", ex);
                return Answer(nonce, "technical_error", "Loi ket noi: " + ex.Message);
            }
        }

        private static string Answer(string nonce, string result, string message)
        {
            // An answer looks like {"api":1,"nonce":"n1","result":"ok","message":"Ket noi thanh
            // cong."}. A missing nonce is written as null.
            return new JObject { ["api"] = 1, ["nonce"] = nonce, ["result"] = result, ["message"] = message }.ToString(Formatting.None);
        }
    }
}
