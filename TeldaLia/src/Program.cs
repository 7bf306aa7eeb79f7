/*
 * Starts the tool. It creates the user data and metadata folders, points log4net at a log folder
 * inside user data, and returns quietly if another process with this executable's name is already
 * running; otherwise it runs the message loop around MainForm. Under Mono the form is created
 * without being handed to the loop, and the process ends through libc's _exit on exit. Also holds
 * an ApplicationContext that shows a tray icon, and a SignatureDescription pairing RSA PKCS#1
 * signing with SHA-256.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using log4net;
using log4net.Config;
using EasyInvoiceSigning.Common;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace TeldaLia
{
    static class Program
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(Program));

        [STAThread]
        static void Main()
        {
            try
            {
                FileUtils.CreateUserDataDirectory();
                CreateMetadataDirectory();
                // Keep logs beside the data the tool already writes for the user, rather
                // than scattering a "log" folder through wherever it happens to be run from.
                string logDirectory = Path.Combine(FileUtils.GetUserDataDirectory(), "log");
                Directory.CreateDirectory(logDirectory);
                // Set before XmlConfigurator.Configure so the property is already present when the
                // configuration is read.
                GlobalContext.Properties["LogDir"] = logDirectory;
                XmlConfigurator.Configure();
                // The count includes this process, so a second copy sees 2 and returns before any
                // window opens.
                int count = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Count();
                if (count > 1)
                {
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Under Mono the message loop runs no timers while its main form stays hidden, so
                // there the hidden form runs without being the loop's main form.
                if (Type.GetType("Mono.Runtime") != null)
                {
                    new MainForm();
                    // Mono's own shutdown after the exit handlers at times never ends (its threads
                    // wait on one another), so once those have run the process ends at once.
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => _exit(Environment.ExitCode);
                    // With no main form the loop runs until Application.Exit is called.
                    Application.Run();
                }
                else
                {
                    Application.Run(new MainForm());
                }
            }
            catch (Exception exception)
            {
                // Any startup failure is logged and Main returns, ending the process.
                logger.Error("Program EX:", exception);
            }
        }

        /// <summary>
        /// Ends the process at once with the given status, skipping further runtime shutdown;
        /// registered only on the Mono path.
        /// </summary>
        [DllImport("libc")]
        private static extern void _exit(int status);

        /// <summary>
        /// Seeds the metadata folder from a "metadata" folder relative to the working directory,
        /// but only when the destination does not exist yet. A later run never refreshes it, and
        /// existing files are never overwritten.
        /// </summary>
        private static void CreateMetadataDirectory()
        {
            try
            {
                string metadataPath = FileUtils.GetMetadataPath();
                string sourceMetadataPath = "metadata";
                if (!Directory.Exists(metadataPath))
                {
                    FileUtils.CreateMetadataDirectory();
                    if (Directory.Exists(sourceMetadataPath))
                    {
                        string[] sourceFiles = Directory.GetFiles(sourceMetadataPath, "*", SearchOption.AllDirectories);
                        foreach (string sourceFile in sourceFiles)
                        {
                            // Drops the "metadata" prefix and its separator: "metadata/a/b.xml"
                            // becomes "a/b.xml" under the destination.
                            string desFile = sourceFile.Substring(sourceMetadataPath.Length + 1);
                            string desFilePath = Path.Combine(metadataPath, desFile);
                            if (!File.Exists(desFilePath))
                            {
                                string directory = Path.GetDirectoryName(desFilePath);
                                if (directory != null && !Directory.Exists(directory))
                                {
                                    Directory.CreateDirectory(directory);
                                }
                                File.Copy(sourceFile, desFilePath, false);
                            }
                        }
                    }
                }
            } catch (Exception exception)
            {
                // Failures are logged and startup continues.
                logger.Error("CreateDirectories EX:", exception);
            }            
        }

        /// <summary>
        /// Shows a tray icon, loaded from an .ico file relative to the working directory, with a
        /// 1000 ms balloon when created; disposing the context removes the icon.
        /// </summary>
        public class MyCustomApplicationContext : ApplicationContext
        {
            private NotifyIcon notifyIcon;

            public MyCustomApplicationContext()
            {
                notifyIcon = new NotifyIcon();
                notifyIcon.Icon = new System.Drawing.Icon("chrome_token_sign.ico");
                notifyIcon.Text = "Công cụ kí số";
                notifyIcon.Visible = true;
                notifyIcon.ShowBalloonTip(1000, "Công cụ ký số", "Đã chạy", ToolTipIcon.None);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && notifyIcon != null)
                {
                    notifyIcon.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }

    /// <summary>
    /// Describes RSA PKCS#1 v1.5 signatures over SHA-256, naming the key, digest, formatter and
    /// deformatter types so CryptoConfig can create them by name.
    /// </summary>
    public class RsaPkCs1Sha256SignatureDescription : SignatureDescription
    {
        public RsaPkCs1Sha256SignatureDescription()
        {
            KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
            DigestAlgorithm = typeof(SHA256CryptoServiceProvider).FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            // Created by name from the type set in the constructor, then bound to the key and to
            // SHA-256.
            var item = (AsymmetricSignatureDeformatter)CryptoConfig.CreateFromName(DeformatterAlgorithm);
            item.SetKey(key);
            item.SetHashAlgorithm("SHA256");
            return item;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            var item = (AsymmetricSignatureFormatter)CryptoConfig.CreateFromName(FormatterAlgorithm);
            item.SetKey(key);
            item.SetHashAlgorithm("SHA256");
            return item;
        }
    }
}
