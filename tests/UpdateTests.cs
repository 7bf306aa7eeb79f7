using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using AutoUpdaterDotNET;
using EasyInvoiceSigning.Common;
using TeldaLia;
using Xunit;

namespace Tests
{
    [Collection("App")]
    public class UpdateTests
    {
        private readonly AppFixture app;

        public UpdateTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void A_feed_with_no_newer_version_changes_nothing()
        {
            // The feed text goes straight to the handler, with no download; offering 1.0.0 must
            // leave the update folder uncreated.
            AutoUpdateUtils.AutoUpdaterOnParseUpdateInfoEvent(new ParseUpdateInfoEventArgs(
                "<updates><item><version>1.0.0</version><url>http://127.0.0.1:8150/update/same.zip</url></item></updates>"));

            Assert.False(Directory.Exists(FileUtils.GetUpdatePath()));
        }

        [Fact]
        public void One_newer_version_is_installed_and_the_program_runs_again()
        {
            Update("one", "9.0.0");
        }

        [Fact]
        public void Two_newer_versions_are_installed_together_and_the_program_runs_again()
        {
            Update("two", "9.0.0", "9.1.0");
        }

        /// <summary>
        /// Runs a copy of the program's output folder whose feed offers the given versions, each a zip
        /// with a file of its own and a config whose feed offers nothing more, and waits until every
        /// file stands in the folder and the program is running again.
        /// </summary>
        private void Update(string name, params string[] versions)
        {
            // Swapping tests/bin for TeldaLia/bin relies on both projects building into the same
            // folder layout below bin.
            string output = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("TeldaLia", "bin"));
            string program = Path.Combine(app.Root, "program-" + name);
            foreach (string file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
            {
                // Trimming only a trailing '/' keeps the separator on the relative part, e.g.
                // output "/a/bin/" and file "/a/bin/x.dll" give program + "/x.dll".
                string target = program + file.Substring(output.TrimEnd('/').Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            string config = File.ReadAllText(Path.Combine(program, "TeldaLia.exe.config"));
            Directory.CreateDirectory(Path.Combine(app.Data, "update"));
            string feed = "<updates>";
            foreach (string version in versions)
            {
                string zip = Path.Combine(app.Data, "update", name + version + ".zip");
                using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                {
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry("new-" + version + ".txt").Open()))
                        writer.Write(version);
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry("TeldaLia.exe.config").Open()))
                        writer.Write(config.Replace("update/feed.xml", "update/none.xml"));
                }
                feed += "<item><version>" + version + "</version><url>http://127.0.0.1:8150/update/" + Path.GetFileName(zip) + "</url></item>";
            }
            File.WriteAllText(Path.Combine(app.Data, "update", "feed-" + name + ".xml"), feed + "</updates>");
            // The feed path is swapped by text match, so the shipped config must contain
            // "update/feed.xml".
            File.WriteAllText(Path.Combine(program, "TeldaLia.exe.config"), config.Replace("update/feed.xml", "update/feed-" + name + ".xml"));

            // The program holds the local sockets; the fixture's own program gives them up meanwhile.
            WebSocket.Stop();
            TaxSyncWebSocketServer.Stop();
            StopPrograms();
            try
            {
                // Starts the copy through its Mono host with the exe as argument, keeping its user
                // data inside the copy's folder.
                ProcessStartInfo start = new ProcessStartInfo(Path.Combine(program, "TeldaLia"), "TeldaLia.exe") { WorkingDirectory = program, UseShellExecute = false };
                start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(program, "data");
                Process first = Process.Start(start);
                bool updated = false;
                // Polls up to 600 times at 100 ms; the socket check is what shows the restarted
                // instance is up.
                for (int i = 0; i < 600 && !updated; i++)
                {
                    Thread.Sleep(100);
                    updated = versions.All(version => File.Exists(Path.Combine(program, "new-" + version + ".txt")))
                        && first.HasExited && Listening();
                }
                Assert.True(updated);
            }
            finally
            {
                // Any restarted instance is ended first so the fixture can take back the sockets
                // on its form's handle.
                StopPrograms();
                WebSocket.Start(app.Form.Handle);
                TaxSyncWebSocketServer.Start(app.Form.Handle);
            }
        }

        /// <summary>
        /// Whether a program answers on the signing socket.
        /// </summary>
        private static bool Listening()
        {
            try
            {
                using (new TcpClient("127.0.0.1", 8139))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Ends every program named TeldaLia and waits until none is left, so that a new one does not
        /// take it for a running instance.
        /// </summary>
        private static void StopPrograms()
        {
            // Kills again each round because an instance may start meanwhile, as the extractor's
            // restart does; gives up after about a minute.
            for (int i = 0; i < 600 && Process.GetProcessesByName("TeldaLia").Any(); i++)
            {
                foreach (Process process in Process.GetProcessesByName("TeldaLia"))
                    process.Kill();
                Thread.Sleep(100);
            }
        }
    }
}
