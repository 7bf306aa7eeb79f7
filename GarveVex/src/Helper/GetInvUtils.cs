/*
 * Fetches one purchase invoice's detail JSON from a portal over HTTP and turns it into a
 * PurchaseInvoice, with line items and an HTML rendering stored as bytes in PdfValue.
 * GetInvoiceFromDetailJson drives the flow. It calls GetInvoiceDetailJsonFromTax for the data,
 * then GetInvoiceFromJson to map fields and GetHtmlFromJson to fill a template file.
 * GetHtmlFromJson relies on private helpers that build table rows, a signature box and money
 * strings with dot thousands separators. The only shared state is the static logger; both public
 * converters log exceptions and return null.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace GarveVex.Helper
{
    public class GetInvUtils
    {
        /// <summary>
        /// Shared by every call; GetInvoiceFromDetailJson and GetInvoiceFromJson log caught
        /// exceptions through it before returning null.
        /// </summary>
        private static ILog logger = LogManager.GetLogger(typeof(GetInvUtils));

        /// <summary>
        /// The tax portal's base address: appSettings "UrlTaxPortal", else the portal's own.
        /// </summary>
        public static string TaxPortalUrl
        {
            get { return ConfigurationManager.AppSettings["UrlTaxPortal"] ?? "https://hoadondientu.gdt.gov.vn:30000"; }
        }

        /// <summary>
        /// Sends a bearer-token GET for the invoice identified by the stub's NBMST, KHHDon, SHDon
        /// and KHMSHDon values, and returns the first non-null body deserialized from a 200
        /// response. It makes at most three requests, with no delay between them, and returns null
        /// if all fail. Exceptions from the client or deserializer are not caught here.
        /// </summary>
        public static PurchaseInvTG GetInvoiceDetailJsonFromTax(PurchaseInvTG purchaseInvTG, string token)
        {
            string param = $"nbmst={purchaseInvTG.NBMST}&khhdon={purchaseInvTG.KHHDon}&shdon={purchaseInvTG.SHDon}&khmshdon={purchaseInvTG.KHMSHDon}";
            PurchaseInvTG result = new PurchaseInvTG();
            // Counts both non-OK statuses and OK responses whose body deserializes to null. For
            // example, the sequence 500, 200 with body "null", 500 reaches three, ends the loop
            // and returns null.
            int failedAttempts = 0;
            var url = $"{TaxPortalUrl}/query/invoices/detail?{param}";
            do
            {
                // A new client and request are built on every attempt, so each retry starts from
                // scratch.
                var client = new RestClient(url);
                var request = new RestRequest(Method.GET);
                request.AddHeader("Authorization", "Bearer " + token);
                request.AddHeader("Content-Type", "application/json");
                IRestResponse response = client.Execute(request);
                string content = response.Content;
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    result = JsonConvert.DeserializeObject<PurchaseInvTG>(content);
                    if (result != null)
                    {
                        return result;
                    }
                    else
                    {
                        failedAttempts++;
                    }
                }
                else
                {
                    failedAttempts++;
                }
            }
            while (failedAttempts < 3);
            return null;
        }

        /// <summary>
        /// Entry point that chains fetch, field mapping and HTML rendering. Any exception,
        /// including a failed request, a missing template or a bad signature JSON, is logged and
        /// yields null, as does an unsuccessful fetch.
        /// </summary>
        public static PurchaseInvoice GetInvoiceFromDetailJson(PurchaseInvTG purchaseInvTG, string token)
        {
            try
            {
                PurchaseInvTG resultData = GetInvoiceDetailJsonFromTax(purchaseInvTG, token);
                if (resultData != null)
                {
                    // If GetInvoiceFromJson itself returns null after logging, the next assignment
                    // throws, and the catch below logs it again and returns null.
                    PurchaseInvoice purchaseInvoice = GetInvoiceFromJson(resultData);
                    string html = GetHtmlFromJson(resultData);
                    // The stored bytes are the UTF-8 HTML text; no conversion to another format
                    // happens here.
                    purchaseInvoice.PdfValue = Encoding.UTF8.GetBytes(html);
                    return purchaseInvoice;
                }
            }
            catch (Exception ex)
            {
                logger.Error("Parse invoice json error:" + ex.Message, ex);
            }
            return null;
        }

        /// <summary>
        /// Reads the template relative to the current working directory. It then replaces each
        /// "{PropertyName}" with that public property's value, so template placeholders must match
        /// property names exactly, and placeholders without a property stay in the output.
        /// Collection properties become raw markup, while other values are HTML-encoded.
        /// </summary>
        public static string GetHtmlFromJson(PurchaseInvTG resultData)
        {
            string html = File.ReadAllText(".\\Template\\invoice.html");
            foreach (System.Reflection.PropertyInfo info in resultData.GetType().GetProperties())
            {
                object value = info.GetValue(resultData, null);
                bool isMarkup = false;
                // The time is shifted by seven hours before formatting, so a value in the last
                // seven hours of a day prints the following day's date.
                if (info.Name.Equals("Tdlap") && resultData.Tdlap.HasValue)
                {
                    DateTime date = resultData.Tdlap.Value;
                    date = date.AddHours(7);
                    value = date.ToString("'Ngày' dd 'Tháng' MM 'Năm' yyyy");
                }
                else if (info.Name.Equals("Hdhhdvu") && resultData.Hdhhdvu != null)
                {
                    // isMarkup stops the built rows from being encoded again; each row helper
                    // encodes its own text cells.
                    isMarkup = true;
                    value = "";
                    foreach (var item in resultData.Hdhhdvu)
                    {
                        value += BindingHHDV(item);
                    }
                }
                else if (info.Name.Equals("Thttltsuat") && resultData.Thttltsuat != null)
                {
                    isMarkup = true;
                    value = "";
                    foreach (THTTLTSuat ltsuat in resultData.Thttltsuat)
                    {
                        value += BindingLtsuat(ltsuat);
                    }
                }
                else if (info.Name.Equals("Nbcks") && resultData.Nbcks != null)
                {
                    isMarkup = true;
                    value = "";
                    // Nbcks holds a JSON string, not an object, and is parsed by BindingCks.
                    value += BindingCks(resultData.Nbcks);
                }
                else if (info.Name.Equals("Thttlphi") && resultData.Thttlphi != null)
                {
                    isMarkup = true;
                    value = "";
                    value += BindingFee(resultData.Thttlphi);
                }
                else if (info.Name.Equals("Tgtcthue") && resultData.Tgtcthue.HasValue)
                {
                    // Money totals are formatted as strings but are not marked as markup. They
                    // still pass through HtmlText, which leaves their digits, dots and commas
                    // unchanged.
                    value = "";
                    value += FormatDecimalMoney((decimal)resultData.Tgtcthue.Value);
                }
                else if (info.Name.Equals("Tgtthue") && resultData.Tgtthue.HasValue)
                {
                    value = "";
                    value += FormatDecimalMoney((decimal)resultData.Tgtthue.Value);
                }
                else if (info.Name.Equals("Tgtphi") && resultData.Tgtphi.HasValue)
                {
                    value = "";
                    value += FormatDecimalMoney((decimal)resultData.Tgtphi.Value);
                }
                else if (info.Name.Equals("Ttcktmai") && resultData.Ttcktmai.HasValue)
                {
                    value = "";
                    value += FormatDecimalMoney((decimal)resultData.Ttcktmai.Value);
                }
                else if (info.Name.Equals("Tgtttbso") && resultData.Tgtttbso.HasValue)
                {
                    value = "";
                    value += FormatDecimalMoney((decimal)resultData.Tgtttbso.Value);
                }
                else if (info.Name.Equals("Tgtttbchu") && !string.IsNullOrEmpty(resultData.Tgtttbchu))
                {
                    // The guard ensures FirstUpperCase never gets an empty string.
                    value = "";
                    value += FirstUpperCase(resultData.Tgtttbchu);
                }
                // string.Replace swaps every occurrence, so a placeholder may appear several times
                // in the template. When a special case's guard fails, for example when Tdlap is
                // null, the raw property value is used, and a null value becomes an empty string.
                html = html.Replace("{" + info.Name + "}", value == null ? "" : (isMarkup ? value.ToString() : HtmlText(value)));
            }
            return html;
        }

        private static string HtmlText(object value)
        {
            // Null gives an empty string; any other value is converted with ToString and then
            // encoded, so characters such as <, & and quotes become entities.
            return value == null ? "" : WebUtility.HtmlEncode(value.ToString());
        }

        private static string FirstUpperCase(string str)
        {
            // Requires a non-empty string because First throws on an empty one. For example, "ONE
            // HUNDRED" becomes "One hundred".
            return (str.First().ToString().ToUpper() + String.Join("", str.Skip(1)).ToLower());
        }

        private static string BindingFee(List<THTTLPhi> Thttlphi)
        {
            // An empty list gives an empty string rather than a table with only a header.
            if (Thttlphi.Count == 0)
            {
                return "";
            }
            string table = "<table class=\"res-tb\"> <thead style=\"text-align: center\"><tr><th>STT</th><th>Tên loại phí</th><th>Tiền phí</th></tr></thead><tbody>";
            // Row numbers in the first column start at 1 and follow list order.
            int stt = 1;
            foreach (var item in Thttlphi)
            {
                table += $"<tr><td class=\"tx-center\">{stt}</td><td class=\"tx-center\">{HtmlText(item.TLPhi)}</td><td class=\"tx-center\">{FormatDecimalMoney((decimal?)item.TPhi)}</td></tr>";
                stt++;
            }
            table += "</tbody></table>";
            return table;
        }

        private static string BindingCks(string Nbcks)
        {
            // Parses the string as dynamic JSON and reads its Subject and SigningTime members.
            // Members that are absent come back null, and HtmlText turns them into empty text.
            // Invalid JSON throws, and the caller's catch handles it.
            dynamic nbcksJson = JsonConvert.DeserializeObject<dynamic>(Nbcks);
            string templateSign = "<div class=\"sign-box\"><span>Signature Valid</span><span class=\"span-sign-box\">K&yacute; bởi&nbsp;</span><span id=\"cks\" class=\"span-sign-box\">{0}</span><span></span><span class=\"span-sign-box\">K&yacute; ng&agrave;y:&nbsp;</span><span class=\"span-sign-box\">{1}</span></div>";
            return string.Format(templateSign, HtmlText((object)nbcksJson.Subject), HtmlText((object)nbcksJson.SigningTime));

        }

        private static string BindingLtsuat(THTTLTSuat ltsuat)
        {
            // Strips the "KHAC:" prefix from the rate label, so "KHAC:5%" shows as "5%", and a
            // null TSuat shows as empty. Amounts go through FormatDecimalMoney, so a null amount
            // gives an empty cell.
            return "<tr><td class=\"tx-center\">" + HtmlText(ltsuat.TSuat?.Replace("KHAC:", "")) + "</td><td class=\"tx-center\">" + FormatDecimalMoney((decimal?)ltsuat.THTien) + "</td><td class=\"tx-center\">" + FormatDecimalMoney((decimal?)ltsuat.TThue) + "</tr>";
        }

        /// <summary>
        /// Builds one nine-cell row from a dynamic line item. Text cells are encoded, the category
        /// comes from GetTypeProductString, and money cells use FormatDecimalMoney. A member
        /// missing from the item reaches the casts as null.
        /// </summary>
        private static string BindingHHDV(dynamic hhdv)
        {
            string template = "<tr><td class=\"tx-center\">{0}</td><td class=\"tx-left\">{1}</td><td class=\"tx-left\">{2}</td><td class=\"tx-center\">{3}</td><td class=\"tx-center\">{4}</td><td class=\"tx-center\">{5}</td><td class=\"tx-center\">{6}</td><td class=\"tx-center\">{7}</td><td class=\"tx-center\">{8}</td></tr>";
            object[] values = new object[9];
            values[0] = HtmlText((object)hhdv.sxep);
            values[1] = GetTypeProductString((int?)hhdv.tchat);
            values[2] = HtmlText((object)hhdv.ten);
            values[3] = HtmlText((object)hhdv.dvtinh);
            values[4] = HtmlText((object)hhdv.sluong);
            values[5] = FormatDecimalMoney((decimal?)hhdv.dgia);
            values[6] = FormatDecimalMoney((decimal?)hhdv.stckhau);
            // The rate is stored as a fraction and scaled by 100 before the percent sign is
            // appended, so 0.1 shows as "10%".
            values[7] = HtmlText((object)(hhdv.tsuat * 100 + "%"));
            values[8] = FormatDecimalMoney((decimal?)hhdv.thtien);
            return string.Format(template, values);
        }

        private static string GetTypeProductString(int? type)
        {
            // Only the codes 1 to 4 have labels; null or any other code gives an empty string.
            switch (type)
            {
                case 1:
                    return "Hàng hóa, dịch vụ";
                case 2:
                    return "Khuyến mại";
                case 3:
                    return "Chiết khấu";
                case 4:
                    return "Ghi chú";
                default:
                    return "";
            }
        }

        private static string FormatDecimalMoney(decimal? money)
        {
            // A missing amount renders as an empty cell.
            if (!money.HasValue)
            {
                return "";
            }
            if (money == 0)
            {
                return "0";
            }
            // Formats with en-US grouping, then swaps the separators through a "*" placeholder so
            // dots group thousands and a comma marks decimals, and drops a ",00" fraction. For
            // example 1234567.5 becomes "1,234,567.50", then "1.234.567,50"; 1500 becomes "1.500";
            // 0.5 becomes "0,50".
            return money.Value.ToString("#,0.00", new System.Globalization.CultureInfo("en-US", false)).Replace(".", "*").Replace(",", ".").Replace("*", ",").Replace(",00", "");
        }
        
        /// <summary>
        /// Maps the deserialized stub onto a PurchaseInvoice. Missing totals become 0, SHDon
        /// defaults to 0, and Ntao stands in when Tdlap is null; otherwise Tdlap is shifted seven
        /// hours, as in the HTML. Tthai defaults to 1 and feeds both TypeSyncTax and Status. Any
        /// exception is logged and the whole result is null.
        /// </summary>
        public static PurchaseInvoice GetInvoiceFromJson(PurchaseInvTG purchaseInvTG)
        {
            // These negative codes mark rate labels that are not numbers; GetLTsuat returns the
            // same values for line items.
            int VatRateKhacLoaiThue = -3;
            int VatRateKhongKhaiThue = -2;
            int VatRateKhongChiuThue = -1;
            try
            {
                PurchaseInvoice invoice = new PurchaseInvoice
                {
                    Pattern = purchaseInvTG.KHMSHDon + purchaseInvTG.KHHDon,
                    InvoiceNo = purchaseInvTG.SHDon ?? 0,
                    ArisingDate = purchaseInvTG.Tdlap == null ? purchaseInvTG.Ntao : purchaseInvTG.Tdlap.Value.AddHours(7),
                    ReleaseDate = purchaseInvTG.Tdlap == null ? purchaseInvTG.Ntao : purchaseInvTG.Tdlap.Value.AddHours(7),
                    SellerTaxcode = purchaseInvTG.NBMST,
                    Seller = purchaseInvTG.NBTen,
                    SellerAddress = purchaseInvTG.NBDChi,
                    Total = purchaseInvTG.Tgtcthue == null ? 0 : (decimal)purchaseInvTG.Tgtcthue,
                    VATAmount = purchaseInvTG.Tgtthue == null ? 0 : (decimal)purchaseInvTG.Tgtthue,
                    Amount = purchaseInvTG.Tgtttbso == null ? 0 : (decimal)purchaseInvTG.Tgtttbso,
                    TotalDiscount = purchaseInvTG.Ttcktmai == null ? 0 : (decimal)purchaseInvTG.Ttcktmai,
                    Currency = purchaseInvTG.DVTTe,
                    TaxAuthorityCode = purchaseInvTG.CQT,
                    TypeSyncTax = (PurchaseInvoiceSnycTaxType)(purchaseInvTG.Tthai ?? 1),
                    CreatedDate = DateTime.Now,
                    ModifiedDate = DateTime.Now,
                    TaxDeduction = 0,
                    InvoiceName = purchaseInvTG.Thdon,
                    ImportSrc = 3,
                    IsLookUp = true,
                    Status = purchaseInvTG.Tthai ?? 1
                };
                // The invoice-level rate comes from the first Thttltsuat entry only. Labels are
                // tested for KHAC, then KKNT, then KCT; anything else is parsed as a number after
                // removing "%". "10%" gives 10, and text that does not parse gives 0.
                if (purchaseInvTG.Thttltsuat != null && purchaseInvTG.Thttltsuat.Count > 0)
                {
                    // A null TSuat makes the next Contains throw, which the catch below turns into
                    // a null invoice.
                    string tsuat = purchaseInvTG.Thttltsuat.First().TSuat;
                    if (tsuat.Contains("KHAC"))
                    {
                        invoice.VATRate = VatRateKhacLoaiThue;
                    } else if (tsuat.Contains("KKNT"))
                    {
                        invoice.VATRate = VatRateKhongKhaiThue;
                    } else if (tsuat.Contains("KCT")) { 
                        invoice.VATRate = VatRateKhongChiuThue;
                    } else
                    {
                        // decimal.TryParse uses the current culture, so whether "5.5" reads as 5.5
                        // depends on its decimal separator.
                        invoice.VATRate = decimal.TryParse(tsuat.Replace("%", ""), out decimal vatRate) ? vatRate : 0;
                    }
                }
                else
                {
                    invoice.VATRate = 0;
                }

                // Each line item becomes a PurchaseInvProd. Null amounts default to 0 and a null
                // tchat defaults to 1. Per-line VAT amount and total come from the item's ttkhac
                // entries.
                if (purchaseInvTG.Hdhhdvu != null)
                {
                    foreach (var item in purchaseInvTG.Hdhhdvu)
                    {
                        PurchaseInvProd purchaseInvProd = new PurchaseInvProd()
                        {
                            Feature = item.tchat == null ? 1 : item.tchat,
                            Name = item.ten,
                            Unit = item.dvtinh,
                            Price = item.dgia == null ? 0 : item.dgia,
                            Quantity = item.sluong == null ? 0 : item.sluong,
                            Total = item.thtien == null ? 0 : item.thtien,
                            Discount = item.tlckhau == null ? 0 : item.tlckhau,
                            DisCountMoney = item.stckhau == null ? 0 : item.stckhau,
                            VATRate = GetLTsuat(item.ltsuat, item.tsuat),
                            VATAmount = GetValueDecimalTTKhac(item.ttkhac, "VATAmount"),
                            Amount = GetValueDecimalTTKhac(item.ttkhac, "Amount")
                        };
                        invoice.Prods.Add(purchaseInvProd);
                    }
                }
                if (purchaseInvTG.Thttlphi != null)
                {
                    foreach (dynamic item in purchaseInvTG.Thttlphi)
                    {
                        THTTLPhi tTLPhi = new THTTLPhi()
                        {
                            TLPhi = item.TLPhi,
                            TPhi = item.TPhi == null ? 0 : item.TPhi
                        };
                    }
                }
                return invoice;
            }
            catch (Exception ex)
            {
                logger.Error("Parse inv from json error:" + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Checks the line's label in the order KCT, KKNT, KHAC, the reverse of the invoice-level
        /// order. When none matches, it returns tsuat times 100 truncated to an int, so 0.08 gives
        /// 8 and 0.055 gives 5. A null or empty label returns 0, because the null label's ToString
        /// throws and the catch returns 0.
        /// </summary>
        private static int GetLTsuat(object ltsuat, dynamic tsuat)
        {
            try
            {
                string vatRateStr = ltsuat.ToString();
                if (string.IsNullOrEmpty(vatRateStr))
                {
                    return 0;
                }
                if (vatRateStr.Contains("KCT"))
                {
                    return -1;
                }
                else if (vatRateStr.Contains("KKNT"))
                {
                    return -2;
                }
                else if (vatRateStr.Contains("KHAC"))
                {
                    return -3;
                }
                else
                {
                    // The int cast drops any fraction of a percent.
                    return tsuat == null ? 0 : (int)(tsuat * 100);
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Every failure returns 0 rather than null, so callers get 0 when ttkhac is missing or not
        /// enumerable, when no key matches, or when dlieu is null or not numeric.
        /// </summary>
        private static decimal? GetValueDecimalTTKhac(dynamic ttkhac, string key)
        {
            try
            {
                if (ttkhac == null)
                {
                    return 0;
                }
                // The first ttkhac entry whose ttruong is the key supplies the value. When nothing
                // matches, or dlieu does not parse, the result is 0.
                var infoKhac = (ttkhac as IEnumerable<dynamic>).Where(tt => tt.ttruong != null && (string)tt.ttruong == key).First();
                // decimal.Parse reads dlieu with the current culture's separators.
                return decimal.Parse((string)infoKhac.dlieu);
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
