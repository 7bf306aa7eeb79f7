/*
 * Checks GetInvUtils.GetInvoiceFromDetailJson against the fixture's portal. Each test seeds portal
 * invoice data through AppFixture, signs a buyer in to get a token, and asks for one invoice by
 * seller tax code, pattern parts and number. The tests then compare the parsed fields, product
 * lines and rendered HTML. Sharing the "App" collection gives every test the same running app and
 * data folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using GarveVex;
using GarveVex.Helper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    [Collection("App")]
    public class InvoiceDetailTests
    {
        private readonly AppFixture app;

        public InvoiceDetailTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>
        /// Appends the user with password "secret" to the portal's users file before
        /// authenticating, so the credential exists when the authenticate endpoint checks it;
        /// returns the "token" field of the JSON answer. Each call adds a line, so users build up
        /// across tests.
        /// </summary>
        private string SignIn(string user)
        {
            File.AppendAllText(Path.Combine(app.Data, "portal", "users.txt"), user + ":secret\n");
            using (WebClient client = new WebClient())
            {
                string answer = client.UploadString("http://127.0.0.1:8150/portal/security-taxpayer/authenticate", "{\"username\":\"" + user + "\",\"password\":\"secret\"}");
                return (string)JObject.Parse(answer)["token"];
            }
        }

        [Fact]
        public void Detail_gives_the_invoice_with_its_lines_and_html()
        {
            app.Invoice("0400000001", "0100000001", 7, new DateTime(2026, 11, 15));
            string token = SignIn("0400000001");

            // The pattern is joined from KHMSHDon and KHHDon: 1 and "C26TAA" give "1C26TAA", as
            // the next assert expects.
            PurchaseInvoice invoice = GetInvUtils.GetInvoiceFromDetailJson(new PurchaseInvTG { NBMST = "0100000001", KHMSHDon = 1, KHHDon = "C26TAA", SHDon = 7 }, token);

            Assert.Equal("1C26TAA", invoice.Pattern);
            Assert.Equal(7, invoice.InvoiceNo);
            Assert.Equal("Công ty Bán Hàng", invoice.Seller);
            Assert.Equal(new DateTime(2026, 11, 15, 9, 0, 0), invoice.ArisingDate);
            Assert.Equal(331000m, invoice.Amount);
            Assert.Equal(10m, invoice.VATRate);
            Assert.Equal(new[] { "Giấy A4", "Bút bi" }, invoice.Prods.Select(p => p.Name));
            Assert.Equal(new[] { 10, 8 }, invoice.Prods.Select(p => p.VATRate));
            Assert.Equal(new decimal?[] { 100000m, 200000m }, invoice.Prods.Select(p => p.Total));
            // PdfValue holds UTF-8 HTML here; decoding entities lets the plain-text asserts below
            // match accented text.
            string html = WebUtility.HtmlDecode(Encoding.UTF8.GetString(invoice.PdfValue));
            Assert.Contains("Công ty Bán Hàng", html);
            Assert.Contains("Bút bi", html);
            Assert.Contains("<td class=\"tx-center\">8%</td>", html);
            Assert.Contains("Phí vận chuyển", html);
            Assert.Contains("331.000", html);
            Assert.Contains("CN=Người Ký Bán Hàng", html);
            // Any "{" left after <body> would mean a template placeholder in the body was never
            // filled.
            Assert.DoesNotContain("{", html.Substring(html.IndexOf("<body>")));
        }

        [Fact]
        public void Detail_without_a_status_reads_line_fields_by_name_and_the_not_declared_rate()
        {
            JObject json = app.Invoice("0400000003", "0100000001", 8, new DateTime(2026, 11, 15));
            // With "tthai" removed, the asserts expect Status to fall back to 1.
            json.Remove("tthai");
            // The first line's amounts come only from its named ttkhac entries; the second line
            // has none, so it is expected to read 0 for both.
            json["hdhhdvu"][0]["ttkhac"] = JArray.Parse("[{'ttruong':'VATAmount','dlieu':'10000'},{'ttruong':'Amount','dlieu':'110000'}]");
            // The rate code "KKNT" on the second line is expected to come out as VATRate -2.
            json["hdhhdvu"][1]["ltsuat"] = "KKNT";
            File.WriteAllText(Path.Combine(app.Data, "portal", "invoices", "0400000003_0100000001_8.json"), json.ToString());

            PurchaseInvoice invoice = GetInvUtils.GetInvoiceFromDetailJson(new PurchaseInvTG { NBMST = "0100000001", KHMSHDon = 1, KHHDon = "C26TAA", SHDon = 8 }, SignIn("0400000003"));

            Assert.Equal(1, invoice.Status);
            Assert.Equal(new decimal?[] { 110000m, 0m }, invoice.Prods.Select(p => p.Amount));
            Assert.Equal(new decimal?[] { 10000m, 0m }, invoice.Prods.Select(p => p.VATAmount));
            Assert.Equal(new[] { 10, -2 }, invoice.Prods.Select(p => p.VATRate));
        }

        [Fact]
        public void An_invoice_the_portal_does_not_have_gives_null()
        {
            string token = SignIn("0400000002");

            // Number 99 was never seeded, so the portal has no such invoice and the call must
            // return null rather than throw.
            Assert.Null(GetInvUtils.GetInvoiceFromDetailJson(new PurchaseInvTG { NBMST = "0100000001", KHMSHDon = 1, KHHDon = "C26TAA", SHDon = 99 }, token));
        }
    }
}
