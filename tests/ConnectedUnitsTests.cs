using System;
using System.IO;
using System.Linq;
using GarveVex.Helper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    [Collection("App")]
    public class ConnectedUnitsTests
    {
        private readonly AppFixture app;

        public ConnectedUnitsTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void Connected_units_are_listed_until_disconnected_and_their_files_go_at_exit()
        {
            app.Connect("0500000001", "p1", "p1");
            app.Connect("0500000002", "p2", "p2");

            // The data file holds the tax code, the socket password and the domain, one a line in
            // that order; socket and portal passwords are both p1 here.
            Assert.Equal(new[] { "0500000001", "p1", "http://127.0.0.1:8150/units/0500000001" }, File.ReadAllLines(Path.Combine(app.Metadata, "data_0500000001.txt")));
            Assert.Equal("Free", File.ReadAllLines(Path.Combine(app.Metadata, "status-sync_0500000001.txt"))[0]);
            ConnectedUnit unit = ConnectedUnits.GetAll().Single(u => u.TaxCode == "0500000001");
            // ConnectedAt must fall within the last minute, so a default DateTime or a time left
            // from an earlier run fails.
            Assert.True(unit.ConnectedAt > DateTime.Now.AddMinutes(-1));
            Assert.Contains(ConnectedUnits.GetAll(), u => u.TaxCode == "0500000002");

            // Disconnecting only marks the unit: it leaves the list at once, but its files stay
            // until DeletePending runs.
            ConnectedUnits.Disconnect("0500000001");

            Assert.DoesNotContain(ConnectedUnits.GetAll(), u => u.TaxCode == "0500000001");
            Assert.True(ConnectedUnits.IsDisconnected("0500000001"));
            Assert.True(File.Exists(Path.Combine(app.Metadata, "data_0500000001.txt")));

            // DeletePending removes the files of marked units only and then clears the mark, which
            // is why IsDisconnected turns false afterwards.
            ConnectedUnits.DeletePending();

            Assert.False(File.Exists(Path.Combine(app.Metadata, "data_0500000001.txt")));
            Assert.False(File.Exists(Path.Combine(app.Metadata, "status-sync_0500000001.txt")));
            Assert.True(File.Exists(Path.Combine(app.Metadata, "data_0500000002.txt")));
            Assert.False(ConnectedUnits.IsDisconnected("0500000001"));
        }

        [Fact]
        public void Connecting_again_lifts_a_pending_disconnect()
        {
            app.Connect("0500000003", "p3", "p3");
            ConnectedUnits.Disconnect("0500000003");

            app.Connect("0500000003", "p3", "p3");

            Assert.False(ConnectedUnits.IsDisconnected("0500000003"));
            Assert.Contains(ConnectedUnits.GetAll(), u => u.TaxCode == "0500000003");
        }

        [Fact]
        public void Connect_without_a_tax_code_is_an_invalid_argument()
        {
            // The message has no taxCode; the answer still carries the request's nonce "x", so the
            // sender can pair it with its request.
            string answer = AppFixture.Send("ws://127.0.0.1:8140", "{\"type\":\"CONNECT\",\"nonce\":\"x\",\"user\":\"u\",\"pass\":\"p\",\"domain\":\"http://127.0.0.1:8150/units/x\"}");

            Assert.Equal("invalid_argument", (string)JObject.Parse(answer)["result"]);
            Assert.Equal("x", (string)JObject.Parse(answer)["nonce"]);
        }

        [Fact]
        public void Setting_times_are_the_lines_of_the_settings_file()
        {
            string path = Path.Combine(app.Metadata, "setting-time.txt");
            // A blank line and padded spaces: the expected result shows lines trimmed and empty
            // ones dropped, and with no file the list is empty rather than an error.
            File.WriteAllText(path, "08:00\n\n 17:30 \n");
            Assert.Equal(new[] { "08:00", "17:30" }, PurchaseInvUtils.GetSettingTime());
            File.Delete(path);
            Assert.Empty(PurchaseInvUtils.GetSettingTime());
        }
    }
}
