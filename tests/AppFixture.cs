using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using EasyInvoiceSigning.Common;
using Newtonsoft.Json.Linq;
using TeldaLia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One program, as Program.Main builds it, with its user data in a temporary folder, and the
    /// stand-in servers (stubs/Servers) on 127.0.0.1:8150 with their data folder beside it.
    /// </summary>
    public class AppFixture : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "teldalia-tests-" + Guid.NewGuid().ToString("N"));
        public MainForm Form;
        /// <summary>
        /// Whether the missing-invoice check was on when the form was built, before the fixture
        /// stopped the timers so that the tests run the jobs themselves.
        /// </summary>
        public bool MissingInvCheckEnabled;
        private readonly HttpListener servers;
        private readonly Thread ui;

        public AppFixture()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            FileUtils.CreateMetadataDirectory();
            Directory.CreateDirectory(Path.Combine(Data, "portal", "invoices"));
            File.WriteAllText(Path.Combine(Data, "portal", "users.txt"), "");
            servers = Servers.Program.Start(8150, Data);
            // The form lives on a thread of its own with a message loop, as under Program.Main.
            using (ManualResetEventSlim ready = new ManualResetEventSlim())
            {
                ui = new Thread(() =>
                {
                    Form = new MainForm();
                    MissingInvCheckEnabled = Form.timerSyncMissingInv.Enabled;
                    foreach (System.Windows.Forms.Timer timer in new[] { Form.timerSync, Form.timerReSync, Form.timerUpdateStatus, Form.timerSyncMissingInv })
                        timer.Stop();
                    ready.Set();
                    System.Windows.Forms.Application.Run();
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                ready.Wait();
            }
        }

        public string Data => Path.Combine(Root, "servers");

        public string Metadata => FileUtils.GetMetadataPath();

        public void Dispose()
        {
            WebSocket.Stop();
            TaxSyncWebSocketServer.Stop();
            servers.Stop();
            Form.Invoke(new Action(() =>
            {
                Form.Dispose();
                System.Windows.Forms.Application.ExitThread();
            }));
            ui.Join();
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// Runs one of MainForm's private jobs, as its timers do.
        /// </summary>
        public void Run(string job, params object[] args)
        {
            typeof(MainForm).GetMethod(job, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args);
        }

        /// <summary>
        /// The answer to one message, sent as a page of the origin would, if any; null when the
        /// server closes the connection instead.
        /// </summary>
        public static string Send(string url, string message, string origin = null)
        {
            string answer = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            using (WebSocketSharp.WebSocket socket = new WebSocketSharp.WebSocket(url))
            {
                socket.Origin = origin;
                socket.OnMessage += (sender, e) => { answer = e.Data; done.Set(); };
                socket.OnClose += (sender, e) => done.Set();
                socket.Connect();
                socket.Send(message);
                done.Wait(TimeSpan.FromSeconds(20));
            }
            return answer;
        }

        /// <summary>
        /// A portal account, and a unit whose server is /units/{taxCode}, connected through the
        /// tax-sync socket as the unit's site does.
        /// </summary>
        public string Connect(string taxCode, string password, string portalPassword, params JObject[] periods)
        {
            File.AppendAllText(Path.Combine(Data, "portal", "users.txt"), taxCode + ":" + portalPassword + "\n");
            string unit = Path.Combine(Data, "units", taxCode);
            Directory.CreateDirectory(unit);
            File.WriteAllText(Path.Combine(unit, "periods.json"), new JArray(periods).ToString());
            string answer = Send("ws://127.0.0.1:8140", new JObject
            {
                ["type"] = "CONNECT", ["nonce"] = "c-" + taxCode, ["taxCode"] = taxCode, ["user"] = taxCode,
                ["pass"] = password, ["domain"] = "http://127.0.0.1:8150/units/" + taxCode
            }.ToString());
            Assert.Equal("ok", (string)JObject.Parse(answer)["result"]);
            return unit;
        }

        public static JObject Period(int id, DateTime from, DateTime to, string status)
        {
            return new JObject { ["idProgress"] = id, ["fromDate"] = from, ["toDate"] = to, ["status"] = status };
        }

        /// <summary>
        /// An invoice on the portal for the buyer: two goods lines at 10% and 8%, their two rate
        /// groups, one fee and the seller's signature.
        /// </summary>
        public JObject Invoice(string buyer, string seller, int number, DateTime date, int status = 1)
        {
            JObject invoice = JObject.Parse(@"{
                'nbten': 'Công ty Bán Hàng', 'nbdchi': '1 Phố Huế, Hà Nội', 'khmshdon': 1, 'khhdon': 'C26TAA',
                'thdon': 'Hóa đơn giá trị gia tăng', 'dvtte': 'VND', 'cqt': 'M1-26-0001',
                'tgtcthue': 300000, 'tgtthue': 26000, 'tgtphi': 5000, 'ttcktmai': 0, 'tgtttbso': 331000,
                'tgtttbchu': 'BA TRĂM BA MƯƠI MỐT NGHÌN ĐỒNG',
                'nbcks': '{\'Subject\':\'CN=Người Ký Bán Hàng\',\'SigningTime\':\'2026-12-01T10:00:00\'}',
                'hdhhdvu': [
                    { 'sxep': 1, 'tchat': 1, 'ten': 'Giấy A4', 'dvtinh': 'Ram', 'sluong': 2, 'dgia': 50000, 'stckhau': 0, 'tsuat': 0.1, 'ltsuat': '10%', 'thtien': 100000 },
                    { 'sxep': 2, 'tchat': 1, 'ten': 'Bút bi', 'dvtinh': 'Hộp', 'sluong': 4, 'dgia': 50000, 'stckhau': 0, 'tsuat': 0.08, 'ltsuat': '8%', 'thtien': 200000 }
                ],
                'thttltsuat': [ { 'tsuat': '10%', 'thtien': 100000, 'tthue': 10000 }, { 'tsuat': '8%', 'thtien': 200000, 'tthue': 16000 } ],
                'thttlphi': [ { 'tlphi': 'Phí vận chuyển', 'tphi': 5000 } ]
            }");
            invoice["nmmst"] = buyer;
            invoice["nbmst"] = seller;
            invoice["shdon"] = number;
            invoice["tthai"] = status;
            invoice["tdlap"] = date.Date.AddHours(2).ToString("yyyy-MM-ddTHH:mm:ssZ");
            File.WriteAllText(Path.Combine(Data, "portal", "invoices", buyer + "_" + seller + "_" + number + ".json"), invoice.ToString());
            return invoice;
        }

        public static string[] Files(string folder)
        {
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(x => x).ToArray() : new string[0];
        }

        public static void RunTool(string file, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
