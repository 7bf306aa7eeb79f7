/*
 * Handles the update-feed hook for AutoUpdater.NET. The remote XML is parsed into a list of
 * releases, and each release is compared with the running executable's product version. A single
 * newer release is passed straight to the library's download. Several newer releases are
 * downloaded one by one, unpacked over one another in write-time order, repacked into one archive
 * and applied by an elevated extractor. Both paths end by closing other copies of this executable
 * and exiting, and any failure is only logged.
 */
using AutoUpdaterDotNET;
using log4net;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Writers;

namespace EasyInvoiceSigning.Common
{
    public class AutoUpdateUtils
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(AutoUpdateUtils));
        public static void AutoUpdaterOnParseUpdateInfoEvent(ParseUpdateInfoEventArgs args)
        {
            try
            {
                // Cleared first so that archives left by an earlier run are not unpacked and
                // repacked with this one.
                string updatePath = FileUtils.GetUpdatePath();
                if (Directory.Exists(updatePath))
                {
                    Directory.Delete(updatePath, true);
                }

                bool downloaded = false;
                UpdateInfo updateInfo;
                XmlSerializer serializer = new XmlSerializer(typeof(UpdateInfo));
                using (var reader = new StringReader(args.RemoteData))
                {
                    updateInfo = (UpdateInfo)serializer.Deserialize(reader);
                }

                var fileVersionInfo = FileVersionInfo.GetVersionInfo("TeldaLia.exe");
                // Counts the feed items newer than the running version. For example, feed items
                // 1.1, 1.2 and 1.3 against a running 1.1 give 2, which takes the chained path. A
                // malformed version string throws and lands in the catch.
                int newerCount = updateInfo.Items.Count(uif => new Version(uif.CurrentVersion) > new Version(fileVersionInfo.ProductVersion));

                if (newerCount > 1)
                {
                    foreach (UpdateInfoEventArgs item in updateInfo.Items)
                    {
                        AutoUpdater.ReportErrors = false;
                        AutoUpdater.Synchronous = true;
                        if (new Version(item.CurrentVersion) > new Version(fileVersionInfo.ProductVersion))
                        {
                            item.Mandatory = new Mandatory { UpdateMode = Mode.Forced, Value = true };
                            downloaded = true;
                            args.UpdateInfo = item;
                            AutoUpdater.Synchronous = true;
                            AutoUpdater.DownloadUpdate(args.UpdateInfo);

                            string runName = "ZipExtractor";
                            // Any ZipExtractor process is killed after each download so that no
                            // item is applied on its own; the archives are combined below instead.
                            Process[] processes = Process.GetProcessesByName(runName);
                            foreach (Process proc in processes)
                            {
                                proc.Kill();
                            }
                            Thread.Sleep(100);
                        }
                    }

                    if (downloaded)
                    {
                        string extractPath = GetExtractPath();
                        string zipPath = Path.Combine(updatePath, "All.zip");
                        string exePath = Path.Combine(extractPath, "TeldaLia.exe");

                        // Unpacks every downloaded zip into the update folder, then repacks the
                        // loose top-level files (excluding zips and the extractor) into All.zip
                        // for a single install.
                        ExtractCompress(updatePath);
                        Compress(updatePath);

                        ProcessStartInfo startInfo = new ProcessStartInfo();
                        startInfo.FileName = Path.Combine(updatePath, "ZipExtractor.exe");
                        startInfo.UseShellExecute = true;
                        startInfo.Verb = "runas";
                        // Each path is quoted so that folders with spaces stay single arguments.
                        startInfo.Arguments = "\"" + zipPath + "\" \"" + extractPath + "\" \"" + exePath + "\"";
                        Process.Start(startInfo);
                        Exit();
                    }
                }
                else if (newerCount == 1)
                {
                    // With exactly one newer item, the library downloads it and this process
                    // exits; with no newer item nothing happens.
                    args.UpdateInfo = updateInfo.Items.First(uif => new Version(uif.CurrentVersion) > new Version(fileVersionInfo.ProductVersion));
                    AutoUpdater.Synchronous = true;
                    AutoUpdater.DownloadUpdate(args.UpdateInfo);
                    Exit();
                }
            }
            catch (Exception ex)
            {
                logger.Error("Cập nhật tool lỗi: ", ex);
            }
   
        }

        /// <summary>
        /// Closes every other running copy of the same executable file, matched by process name and
        /// main module path. Each copy gets up to ten seconds to close its window before it is
        /// killed, and then this process ends with code 0.
        /// </summary>
        private static void Exit()
        {
            Process currentProcess = Process.GetCurrentProcess();
            var allProcessesWithCurrentName = Process.GetProcessesByName(currentProcess.ProcessName);

            foreach (var process in allProcessesWithCurrentName)
            {
                string proccessModule;
                try
                {
                    proccessModule = process.MainModule?.FileName;
                }
                catch (Win32Exception)
                {
                    // Processes whose module cannot be read, for example because of access rights,
                    // are skipped.
                    continue;
                }

                if (process.Id != currentProcess.Id && currentProcess.MainModule?.FileName == proccessModule)
                {
                    if (process.CloseMainWindow())
                    {
                        process.WaitForExit((int)TimeSpan.FromSeconds(10).TotalMilliseconds);
                    }
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
            }
            Environment.Exit(0);
        }

        public static void ExtractCompress(string folder)
        {
            DirectoryInfo info = new DirectoryInfo(folder);
            // Oldest first with overwrite on, so a file found in several archives ends up with the
            // content of the most recently written one.
            var zipFiles = info.GetFiles("*.zip").OrderBy(x => x.LastWriteTime).ToArray();
            foreach (FileInfo zipFile in zipFiles)
            {
                using (var zip = ZipArchive.Open(zipFile.FullName))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        if (!entry.IsDirectory)
                        {
                            // Entries that would resolve outside the folder, such as ../app.exe,
                            // are skipped.
                            if (!IsInsideFolder(folder, entry.Key))
                            {
                                continue;
                            }
                            entry.WriteToDirectory(folder, new ExtractionOptions
                            {
                                ExtractFullPath = true,
                                Overwrite = true,
                                PreserveFileTime = true
                            });
                        }
                    }
                }
            }
        }

        private static bool IsInsideFolder(string folder, string entryKey)
        {
            string basePath = Path.GetFullPath(folder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string targetPath = Path.GetFullPath(Path.Combine(basePath, entryKey ?? string.Empty));
            return targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        public static void Compress(string folder)
        {
            DirectoryInfo info = new DirectoryInfo(folder);
            // Takes top-level files only, so anything extracted into subfolders is not included;
            // names containing .zip or ZipExtractor are left out.
            var files = info.GetFiles("*.*").Where(x => !x.Name.Contains(".zip") && !x.Name.Contains("ZipExtractor"));
            string zipPath = Path.Combine(folder, "All.zip");
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            // Tạo đối tượng ZipArchive để tạo file zip

            using (var zip = ZipArchive.Create())
            {
                foreach (FileInfo file in files)
                {
                    // Entries use bare file names, giving a flat archive; with closeStream true,
                    // each opened file stream is closed when the archive is disposed.
                    zip.AddEntry(Path.GetFileName(file.FullName), File.OpenRead(file.FullName), true, 0L, null);
                }

                // OpenWrite does not truncate, which is why any existing All.zip is deleted above.
                using (var output = File.OpenWrite(zipPath))
                {
                    zip.SaveTo(output, new WriterOptions(CompressionType.Deflate));
                }
            }
        }

        public static string GetExtractPath()
        {
            // The running application's base folder, where the update is extracted.
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
