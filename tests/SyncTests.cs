/*
 * Drives the app's background jobs by name through AppFixture.Run and checks what each writes into
 * unit folders and the metadata folder. Connect creates a unit with a portal password, the
 * password the tool holds, and optional sync periods; Invoice seeds portal invoices for a buyer
 * tax code. The tests cover automatic sync of a pending period, re-sync of a period left
 * "syncing", the monthly status push and the missing-invoice timer.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    [Collection("App")]
    public class SyncTests
    {
        private readonly AppFixture app;

        public SyncTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>
        /// Reads periods.json afresh on each call, so asserts see what the job last wrote.
        /// </summary>
        private static JArray Periods(string unit)
        {
            return JArray.Parse(File.ReadAllText(Path.Combine(unit, "periods.json")));
        }

        [Fact]
        public void Auto_sync_sends_the_period_and_a_wrong_password_fails_only_its_unit()
        {
            DateTime day = new DateTime(2026, 10, 10);
            // The second unit's portal password is not the one the tool holds.
            string wrong = app.Connect("0600000001", "bad", "right", AppFixture.Period(1, day, day.AddDays(5), "pending"));
            string good = app.Connect("0600000002", "p", "p", AppFixture.Period(1, day, day.AddDays(5), "pending"));
            app.Invoice("0600000002", "0100000001", 1, day);
            app.Invoice("0600000002", "0100000001", 2, day.AddDays(2));
            app.Invoice("0600000002", "0100000002", 3, day.AddDays(5));
            app.Invoice("0600000002", "0100000009", 4, day.AddDays(1));
            app.Invoice("0600000002", "0100000001", 5, day.AddDays(6));
            // Seller 0100000009 is excluded and invoice 5 falls one day after the period's end, so
            // only 1, 2 and 3 should arrive; invoice 3, dated on the end day, shows the end is
            // inclusive.
            File.WriteAllText(Path.Combine(good, "excludes.txt"), "0100000009\n");

            app.Run("AutoSyncWork");

            // Files are named seller tax code, pattern and number, sorted by AppFixture.Files.
            Assert.Equal(new[] { "0100000001_1C26TAA_1.json", "0100000001_1C26TAA_2.json", "0100000002_1C26TAA_3.json" }, AppFixture.Files(Path.Combine(good, "invoices")));
            Assert.Equal("finished", (string)Periods(good)[0]["status"]);
            string[] status = File.ReadAllLines(Path.Combine(app.Metadata, "status-sync_0600000002.txt"));
            // The status file's lines are the outcome, two tax codes, "syncing", a count of zero,
            // then the period's first and last day written day first.
            Assert.Equal(new[] { "SyncSuccess", "0600000002", "0600000002", "syncing", "0", "10/10/2026", "15/10/2026" }, status);
            Assert.Contains("\"status\":\"SyncSuccess\"", File.ReadAllText(Path.Combine(good, "status.log")));

            Assert.Equal("failed", (string)Periods(wrong)[0]["status"]);
            Assert.Contains("Tên đăng nhập hoặc mật khẩu không đúng", (string)Periods(wrong)[0]["message"]);
            // The failing unit gets a single failure line and an "Error" status while the other
            // unit's sync still finishes.
            Assert.Single(File.ReadAllLines(Path.Combine(app.Metadata, "failure-sync_0600000001.txt")));
            Assert.Equal("Error", File.ReadAllLines(Path.Combine(app.Metadata, "status-sync_0600000001.txt"))[0]);
            Assert.Empty(AppFixture.Files(Path.Combine(wrong, "invoices")));
        }

        [Fact]
        public void A_period_left_syncing_is_synced_again_at_start()
        {
            DateTime day = new DateTime(2026, 9, 1);
            // Only period 2 was left "syncing", so it is the one expected to be finished
            // afterwards; the finished period 1 stays as it was.
            string unit = app.Connect("0600000003", "p", "p", AppFixture.Period(1, day.AddDays(-30), day.AddDays(-1), "finished"), AppFixture.Period(2, day, day.AddDays(9), "syncing"));
            app.Invoice("0600000003", "0100000001", 11, day.AddDays(3));
            // A seller the unit's server leaves out; no auto sync has read that list before the re-sync.
            app.Invoice("0600000003", "0100000555", 12, day.AddDays(4));
            // The excludes list is written after setup and still filters invoice 12, so the
            // re-sync must read it itself.
            File.WriteAllText(Path.Combine(unit, "excludes.txt"), "0100000555\n");
            // A unit whose portal password is not the one the tool holds: its re-sync fails.
            string failing = app.Connect("0600000006", "bad", "right", AppFixture.Period(1, day, day.AddDays(9), "syncing"));

            app.Run("ReSyncWork");

            Assert.Equal(new[] { "0100000001_1C26TAA_11.json" }, AppFixture.Files(Path.Combine(unit, "invoices")));
            Assert.Equal("finished", (string)Periods(unit)[1]["status"]);
            Assert.Equal("ReSyncSuccess", File.ReadAllLines(Path.Combine(app.Metadata, "status-sync_0600000003.txt"))[0]);
            Assert.Contains("\"status\":\"ReSyncSuccess\"", File.ReadAllText(Path.Combine(unit, "status.log")));
            Assert.Equal("failed", (string)Periods(failing)[0]["status"]);
            // A failed re-sync marks its period failed and records SyncFailAtResync rather than
            // the plain "Error" of auto sync.
            Assert.Equal("SyncFailAtResync", File.ReadAllLines(Path.Combine(app.Metadata, "status-sync_0600000006.txt"))[0]);
        }

        [Fact]
        public void Last_months_statuses_reach_the_unit_once_a_month()
        {
            // First day of the previous month.
            DateTime lastMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
            string unit = app.Connect("0600000004", "p", "p");
            // The last argument is the invoice status: 4 for last month's invoice, 1 for this
            // month's. Only last month's is expected in statuses.json, keyed by file name without
            // ".json".
            app.Invoice("0600000004", "0100000001", 21, lastMonth.AddDays(3), 4);
            app.Invoice("0600000004", "0100000001", 22, DateTime.Today, 1);
            // Deleting the month marker makes the job treat this month as not yet done; the second
            // run finds the marker and writes nothing.
            File.Delete(Path.Combine(app.Metadata, "update-status-month.txt"));

            app.Run("UpdateStatusWork");

            JObject statuses = JObject.Parse(File.ReadAllText(Path.Combine(unit, "statuses.json")));
            Assert.Equal(new[] { "0100000001_1C26TAA_21" }, statuses.Properties().Select(p => p.Name));
            Assert.Equal(4, (int)statuses["0100000001_1C26TAA_21"]);

            File.Delete(Path.Combine(unit, "statuses.json"));
            app.Run("UpdateStatusWork");

            Assert.False(File.Exists(Path.Combine(unit, "statuses.json")));
        }

        [Fact]
        public void An_invoice_of_this_month_that_the_unit_lacks_is_sent_shortly_after_start()
        {
            // The timer only checks anything when this setting is on, so the test guards it first.
            Assert.True(app.MissingInvCheckEnabled);
            string unit = app.Connect("0600000005", "p", "p");
            app.Invoice("0600000005", "0100000001", 31, DateTime.Today);
            app.Invoice("0600000005", "0100000001", 32, DateTime.Today);
            // A seller the unit's server leaves out; no auto sync has read that list before the check.
            app.Invoice("0600000005", "0100000222", 33, DateTime.Today);
            File.WriteAllText(Path.Combine(unit, "excludes.txt"), "0100000222\n");
            // The first tick sends 31 and 32 but not the excluded 33; then 32 is removed and 31 is
            // backdated.
            app.Run("timerSyncMissingInv_Tick", null, EventArgs.Empty);
            File.Delete(Path.Combine(unit, "invoices", "0100000001_1C26TAA_32.json"));
            File.SetLastWriteTime(Path.Combine(unit, "invoices", "0100000001_1C26TAA_31.json"), DateTime.Today.AddDays(-1));

            app.Run("timerSyncMissingInv_Tick", null, EventArgs.Empty);

            Assert.Equal(new[] { "0100000001_1C26TAA_31.json", "0100000001_1C26TAA_32.json" }, AppFixture.Files(Path.Combine(unit, "invoices")));
            // 31 keeps its backdated time, so the second tick did not rewrite a file the unit
            // already had, while the removed 32 was sent again.
            Assert.Equal(DateTime.Today.AddDays(-1), File.GetLastWriteTime(Path.Combine(unit, "invoices", "0100000001_1C26TAA_31.json")));
        }
    }
}
