using EasyInvoiceSigning.Common;
using GarveVex.Common;
using GarveVex.Dtos;
using GarveVex.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;

namespace GarveVex.Helper
{
    /// <summary>
    /// The unit files of the metadata folder, and the calls to a unit's own invoice server (its
    /// domain), signed in with the unit's tax-portal account.
    /// </summary>
    public class PurchaseInvUtils
    {
        private static readonly HashSet<string> syncingUnits = new HashSet<string>();
        private static readonly object fileLock = new object();

        /// <summary>
        /// Seller tax codes each unit's server leaves out, by domain, as GetTaxCodeExcludes last read
        /// them; TaxSyncing skips these sellers.
        /// </summary>
        public static readonly ConcurrentDictionary<string, List<string>> TaxCodeExcludes = new ConcurrentDictionary<string, List<string>>();

        public static List<string> GetSettingTime()
        {
            string path = Path.Combine(FileUtils.GetMetadataPath(), "setting-time.txt");
            if (!File.Exists(path))
            {
                return new List<string>();
            }
            return File.ReadAllLines(path).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        public static bool CheckSyncingAndChangeSyncStatus(string taxCode)
        {
            lock (syncingUnits)
            {
                return !syncingUnits.Add(taxCode);
            }
        }

        public static void ChangeSyncStatus(bool isSyncing, string taxCode)
        {
            lock (syncingUnits)
            {
                if (isSyncing)
                    syncingUnits.Add(taxCode);
                else
                    syncingUnits.Remove(taxCode);
            }
        }

        /// <summary>
        /// Lines: 0 marker, 1 unit tax code, 2 admin tax code, 3 sync type, 4 re-sync id, 5 from and
        /// 6 to (dd/MM/yyyy). The marker is StatusServices.Syncing while syncing, else the status name.
        /// </summary>
        public static void WriteStatusSync(SyncStatus status, InforRes inforRes)
        {
            string[] unit = ReadUnitData(inforRes.UserName);
            string[] lines =
            {
                status == SyncStatus.Syncronizing ? StatusServices.Syncing.ToString() : status.ToString(),
                inforRes.UserName,
                unit[0],
                inforRes.Type,
                inforRes.IdResync.ToString(CultureInfo.InvariantCulture),
                inforRes.FromDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                inforRes.ToDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            };
            lock (fileLock)
            {
                File.WriteAllLines(MetadataFile("status-sync_" + inforRes.UserName + ".txt"), lines);
            }
        }

        public static void WriteFailuerSync(string taxCode, string invoiceKey, string message)
        {
            string line = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture) + "\t" + invoiceKey + "\t" + message;
            lock (fileLock)
            {
                File.AppendAllLines(MetadataFile("failure-sync_" + taxCode + ".txt"), new[] { line });
            }
        }

        public static bool CheckUpdateStatusInMonth()
        {
            string path = MetadataFile("update-status-month.txt");
            return File.Exists(path) && File.ReadAllText(path).Trim() == DateTime.Now.ToString("MM/yyyy", CultureInfo.InvariantCulture);
        }

        public static void WriteUpdateStatusInMonth()
        {
            File.WriteAllText(MetadataFile("update-status-month.txt"), DateTime.Now.ToString("MM/yyyy", CultureInfo.InvariantCulture));
        }

        public static List<SyncExecutionProgressDto> GetTimesSync(string domain, string user, string pass, string taxCode, int type, string proxyCode)
        {
            return JsonConvert.DeserializeObject<List<SyncExecutionProgressDto>>(Call(domain, user, pass, "api/sync/pending", Method.GET, null, taxCode, type, proxyCode));
        }

        public static SyncExecutionProgressDto GetLastProcessSyncing(string domain, string user, string pass, string taxCode, int type, string proxyCode)
        {
            return JsonConvert.DeserializeObject<SyncExecutionProgressDto>(Call(domain, user, pass, "api/sync/syncing", Method.GET, null, taxCode, type, proxyCode));
        }

        public static DateTime? GetLastSync(string domain, string user, string pass, string taxCode, int type, string proxyCode)
        {
            return JsonConvert.DeserializeObject<JObject>(Call(domain, user, pass, "api/sync/last", Method.GET, null, taxCode, type, proxyCode))["toDate"].Value<DateTime?>();
        }

        public static List<string> GetTaxCodeExcludes(string domain, string user, string pass, string proxyCode)
        {
            List<string> excludes = JsonConvert.DeserializeObject<List<string>>(Call(domain, user, pass, "api/excludes", Method.GET, null, null, 0, proxyCode));
            TaxCodeExcludes[domain] = excludes;
            return excludes;
        }

        public static void SaveStatus(SyncStatus status, string message, string taxCode, string adminTaxCode = null)
        {
            string[] unit = ReadUnitData(taxCode);
            Call(unit, "api/status", Method.POST, new { status = status.ToString(), message, taxCode, adminTaxCode }, taxCode);
        }

        /// <summary>
        /// Lines of data_{taxCode}.txt: 0 account, 1 password, 2 domain, 3 proxy tax code when given.
        /// </summary>
        public static string[] ReadUnitData(string taxCode)
        {
            return File.ReadAllLines(MetadataFile("data_" + taxCode + ".txt"));
        }

        /// <summary>
        /// Calls the server of the unit whose data file lines are given.
        /// </summary>
        public static string Call(string[] unit, string path, Method method, object body, string taxCode, int type = 0)
        {
            return Call(unit[2], unit[0], unit[1], path, method, body, taxCode, type, unit.Length > 3 ? unit[3] : null);
        }

        /// <summary>
        /// Calls the unit's server; the answer's body, or an exception with its message when it
        /// does not answer OK.
        /// </summary>
        public static string Call(string domain, string user, string pass, string path, Method method, object body, string taxCode, int type, string proxyCode)
        {
            // The query is written out here: under Mono, RestSharp's query parameters load System.Web,
            // whose configuration then hides the program's appSettings.
            var client = new RestClient(domain.TrimEnd('/') + "/" + path + (path.Contains("?") ? "&" : "?")
                + "taxCode=" + Uri.EscapeDataString(taxCode ?? "") + "&type=" + type.ToString(CultureInfo.InvariantCulture)
                + "&proxyCode=" + Uri.EscapeDataString(proxyCode ?? ""));
            client.Authenticator = new HttpBasicAuthenticator(user, pass);
            var request = new RestRequest(method);
            if (body != null)
            {
                request.AddParameter("application/json", JsonConvert.SerializeObject(body), ParameterType.RequestBody);
            }
            IRestResponse response = client.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(domain + "/" + path + ": " + (response.ErrorMessage ?? response.Content));
            }
            return response.Content;
        }

        private static string MetadataFile(string name)
        {
            return Path.Combine(FileUtils.GetMetadataPath(), name);
        }
    }
}
