// Stand-in, on 127.0.0.1, for three servers that can't be had here: the tax portal, a unit's own
// invoice server (the "domain" of a connected unit), and the update feed. Every answer is computed
// from the data folder and from what the tool sent. Arguments: port, data folder.
//
// Tax portal, under /portal (data: portal/users.txt, "user:password" a line; portal/invoices/*.json,
// one invoice each as the portal details it, lower-case keys, "nmmst" the buyer's tax code):
//   POST /portal/security-taxpayer/authenticate {"username","password"} -> {"token"}, 401 {"message"}
//   GET  /portal/query/invoices/purchase?from=dd/MM/yyyy&to=dd/MM/yyyy -> {"datas":[invoice…]}: the
//        signed-in buyer's invoices whose tdlap (UTC, shown at +7 h) falls in the period
//   GET  /portal/query/invoices/detail?nbmst&khhdon&shdon&khmshdon -> the invoice, or 404
//   Both queries need "Authorization: Bearer token", else 401.
// A unit's server, under /units/{name}/ (data: units/{name}/):
//   periods.json  [{"idProgress","fromDate","toDate","status","message"}], status pending, syncing,
//                 finished or failed
//   GET  api/sync/pending  -> the periods pending or failed, [{"idProgress","fromDate","toDate"}]
//   GET  api/sync/syncing  -> the period still syncing, or null
//   GET  api/sync/last     -> {"toDate"}: the end of the last finished period, or null
//   POST api/sync/progress {"idProgress","status","message"} -> updates that period
//   GET  api/excludes      -> the seller tax codes of excludes.txt (a line each)
//   POST api/status        {"status","message",…} -> appended to status.log
//   POST api/invoices      an invoice (PurchaseInvoice JSON) -> invoices/{seller}_{pattern}_{no}.json
//   GET  api/invoices/keys?from=yyyy-MM-dd&to=yyyy-MM-dd -> the keys of the invoices held whose
//        ArisingDate falls in the period
//   POST api/invoices/status [{"key","tthai"}] -> merged into statuses.json (key -> tthai)
// Update feed: GET /update/{file} -> update/{file} (feed.xml and the zips it names).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Servers
{
    public static class Program
    {
        private static readonly ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();

        static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts answering on a background thread, one request at a time.
        /// </summary>
        public static HttpListener Start(int port, string dataFolder)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    int status = 200;
                    byte[] body;
                    try
                    {
                        string request = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        object answer = Answer(dataFolder, context.Request, request, ref status);
                        body = answer as byte[] ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                    }
                    catch (Exception ex)
                    {
                        status = 500;
                        body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { message = ex.Message }));
                    }
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static object Answer(string data, HttpListenerRequest request, string body, ref int status)
        {
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            var query = request.QueryString;
            if (path[0] == "update" && path.Length == 2 && File.Exists(Path.Combine(data, "update", path[1])))
            {
                return File.ReadAllBytes(Path.Combine(data, "update", path[1]));
            }
            if (path[0] == "portal")
            {
                string route = string.Join("/", path.Skip(1));
                if (route == "security-taxpayer/authenticate")
                {
                    JObject login = JObject.Parse(body);
                    string user = (string)login["username"];
                    bool known = File.ReadAllLines(Path.Combine(data, "portal", "users.txt")).Contains(user + ":" + (string)login["password"]);
                    if (!known)
                    {
                        status = 401;
                        return new { message = "Tên đăng nhập hoặc mật khẩu không đúng" };
                    }
                    string token = Guid.NewGuid().ToString("N");
                    tokens[token] = user;
                    return new { token };
                }
                string buyer;
                string auth = request.Headers["Authorization"] ?? "";
                if (!tokens.TryGetValue(auth.Replace("Bearer ", ""), out buyer))
                {
                    status = 401;
                    return new { message = "Unauthorized" };
                }
                var invoices = Directory.GetFiles(Path.Combine(data, "portal", "invoices"), "*.json")
                    .Select(file => JObject.Parse(File.ReadAllText(file)))
                    .Where(inv => (string)inv["nmmst"] == buyer);
                if (route == "query/invoices/purchase")
                {
                    DateTime from = DateTime.ParseExact(query["from"], "dd/MM/yyyy", CultureInfo.InvariantCulture);
                    DateTime to = DateTime.ParseExact(query["to"], "dd/MM/yyyy", CultureInfo.InvariantCulture);
                    return new { datas = invoices.Where(inv => InPeriod(inv["tdlap"].Value<DateTime>().AddHours(7), from, to)).ToList() };
                }
                if (route == "query/invoices/detail")
                {
                    JObject found = invoices.FirstOrDefault(inv => (string)inv["nbmst"] == query["nbmst"] && (string)inv["khhdon"] == query["khhdon"]
                        && (string)inv["shdon"] == query["shdon"] && (string)inv["khmshdon"] == query["khmshdon"]);
                    if (found == null)
                        status = 404;
                    return found;
                }
            }
            if (path[0] == "units" && path.Length > 3)
            {
                string unit = Path.Combine(data, "units", path[1]);
                string route = string.Join("/", path.Skip(2));
                string periodsFile = Path.Combine(unit, "periods.json");
                JArray periods = File.Exists(periodsFile) ? JArray.Parse(File.ReadAllText(periodsFile)) : new JArray();
                switch (route)
                {
                    case "api/sync/pending":
                        return periods.Where(p => (string)p["status"] == "pending" || (string)p["status"] == "failed")
                            .Select(p => new { idProgress = p["idProgress"], fromDate = p["fromDate"], toDate = p["toDate"] }).ToList();
                    case "api/sync/syncing":
                        return periods.Where(p => (string)p["status"] == "syncing")
                            .Select(p => new { idProgress = p["idProgress"], fromDate = p["fromDate"], toDate = p["toDate"] }).FirstOrDefault();
                    case "api/sync/last":
                        return new { toDate = periods.Where(p => (string)p["status"] == "finished").Select(p => p["toDate"].Value<DateTime?>()).Max() };
                    case "api/sync/progress":
                        JObject progress = JObject.Parse(body);
                        JToken period = periods.FirstOrDefault(p => (int)p["idProgress"] == (int)progress["idProgress"]);
                        if (period == null)
                        {
                            status = 404;
                            return new { message = "No such period" };
                        }
                        period["status"] = progress["status"];
                        period["message"] = progress["message"];
                        File.WriteAllText(periodsFile, periods.ToString());
                        return new { result = "ok" };
                    case "api/excludes":
                        string excludes = Path.Combine(unit, "excludes.txt");
                        return File.Exists(excludes) ? File.ReadAllLines(excludes).Where(x => x.Length > 0).ToArray() : new string[0];
                    case "api/status":
                        File.AppendAllText(Path.Combine(unit, "status.log"), JObject.Parse(body).ToString(Formatting.None) + "\n");
                        return new { result = "ok" };
                    case "api/invoices":
                        JObject invoice = JObject.Parse(body);
                        string key = invoice["SellerTaxcode"] + "_" + invoice["Pattern"] + "_" + invoice["InvoiceNo"];
                        Directory.CreateDirectory(Path.Combine(unit, "invoices"));
                        File.WriteAllText(Path.Combine(unit, "invoices", key + ".json"), body);
                        return new { result = "ok" };
                    case "api/invoices/keys":
                        DateTime from = DateTime.ParseExact(query["from"], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        DateTime to = DateTime.ParseExact(query["to"], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        string folder = Path.Combine(unit, "invoices");
                        return !Directory.Exists(folder) ? new string[0] : Directory.GetFiles(folder, "*.json")
                            .Where(file => InPeriod(JObject.Parse(File.ReadAllText(file))["ArisingDate"].Value<DateTime>(), from, to))
                            .Select(Path.GetFileNameWithoutExtension).ToArray();
                    case "api/invoices/status":
                        string statusesFile = Path.Combine(unit, "statuses.json");
                        JObject statuses = File.Exists(statusesFile) ? JObject.Parse(File.ReadAllText(statusesFile)) : new JObject();
                        foreach (JToken item in JArray.Parse(body))
                        {
                            statuses[(string)item["key"]] = item["tthai"];
                        }
                        File.WriteAllText(statusesFile, statuses.ToString());
                        return new { result = "ok" };
                }
            }
            status = 404;
            return new { message = "Not found" };
        }

        private static bool InPeriod(DateTime date, DateTime from, DateTime to)
        {
            return date.Date >= from.Date && date.Date <= to.Date;
        }
    }
}
