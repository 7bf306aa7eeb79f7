/*
 * Runs a hidden tray form that starts WebSocket and TaxSyncWebSocketServer with its window handle
 * and drives periodic invoice syncing from the tax service for each unit stored on disk. Each
 * unit's state lives in files under the metadata path: status-sync_<code>.txt holds the marker,
 * code, type, resync id and date range, and data_<code>.txt holds login, password, domain and an
 * optional proxy code. Windows Forms timers fire on the UI thread and pass auto-sync, re-sync and
 * the monthly status update to RunInBackground, which drops a job already queued under the same
 * name and runs the jobs one at a time under a shared lock. The missing-invoice check runs
 * directly on the UI thread instead. Exiting deletes pending connections, and closing the form or
 * a system shutdown rewrites status files still marked Syncing to Done.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Timers;
using EasyInvoiceSigning.Common;
using log4net;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using AutoUpdaterDotNET;
using System.Reflection;
using System.IO.Compression;
using Newtonsoft.Json;
using EasyInvoiceSigning_TaxSigningCore.Signing;
using System.Collections.Generic;
using GarveVex.Helper;
using GarveVex.Common;
using GarveVex;
using EasyInvoiceSigning.Common.Helpers;
using System.Configuration;
using GarveVex.Enum;
using GarveVex.Dtos;


namespace TeldaLia
{
    public class MainForm : Form
    {
        private readonly ILog logger = LogManager.GetLogger(typeof(MainForm));
        private System.ComponentModel.IContainer components;
        private NotifyIcon notifyIcon;
        /// <summary>
        /// Created lazily by OpenConnectedUnits and created again once the user has closed, and so
        /// disposed, the previous window.
        /// </summary>
        private ConnectedUnitsForm connectedUnitsForm;
        public System.Windows.Forms.Timer timerSync;
        public System.Windows.Forms.Timer timerReSync;
        public System.Windows.Forms.Timer timerUpdateStatus;
        public System.Windows.Forms.Timer timerSyncMissingInv;
        /// <summary>
        /// Hourly update check; it is not added to components, so ExitTool disposes it explicitly.
        /// </summary>
        System.Timers.Timer updateTimer;
        /// <summary>
        /// Set once by ExitTool; after that, the units window can no longer be opened and
        /// RunInBackground no longer posts completion callbacks.
        /// </summary>
        private bool exiting;
        /// <summary>
        /// Held around the work of every background job, so auto-sync, re-sync and status update
        /// never run at the same time even though they are queued separately.
        /// </summary>
        private readonly object backgroundLock = new object();
        /// <summary>
        /// Names of jobs that are queued or running; guarded by locking the set itself rather than
        /// backgroundLock, so the duplicate check never waits on a running job.
        /// </summary>
        private readonly HashSet<string> backgroundJobs = new HashSet<string>();

        /// <summary>
        /// Stays false until ReallyVisible is set, which keeps SetVisibleCore hiding the form.
        /// </summary>
        private bool mAllowVisible;
        public MainForm()
        {
            // Everything runs in one try, so a failure at any step is only logged and the later
            // steps are skipped; for example, a missing icon file leaves the tray icon unset and
            // the update timer never started.
            try
            {
                this.InitializeComponent();

                Microsoft.Win32.SystemEvents.SessionEnding += SystemEvents_SessionEnding;
                // Also runs when ExitTool calls Environment.Exit, so pending connections are
                // deleted a second time there; each call has its own catch, so a failure is only
                // logged.
                AppDomain.CurrentDomain.ProcessExit += (e, s) =>
                {
                    try { ConnectedUnits.DeletePending(); }
                    catch (Exception ex) { logger.Error("Connection cleanup failed", ex); }
                    // On an exit from the form's own thread, the icon is removed here rather than
                    // by its finalizer, which under Mono can stall the exit for tens of seconds.
                    if (!InvokeRequired)
                        notifyIcon.Dispose();
                };

                // AppSettings returns null for a missing key, and that null would then be passed
                // to AutoUpdater.Start on every tick.
                string urlUpdate = ConfigurationManager.AppSettings["UrlUpdateMulVerHDDV"];
                string downloadPathUpdate = FileUtils.GetUpdatePath();

                // Reading Handle creates the window handle here, even though the form stays
                // hidden, so both servers receive a live handle.
                WebSocket.Start(this.Handle);
                TaxSyncWebSocketServer.Start(this.Handle);

                // The menu is owned by components, so it is disposed together with the form.
                ContextMenuStrip notifyIconMenu = new ContextMenuStrip(this.components);
                notifyIconMenu.Items.Add("HDDV...", null, delegate { OpenConnectedUnits(); });
                notifyIconMenu.Items.Add("Thoát", null, delegate { ExitTool(); });
                this.notifyIcon.ContextMenuStrip = notifyIconMenu;
                this.notifyIcon.Icon = new Icon("chrome_token_sign.ico");
                this.notifyIcon.Text = "Công cụ kí số";
                this.notifyIcon.Visible = true;
                notifyIcon.ShowBalloonTip(1000, "Công cụ ký số", "Đã chạy", ToolTipIcon.None);
                // Removing the handler before adding it keeps it attached only once, even if this
                // form is constructed more than once.
                AutoUpdater.ParseUpdateInfoEvent -= EasyInvoiceSigning.Common.AutoUpdateUtils.AutoUpdaterOnParseUpdateInfoEvent;
                AutoUpdater.ParseUpdateInfoEvent += EasyInvoiceSigning.Common.AutoUpdateUtils.AutoUpdaterOnParseUpdateInfoEvent;
                AutoUpdater.DownloadPath = downloadPathUpdate;
                AutoUpdater.RunUpdateAsAdmin = true;
                // The first tick comes after 1 s, and SynchronizingObject makes Elapsed run on the
                // form's UI thread.
                updateTimer = new System.Timers.Timer() {
                    Interval = 1000,
                    SynchronizingObject = this
                };
                updateTimer.Elapsed += (e, s) =>
                {
                    // After the first check, the interval becomes 60 * 1000 * 60 = 3,600,000 ms,
                    // one update check per hour.
                    updateTimer.Interval = 60 * 1000 * 60;
                    AutoUpdater.Start(urlUpdate, null);
                };
                updateTimer.Start();
                // Leftover downloads from an earlier update are removed at startup, after the same
                // path has been handed to AutoUpdater.
                if (Directory.Exists(downloadPathUpdate))
                {
                    Directory.Delete(downloadPathUpdate, true);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Main EX:", ex);
            }
        }

        /// <summary>
        /// Reuses the single window while it is open, restores it if it is minimized and brings it
        /// forward; the call does nothing once exit has begun.
        /// </summary>
        private void OpenConnectedUnits()
        {
            if (exiting)
                return;
            if (connectedUnitsForm == null || connectedUnitsForm.IsDisposed)
                connectedUnitsForm = new ConnectedUnitsForm(notifyIcon.Icon);
            connectedUnitsForm.Show();
            if (connectedUnitsForm.WindowState == FormWindowState.Minimized)
                connectedUnitsForm.WindowState = FormWindowState.Normal;
            connectedUnitsForm.Activate();
        }

        /// <summary>
        /// Order matters: the exiting flag is set first so that no tray action or job callback runs
        /// during teardown, and each server stop and the connection cleanup has its own catch so
        /// one failure does not skip the rest. Close raises FormClosed, which rewrites Syncing
        /// status files, and Environment.Exit then ends the process even while a pool thread is
        /// still running a job.
        /// </summary>
        private void ExitTool()
        {
            if (exiting)
                return;
            exiting = true;
            timerSync.Stop();
            timerReSync.Stop();
            timerUpdateStatus.Stop();
            timerSyncMissingInv.Stop();
            if (updateTimer != null)
                updateTimer.Dispose();
            if (connectedUnitsForm != null)
                connectedUnitsForm.Close();
            Microsoft.Win32.SystemEvents.SessionEnding -= SystemEvents_SessionEnding;
            notifyIcon.Visible = false;
            try { WebSocket.Stop(); }
            catch (Exception ex) { logger.Error("Signing server shutdown failed", ex); }
            try { TaxSyncWebSocketServer.Stop(); }
            catch (Exception ex) { logger.Error("Tax server shutdown failed", ex); }
            try { ConnectedUnits.DeletePending(); }
            catch (Exception ex) { logger.Error("Connection cleanup failed", ex); }
            Close();
            Environment.Exit(0);
        }

        /// <summary>
        /// Setting true also sets Visible, so the form appears at once; setting false only blocks
        /// later show requests and does not hide a form that is already visible.
        /// </summary>
        public bool ReallyVisible
        {
            get
            {
                return mAllowVisible;
            }
            set
            {
                mAllowVisible = value;
                if (value == true)
                    this.Visible = true;
            }
        }

        /// <summary>
        /// Creates the handle first when a show is requested, so that BeginInvoke and the servers
        /// have a handle even though the show is then turned into a hide while ReallyVisible is
        /// false.
        /// </summary>
        protected override void SetVisibleCore(bool value) {
            if (value && !this.IsHandleCreated) this.CreateHandle();
            if (!ReallyVisible) value = false;
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Queues the work on the thread pool unless a job with the same name is already queued or
        /// running, in which case the call is dropped and done never runs. The name is freed before
        /// done is posted, so a new run of the same job can start before the previous done callback
        /// executes. Exceptions from the work are logged, not rethrown.
        /// </summary>
        private void RunInBackground(string name, Action work, Action done = null) {
            lock (backgroundJobs) {
                if (!backgroundJobs.Add(name))
                    return;
            }
            ThreadPool.QueueUserWorkItem(_ => {
                try {
                    // Every job shares backgroundLock, so the pool thread of a second job blocks
                    // here until the first one finishes.
                    lock (backgroundLock) { work(); }
                } catch (Exception ex) {
                    logger.Error(name + " failed", ex);
                } finally {
                    lock (backgroundJobs) { backgroundJobs.Remove(name); }
                    try {
                        // BeginInvoke marshals done onto the UI thread and needs a window handle,
                        // so done is skipped when no handle exists or once exit has begun.
                        if (done != null && !exiting && this.IsHandleCreated)
                            this.BeginInvoke(done);
                    } catch (Exception ex) {
                        logger.Error(name + " done callback failed", ex);
                    }
                }
            });
        }

        private void timerSync_Tick(object sender, EventArgs e)
        {
            // The first tick comes 1 s after start; from then on the timer ticks once a minute,
            // which matches the HH:mm resolution of the check below.
            timerSync.Interval = 60000;
            var time = PurchaseInvUtils.GetSettingTime();
            // Runs when the current time text contains any configured entry; for example, at 08:30
            // a setting of "08:30" matches. If a run is still in progress, RunInBackground drops
            // the new one.
            if (time.Any(x => DateTime.Now.ToString("HH:mm").Contains(x)))
            {
                RunInBackground(
                    "AutoSync",
                    AutoSyncWork);
            }
        }

        /// <summary>
        /// For every status file not marked Done or Syncing, claims the tax code, fetches the
        /// periods to sync from the server and syncs each period in turn, writing Syncronizing
        /// before each period and the result after it.
        /// </summary>
        private void AutoSyncWork()
        {
            logger.Info("Start auto sync at " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            // This callback is set process-wide on ServicePointManager, so it applies to every
            // connection that goes through ServicePointManager, not only to this job.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
            SercurityProtocolUtils.ValidateProtocolSecurity(); // check and update version TLS 1.2

            string marker = "";
            string penddingTaxCode = "";
            string adminTaxCode = "";
            int idResync = 0;
            RecoverDataInfo recoverDataInfo = null;
            InforRes inforRes = null;

            string msgErr = "";
            bool syncSuccess = false;

            String[] lines;
            string typeSync;
            string domain;
            List<SyncExecutionProgressDto> syncExecutionProgress;
                // doc file
            try
            {
                DirectoryInfo directory = new DirectoryInfo(FileUtils.GetMetadataPath());
                foreach (FileInfo statusFile in directory.GetFiles("status-sync_*.txt"))
                {
                    try
                    {
                        // Status file lines as read here: 0 is the marker, 1 the tax code and 3
                        // the sync type. A file with fewer than four lines throws, and only that
                        // file is skipped.
                        string[] inforData = System.IO.File.ReadAllLines(statusFile.FullName);
                        marker = inforData[0];
                        penddingTaxCode = inforData[1];
                        typeSync = inforData[3];
                        idResync = 0;

                        // A false result lets this run go ahead; the finally below clears the flag
                        // again whatever happens, including when the marker check skips the file.
                        if (!PurchaseInvUtils.CheckSyncingAndChangeSyncStatus(penddingTaxCode))
                        {
                            try
                            {
                                // The marker is matched as a substring against the enum names, so
                                // a marker containing Done or Syncing skips the file.
                                if (!marker.Contains(StatusServices.Done.ToString()))
                                {
                                    if (!marker.Contains(StatusServices.Syncing.ToString()))
                                    {
                                        logger.Info("Start auto sync for " + penddingTaxCode + " at " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                                        lines = File.ReadAllLines(Path.Combine(FileUtils.GetMetadataPath(), "data_" + penddingTaxCode + ".txt"));
                                        domain = lines[2];
                                        adminTaxCode = lines[0];
                                        string adminTaxCodePass = lines[1]; // pass

                                        // get tax_code
                                        string proxyCode = lines.Length > 3 ? lines[3] : null;
                                        // Each returned entry is one period to sync; an empty list
                                        // makes the loop do nothing, and the finally still clears
                                        // the flag.
                                        syncExecutionProgress = PurchaseInvUtils.GetTimesSync(domain, adminTaxCode, adminTaxCodePass, penddingTaxCode, 0, proxyCode);
                                        PurchaseInvUtils.GetTaxCodeExcludes(domain, adminTaxCode, adminTaxCodePass, proxyCode);
                                        foreach (SyncExecutionProgressDto syncPeriod in syncExecutionProgress)
                                        {
                                            // On this path idResync is always 0 and the type is
                                            // fixed to "syncing".
                                            recoverDataInfo = new GarveVex.RecoverDataInfo()
                                            {
                                                ForceTaxCode = penddingTaxCode,
                                                IdResync = idResync,
                                                SyncType = "syncing",
                                                FromDate = syncPeriod.FromDate,
                                                ToDate = syncPeriod.ToDate,
                                                IdProgress = syncPeriod.IdProgress
                                            };
                                            inforRes = new InforRes()
                                            {
                                                UserName = penddingTaxCode,
                                                Type = "syncing",
                                                IdResync = idResync,
                                                FromDate = syncPeriod.FromDate,
                                                ToDate = syncPeriod.ToDate
                                            };
                                            TaxSyncing taxSyncing = new TaxSyncing();
                                            PurchaseInvUtils.WriteStatusSync(SyncStatus.Syncronizing, inforRes);
                                            taxSyncing.StartSyncFromTax(recoverDataInfo, out msgErr, out syncSuccess, 0, false);
                                            // Error is the default and only a successful sync
                                            // changes it; a failure also writes its message to the
                                            // failure log before the loop moves on to the next
                                            // period.
                                            SyncStatus syncStatus = SyncStatus.Error;
                                            if (syncSuccess)
                                            {
                                                syncStatus = SyncStatus.SyncSuccess;
                                                msgErr = "Đồng bộ thành công.";
                                            }
                                            else
                                                PurchaseInvUtils.WriteFailuerSync(penddingTaxCode, "", msgErr); // ghi log lỗi xml

                                            PurchaseInvUtils.WriteStatusSync(syncStatus, inforRes);
                                            PurchaseInvUtils.SaveStatus(syncStatus, msgErr, penddingTaxCode);
                                        }

                                        logger.Info("Finish auto sync for " + penddingTaxCode + " at " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                                    }
                                }
                            }
                            finally
                            {
                                PurchaseInvUtils.ChangeSyncStatus(false, penddingTaxCode);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An unreadable or short file is logged, and the loop continues with the
                        // next status file.
                        logger.Error(statusFile.Name + " - auto sync nomal error: ", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception from autosync: " + ex.Message, ex);
            }
            logger.Info("Finish auto sync at " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        }
        private void SystemEvents_SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            try { ConnectedUnits.DeletePending(); }
            catch (Exception ex) { logger.Error("Connection cleanup failed", ex); }
            if (e.Reason == Microsoft.Win32.SessionEndReasons.SystemShutdown)
            {
                try {
                    DirectoryInfo directory = new DirectoryInfo(FileUtils.GetMetadataPath());
                    // Files are processed in parallel; an exception from any file, such as one
                    // with fewer than three lines, surfaces as an AggregateException and is
                    // swallowed by the empty catch.
                    Parallel.ForEach(directory.GetFiles("status-sync_*.txt"), statusFile =>  {
                        string[] inforData = System.IO.File.ReadAllLines(statusFile.FullName);
                        if(inforData[0].Contains(StatusServices.Syncing.ToString()))
                        {
                            inforData[0] = StatusServices.Done.ToString();
                            inforData[2] = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                            File.WriteAllLines(statusFile.FullName, inforData);
                        }
                    });
                }
                catch {}
            }
        }

        /// <summary>
        /// Does the same rewrite as on system shutdown, but runs whenever the form closes,
        /// including the close done by ExitTool.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(FileUtils.GetMetadataPath());
                Parallel.ForEach(directory.GetFiles("status-sync_*.txt"), statusFile =>
                {
                    string[] inforData = System.IO.File.ReadAllLines(statusFile.FullName);
                    if (inforData[0].Contains(StatusServices.Syncing.ToString()))
                    {
                        inforData[0] = StatusServices.Done.ToString();
                        inforData[2] = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                        File.WriteAllLines(statusFile.FullName, inforData);
                    }
                });
            }
            catch { }
        }
        /// <summary>
        /// Accepts a server certificate only when the TLS handshake reported no policy errors; an
        /// expired or name-mismatched certificate returns false, and the request fails.
        /// </summary>
        public bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private void timerReSync_Tick(object sender, EventArgs e)
        {
            // The re-sync timer is one-shot: it disables itself and, once the re-sync job
            // finishes, turns timerSync on from the UI thread.
            timerReSync.Enabled = false;
            RunInBackground(
                "ReSync",
                ReSyncWork,
                () => timerSync.Enabled = true
            );
        }

        /// <summary>
        /// Resumes syncs that were cut short: for each status file, asks the server for the last
        /// unfinished period and, when one exists, re-syncs from the last sync date up to the end
        /// of that period. Unlike AutoSyncWork, it never looks at the marker.
        /// </summary>
        private void ReSyncWork()
        {
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
            SercurityProtocolUtils.ValidateProtocolSecurity(); // check and update version TLS 1.2
            string marker = "";
            string penddingTaxCode = "";
            string adminTaxCode = "";
            string typeSync = "";
            int idResync = 0;

            string msgErr = "";
            bool syncSuccess = false;
            try
            {
                DirectoryInfo directory = new DirectoryInfo(FileUtils.GetMetadataPath());

                var fileSyncs = directory.GetFiles("status-sync_*.txt");
                logger.Info("Start auto re-sync at " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                foreach (FileInfo statusFile in fileSyncs)
                {
                    try
                    {
                        string[] inforData = System.IO.File.ReadAllLines(statusFile.FullName);
                        marker = inforData[0];
                        penddingTaxCode = inforData[1];
                        adminTaxCode = inforData[2];
                        typeSync = inforData[3];
                        idResync = int.Parse(inforData[4]);

                        String[] lines = File.ReadAllLines(Path.Combine(FileUtils.GetMetadataPath(), "data_" + penddingTaxCode + ".txt"));
                        string domain = lines[2];
                        string adminTaxCodeUser = lines[0];
                        string adminTaxCodePass = lines[1];
                        string proxyCode = lines.Length > 3 ? lines[3] : null;

                        if (!PurchaseInvUtils.CheckSyncingAndChangeSyncStatus(penddingTaxCode))
                        {
                            try
                            {
                                // Null means the server has no unfinished period for this unit,
                                // and nothing is re-synced.
                                SyncExecutionProgressDto syncProgress = PurchaseInvUtils.GetLastProcessSyncing(domain, adminTaxCodeUser, adminTaxCodePass, penddingTaxCode, 0, proxyCode);
                                if (syncProgress != null)
                                {
                                    logger.Info("Start re-sync for " + penddingTaxCode + " at " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                                    PurchaseInvUtils.GetTaxCodeExcludes(domain, adminTaxCodeUser, adminTaxCodePass, proxyCode);
                                    // The last sync time from the server wins. The file date is
                                    // parsed only when that is null.
                                    DateTime fromDate =
                                        PurchaseInvUtils.GetLastSync(domain, adminTaxCodeUser, adminTaxCodePass, penddingTaxCode, 0, proxyCode)
                                        ?? DateTime.ParseExact(inforData[5], "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                                    
                                    // The text must be exactly in dd/MM/yyyy form; anything else
                                    // throws, and that file is skipped.
                                    DateTime toDate = DateTime.ParseExact(inforData[6], "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                                    PurchaseInvUtils.SaveStatus(SyncStatus.Free, "Dịch vụ bị tắt khi đang trong quá trình đồng bộ.", penddingTaxCode, adminTaxCode);

                                    // The end of the period comes from the server's progress,
                                    // while the start is the date resolved above.
                                    RecoverDataInfo recoverDataInfo = new GarveVex.RecoverDataInfo()
                                    {
                                        ForceTaxCode = penddingTaxCode,
                                        IdResync = idResync,
                                        SyncType = typeSync,
                                        FromDate = fromDate,
                                        ToDate = syncProgress.ToDate,
                                        IdProgress = syncProgress.IdProgress
                                    };
                                    InforRes inforRes = new InforRes()
                                    {
                                        UserName = penddingTaxCode,
                                        Type = typeSync,
                                        IdResync = idResync,
                                        FromDate = fromDate,
                                        ToDate = syncProgress.ToDate
                                    };
                                    TaxSyncing taxSyncing = new TaxSyncing();
                                    PurchaseInvUtils.WriteStatusSync(SyncStatus.Syncronizing, inforRes);
                                    taxSyncing.StartSyncFromTax(recoverDataInfo, out msgErr, out syncSuccess, 1, true);
                                    // SyncFailAtResync is the default, so any unsuccessful run is
                                    // reported as a re-sync failure.
                                    SyncStatus syncStatus = SyncStatus.SyncFailAtResync;
                                    if (syncSuccess)
                                    {
                                        syncStatus = SyncStatus.ReSyncSuccess;
                                        msgErr = "Đồng bộ lại thành công.";
                                    }
                                    else
                                        PurchaseInvUtils.WriteFailuerSync(penddingTaxCode, "", msgErr); // ghi log lỗi xml

                                    PurchaseInvUtils.WriteStatusSync(syncStatus, inforRes);
                                    PurchaseInvUtils.SaveStatus(syncStatus, msgErr, penddingTaxCode);
                                    logger.Info("Finish re-sync for " + penddingTaxCode + " at " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                                }
                            }finally
                            {
                                PurchaseInvUtils.ChangeSyncStatus(false, penddingTaxCode);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(statusFile.Name + " - auto start sync error: ", ex);
                    }
                }
                logger.Info("Finish auto re-sync at " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                logger.Error("Exception form show: " + ex.Message, ex);
            }
        }

        private void timerUpdateStatus_Tick(object sender, EventArgs e)
        {
            // Disabled on its first tick and never enabled again in this class, so the status
            // update is tried once per run of the form, 3 s after start.
            timerUpdateStatus.Enabled = false;
            RunInBackground(
                "UpdateStatus",
                UpdateStatusWork
            );
        }

        /// <summary>
        /// Runs the automatic invoice status update at most once per month. The month marker is
        /// written only after GetStatusInvoiceAuto returns, so an exception leaves it unwritten and
        /// a later run can try again.
        /// </summary>
        private void UpdateStatusWork()
        {
            try
            {
                bool isUpdateOkForMonth = PurchaseInvUtils.CheckUpdateStatusInMonth();
                if (!isUpdateOkForMonth)
                {
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                    SercurityProtocolUtils.ValidateProtocolSecurity(); // check and update version TLS 1.2
                    new TaxSyncing().GetStatusInvoiceAuto();
                    PurchaseInvUtils.WriteUpdateStatusInMonth();
                }
            }
            catch (Exception ex)
            {
                logger.Error("Auto update status error: ", ex);
            }
        }
        private void timerSyncMissingInv_Tick(object sender, EventArgs e)
        {
            // Runs once, 4 s after start, and unlike the other jobs does its work directly on the
            // UI thread, so the message loop waits until every unit has been checked.
            timerSyncMissingInv.Enabled = false;
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
            SercurityProtocolUtils.ValidateProtocolSecurity(); // check and update version TLS 1.2

            string penddingTaxCode = "";
            try
            {
                DirectoryInfo directory = new DirectoryInfo(FileUtils.GetMetadataPath());
                foreach (FileInfo statusFile in directory.GetFiles("data_*.txt"))
                {
                    try
                    {
                        // The tax code comes from the file name; for example, data_0101.txt gives
                        // 0101. Units for which ConnectedUnits.IsDisconnected returns true are
                        // skipped.
                        penddingTaxCode = statusFile.Name.Replace("data_", "").Replace(".txt", "");
                        if (ConnectedUnits.IsDisconnected(penddingTaxCode))
                            continue;
                        // The file is read again through a path rebuilt from the code and has the
                        // same layout as elsewhere: login, password, domain and an optional proxy
                        // code.
                        String[] lines = File.ReadAllLines(Path.Combine(FileUtils.GetMetadataPath(), "data_" + penddingTaxCode + ".txt"));
                        string domain = lines[2];
                        string adminTaxCode = lines[0];
                        string adminTaxCodePass = lines[1];

                        // get tax_code
                        string proxyCode = lines.Length > 3 ? lines[3] : null;
                        TaxSyncing taxSync = new TaxSyncing();
                        // AdminTax holds the unit's tax code and TaxCode holds the proxy code,
                        // which is null when the data file has only three lines.
                        InvMissingDto model = new GarveVex.Dtos.InvMissingDto()
                        {
                            AdminTax = penddingTaxCode,
                            Domain = domain,
                            AdminUser = adminTaxCode,
                            AdminPass = adminTaxCodePass,
                            TaxCode = proxyCode
                        };
                        taxSync.CheckInvMissByMonth(model);

                    }
                    catch (Exception ex)
                    {
                        logger.Error(statusFile.Name + " -  Sync Missing Inv error: ", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception from timerSyncMissingInv_Tick: " + ex.Message, ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components owns the tray icon, the tray menu and the four Windows Forms timers, so
            // disposing it releases all of them; updateTimer is not among them.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// All timers start enabled: sync and re-sync first tick after 1 s, the status update after
        /// 3 s and the missing-invoice check after 4 s. The form is top-most, stays out of the
        /// taskbar and hooks FormClosed for the status-file rewrite.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.timerSync = new System.Windows.Forms.Timer(this.components);
            this.timerReSync = new System.Windows.Forms.Timer(this.components);
            this.timerUpdateStatus = new System.Windows.Forms.Timer(this.components);
            this.timerSyncMissingInv = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // notifyIcon
            // 
            this.notifyIcon.Text = "notifyIcon1";
            this.notifyIcon.Visible = true;
            // 
            // timerSync
            // 
            this.timerSync.Enabled = true;
            this.timerSync.Interval = 1000;
            this.timerSync.Tick += new System.EventHandler(this.timerSync_Tick);
            // 
            // timerReSync
            // 
            this.timerReSync.Enabled = true;
            this.timerReSync.Interval = 1000;
            this.timerReSync.Tick += new System.EventHandler(this.timerReSync_Tick);
            // 
            // timerUpdateStatus
            // 
            this.timerUpdateStatus.Enabled = true;
            this.timerUpdateStatus.Interval = 3000;
            this.timerUpdateStatus.Tick += new System.EventHandler(this.timerUpdateStatus_Tick);
            // 
            // timerSyncMissingInv
            // 
            this.timerSyncMissingInv.Enabled = true;
            this.timerSyncMissingInv.Interval = 4000;
            this.timerSyncMissingInv.Tick += new System.EventHandler(this.timerSyncMissingInv_Tick);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(582, 367);
            this.Name = "MainForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MainForm";
            this.TopMost = true;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.ResumeLayout(false);
        }
    }
}
