using GarveVex;
using GarveVex.Dtos;
using GarveVex.Helper;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace EasyInvoiceSigning_TaxSigningCore.Signing
{
    /// <summary>
    /// Brings a unit's purchase invoices from the tax portal to the unit's own server (its domain).
    /// </summary>
    public class TaxSyncing
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(TaxSyncing));

        /// <summary>
        /// Syncs one period: reports it syncing to the unit's server, signs in to the tax portal with
        /// the unit's account, sends the server every invoice of the period, then reports the period
        /// finished or failed. syncSuccess is true only when every listed invoice was sent.
        /// </summary>
        public void StartSyncFromTax(RecoverDataInfo recoverDataInfo, out string msgErr, out bool syncSuccess, int type, bool isResync)
        {
            msgErr = "";
            syncSuccess = false;
            string[] unit = PurchaseInvUtils.ReadUnitData(recoverDataInfo.ForceTaxCode);
            string user = unit[0], pass = unit[1], domain = unit[2];
            try
            {
                ReportProgress(recoverDataInfo, "syncing", "", isResync, unit, type);
                string token = SignIn(user, pass);
                List<PurchaseInvTG> invoices = ListForUnit(token, recoverDataInfo.FromDate, recoverDataInfo.ToDate, domain);
                List<string> failed = SendInvoices(invoices, token, recoverDataInfo.ForceTaxCode, unit);
                syncSuccess = failed.Count == 0;
                if (!syncSuccess)
                {
                    msgErr = "Không đọc được hóa đơn: " + string.Join(", ", failed);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Sync " + recoverDataInfo.ForceTaxCode + " failed", ex);
                msgErr = ex.Message;
            }
            try
            {
                ReportProgress(recoverDataInfo, syncSuccess ? "finished" : "failed", msgErr, isResync, unit, type);
            }
            catch (Exception ex)
            {
                logger.Error("Sync progress of " + recoverDataInfo.ForceTaxCode + " not reported", ex);
                syncSuccess = false;
                msgErr = ex.Message;
            }
        }

        /// <summary>
        /// Sends the unit's server this month's invoices that the tax portal lists and the server
        /// lacks, less those of the sellers the server leaves out.
        /// </summary>
        public void CheckInvMissByMonth(InvMissingDto model)
        {
            DateTime to = DateTime.Today;
            DateTime from = new DateTime(to.Year, to.Month, 1);
            string[] unit = { model.AdminUser, model.AdminPass, model.Domain, model.TaxCode };
            string token = SignIn(model.AdminUser, model.AdminPass);
            PurchaseInvUtils.GetTaxCodeExcludes(model.Domain, model.AdminUser, model.AdminPass, model.TaxCode);
            string keys = PurchaseInvUtils.Call(unit,
                "api/invoices/keys?from=" + from.ToString("yyyy-MM-dd") + "&to=" + to.ToString("yyyy-MM-dd"), Method.GET, null, model.AdminTax);
            HashSet<string> present = new HashSet<string>(JsonConvert.DeserializeObject<List<string>>(keys));
            List<PurchaseInvTG> missing = ListForUnit(token, from, to, model.Domain).Where(inv => !present.Contains(Key(inv))).ToList();
            foreach (string key in SendInvoices(missing, token, model.AdminTax, unit))
            {
                PurchaseInvUtils.WriteFailuerSync(model.AdminTax, key, "Không đọc được hóa đơn");
            }
        }

        /// <summary>
        /// Sends each connected unit's server the current status (tthai) of last month's invoices on
        /// the tax portal; a unit that fails is logged and the others go on.
        /// </summary>
        public void GetStatusInvoiceAuto()
        {
            DateTime thisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            foreach (ConnectedUnit connectedUnit in ConnectedUnits.GetAll())
            {
                try
                {
                    string[] unit = PurchaseInvUtils.ReadUnitData(connectedUnit.TaxCode);
                    string token = SignIn(unit[0], unit[1]);
                    var statuses = ListPurchaseInvoices(token, thisMonth.AddMonths(-1), thisMonth.AddDays(-1))
                        .Select(inv => new { key = Key(inv), tthai = inv.Tthai });
                    PurchaseInvUtils.Call(unit, "api/invoices/status", Method.POST, statuses, connectedUnit.TaxCode);
                }
                catch (Exception ex)
                {
                    logger.Error("Status update of " + connectedUnit.TaxCode + " failed", ex);
                }
            }
        }

        private static string Key(PurchaseInvTG inv)
        {
            return inv.NBMST + "_" + inv.KHMSHDon + inv.KHHDon + "_" + inv.SHDon;
        }

        private static string SignIn(string user, string pass)
        {
            var client = new RestClient(GetInvUtils.TaxPortalUrl + "/security-taxpayer/authenticate");
            var request = new RestRequest(Method.POST);
            request.AddParameter("application/json", JsonConvert.SerializeObject(new { username = user, password = pass }), ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                string message = response.ErrorMessage;
                try { message = JObject.Parse(response.Content)["message"]?.ToString() ?? message; }
                catch (JsonException) { }
                throw new Exception("Đăng nhập cổng thuế lỗi: " + message);
            }
            return JObject.Parse(response.Content)["token"].ToString();
        }

        private static List<PurchaseInvTG> ListPurchaseInvoices(string token, DateTime from, DateTime to)
        {
            // The query is written out, as PurchaseInvUtils.Call says why.
            var client = new RestClient(GetInvUtils.TaxPortalUrl + "/query/invoices/purchase?from="
                + Uri.EscapeDataString(from.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture))
                + "&to=" + Uri.EscapeDataString(to.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)));
            var request = new RestRequest(Method.GET);
            request.AddHeader("Authorization", "Bearer " + token);
            IRestResponse response = client.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception("Lấy danh sách hóa đơn lỗi: " + (response.ErrorMessage ?? response.Content));
            }
            return JObject.Parse(response.Content)["datas"].ToObject<List<PurchaseInvTG>>();
        }

        /// <summary>
        /// The portal's invoices of the period, less those of the sellers the unit leaves out.
        /// </summary>
        private static List<PurchaseInvTG> ListForUnit(string token, DateTime from, DateTime to, string domain)
        {
            List<string> excludes;
            PurchaseInvUtils.TaxCodeExcludes.TryGetValue(domain, out excludes);
            return ListPurchaseInvoices(token, from, to).Where(inv => excludes == null || !excludes.Contains(inv.NBMST)).ToList();
        }

        /// <summary>
        /// Reads each invoice's detail and sends it to the unit's server; returns the keys of those
        /// that could not be read.
        /// </summary>
        private static List<string> SendInvoices(List<PurchaseInvTG> invoices, string token, string taxCode, string[] unit)
        {
            List<string> failed = new List<string>();
            foreach (PurchaseInvTG inv in invoices)
            {
                PurchaseInvoice invoice = GetInvUtils.GetInvoiceFromDetailJson(inv, token);
                if (invoice == null)
                {
                    failed.Add(Key(inv));
                    continue;
                }
                PurchaseInvUtils.Call(unit, "api/invoices", Method.POST, invoice, taxCode);
            }
            return failed;
        }

        private static void ReportProgress(RecoverDataInfo info, string status, string message, bool isResync, string[] unit, int type)
        {
            PurchaseInvUtils.Call(unit, "api/sync/progress", Method.POST,
                new { idProgress = info.IdProgress, status, message, isResync, syncType = info.SyncType }, info.ForceTaxCode, type);
        }
    }
}
