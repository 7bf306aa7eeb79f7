/*
 * Builds per-user folder paths under the local application data root, nested by company name and
 * then app name, with metadata and update subfolders beneath. The Create methods make a folder
 * only when it is missing, and the Get methods return paths without touching the disk.
 */
using System;
using System.IO;

namespace EasyInvoiceSigning.Common
{
    public class FileUtils
    {
        public static void CreateUserDataDirectory()
        {
            var directoryPath = GetUserDataDirectory();

            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
        }

        public static string GetUserDataDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Constant.CompanyName, Constant.AppName);
        }

        public static string GetMetadataPath()
        {
            return Path.Combine(GetUserDataDirectory(), "metadata");
        }

        public static string GetUpdatePath()
        {
            // This folder is wiped at the start of each update check, so nothing that must persist
            // belongs here.
            return Path.Combine(GetUserDataDirectory(), "update");
        }

        public static void CreateMetadataDirectory()
        {
            var directoryPath = GetMetadataPath();

            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
        }
    }
}
