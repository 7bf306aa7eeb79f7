// Stand-in for the ZipExtractor program that AutoUpdater.NET ships. Arguments: "zip" "folder"
// "exe". It waits for the running program (exe) to end, extracts the zip into the folder, and
// starts the program again from that folder, through its Mono host of the same name (see README)
// where that stands beside it.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace ZipExtractor
{
    static class Program
    {
        static void Main(string[] args)
        {
            string zipPath = args[0], folder = args[1], exe = args[2];
            string name = Path.GetFileNameWithoutExtension(exe);
            for (int i = 0; i < 300 && Process.GetProcessesByName(name).Length > 0; i++)
            {
                Thread.Sleep(100);
            }
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string target = Path.GetFullPath(Path.Combine(folder, entry.FullName));
                    if (entry.Name.Length == 0)
                        continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }
            string host = Path.ChangeExtension(exe, null);
            ProcessStartInfo start = File.Exists(host) ? new ProcessStartInfo(host, "\"" + exe + "\"") : new ProcessStartInfo(exe);
            start.WorkingDirectory = folder;
            start.UseShellExecute = false;
            Process.Start(start);
        }
    }
}
