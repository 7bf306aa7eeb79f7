// Stand-in for AutoUpdater.NET, which NuGet does not serve here. Only the members that
// AutoUpdateUtils, UpdateInfo and MainForm use. Start reads the update feed (XML: updates/item
// with version and url) and raises ParseUpdateInfoEvent with it; DownloadUpdate saves the item's
// file into DownloadPath and starts the install: a zip through ZipExtractor.exe, copied there
// from the program's folder, with the arguments "zip" "folder" "exe".
// Start reads the feed in the background unless Synchronous is set.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace AutoUpdaterDotNET
{
    public delegate void ParseUpdateInfoHandler(ParseUpdateInfoEventArgs args);

    public enum Mode { Normal, Forced }

    public class Mandatory
    {
        public bool Value { get; set; }

        public Mode UpdateMode { get; set; }
    }

    public class UpdateInfoEventArgs : EventArgs
    {
        [XmlElement("version")]
        public string CurrentVersion { get; set; }

        [XmlElement("url")]
        public string DownloadURL { get; set; }

        public Mandatory Mandatory { get; set; }
    }

    public class ParseUpdateInfoEventArgs : EventArgs
    {
        public ParseUpdateInfoEventArgs(string remoteData)
        {
            RemoteData = remoteData;
        }

        public string RemoteData { get; }

        public UpdateInfoEventArgs UpdateInfo { get; set; }
    }

    public static class AutoUpdater
    {
        public static event ParseUpdateInfoHandler ParseUpdateInfoEvent;

        public static string DownloadPath { get; set; }

        public static bool RunUpdateAsAdmin { get; set; }

        public static bool ReportErrors { get; set; }

        public static bool Synchronous { get; set; }

        public static void Start(string appCast, Assembly myAssembly = null)
        {
            // The event is raised on the caller's thread (the UI thread), where its handler may end
            // the program.
            SynchronizationContext context = SynchronizationContext.Current;
            Action check = () =>
            {
                string remoteData;
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        remoteData = client.DownloadString(appCast);
                    }
                }
                catch (Exception ex)
                {
                    if (ReportErrors)
                        MessageBox.Show(ex.Message, "Update check failed");
                    return;
                }
                ParseUpdateInfoEventArgs args = new ParseUpdateInfoEventArgs(remoteData);
                if (context == null || Synchronous)
                    ParseUpdateInfoEvent?.Invoke(args);
                else
                    context.Post(state => ParseUpdateInfoEvent?.Invoke(args), null);
            };
            if (Synchronous)
                check();
            else
                Task.Run(check);
        }

        public static bool DownloadUpdate(UpdateInfoEventArgs args)
        {
            Directory.CreateDirectory(DownloadPath);
            string fileName = Path.GetFileName(new Uri(args.DownloadURL).LocalPath);
            string filePath = Path.Combine(DownloadPath, fileName);
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(args.DownloadURL, filePath);
            }

            ProcessStartInfo info = new ProcessStartInfo(filePath) { UseShellExecute = true };
            if (Path.GetExtension(fileName).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                string programFolder = AppDomain.CurrentDomain.BaseDirectory;
                string extractor = Path.Combine(DownloadPath, "ZipExtractor.exe");
                string arguments = "\"" + filePath + "\" \"" + programFolder + "\" \"" + Assembly.GetEntryAssembly().Location + "\"";
                string host = Path.Combine(programFolder, "ZipExtractor");
                if (File.Exists(host))
                {
                    // Off Windows, Mono runs a program's managed children under the program's own
                    // host, so the extractor runs under the host named ZipExtractor, and a script
                    // in its place does the same for a caller that starts it later.
                    string program = "\"" + Path.Combine(programFolder, "ZipExtractor.exe") + "\"";
                    File.WriteAllText(extractor, "#!/bin/sh\nexec \"" + host + "\" " + program + " \"$@\"\n");
                    Process.Start("chmod", "+x \"" + extractor + "\"").WaitForExit();
                    info = new ProcessStartInfo(host, program + " " + arguments) { UseShellExecute = true };
                }
                else
                {
                    File.Copy(Path.Combine(programFolder, "ZipExtractor.exe"), extractor, true);
                    info = new ProcessStartInfo(extractor, arguments) { UseShellExecute = true };
                }
            }
            if (RunUpdateAsAdmin)
                info.Verb = "runas";
            Process.Start(info);
            return true;
        }
    }
}
