/*
 * Checks for a newer build of this service. A background thread checks ten seconds after start and
 * then every 24 hours, and CheckUpdateNow runs the same check on request. Each check hands the
 * assembly's four-part version to AutoUpdater and starts a download when it reports an update.
 * When the download finishes, the external updater executable is launched. StartUpdateCheck and
 * Stop share threadLock and the stopping flag with the thread, which sleeps on that lock between
 * checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using ZenleRa.Windows.Service.Updater;
using ZenleRa.Windows.Service.Updater.Events;

namespace ZenleRa.Windows.Service.Controllers
{
    public class UpdateController
    {
        public static UpdateController Current
        {
            get
            {
                return current;
            }
        }

        private UpdateController()
        {
        }

        static UpdateController()
        {
            current = new UpdateController();
        }

        /// <summary>
        /// Double-checked under threadLock, so concurrent calls create only one thread.
        /// isThreadRunning is never cleared, so a call after Stop does nothing.
        /// </summary>
        public void StartUpdateCheck()
        {
            if (!this.isThreadRunning)
            {
                lock (this.threadLock)
                {
                    if (!this.isThreadRunning)
                    {
                        this.updateCheckThread = new Thread(new ThreadStart(this.UpdateCheckThreadStart));
                        this.updateCheckThread.Start();
                        this.isThreadRunning = true;
                    }
                }
            }
        }

        /// <summary>
        /// Sets stopping and pulses the lock, waking a waiting thread, which then skips further
        /// checks and ends.
        /// </summary>
        public void Stop()
        {
            if (this.isThreadRunning)
            {
                lock (this.threadLock)
                {
                    if (this.isThreadRunning)
                    {
                        this.stopping = true;
                        Monitor.Pulse(this.threadLock);
                    }
                }
            }
        }

        /// <summary>
        /// Uses its own AutoUpdater, separate from the thread's. It returns true as soon as
        /// NeedsUpdate reports an update, even if StartDownload then throws; a failure inside
        /// NeedsUpdate returns false.
        /// </summary>
        public bool CheckUpdateNow()
        {
            var ret = false;

            var updater = new AutoUpdater();
            updater.DownloadDoneEvent += updater_DownloadDoneEvent;
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            var versionNumber = string.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);

            try
            {
                if (updater.NeedsUpdate(versionNumber))
                {
                    ret = true;
                    updater.StartDownload();
                }
            }
            catch (ThreadAbortException)
            {
                ret = false;
            }
            catch (Exception) { }

            return ret;
        }

        private void UpdateCheckThreadStart()
        {
            var updater = new AutoUpdater();
            updater.DownloadDoneEvent += updater_DownloadDoneEvent;
            bool looping = true;
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            var versionNumber = string.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);

            bool lockTaken = false;
            try
            {
                Monitor.Enter(this.threadLock, ref lockTaken);
                // The first check comes ten seconds after start, or at once if Stop has already
                // run, in which case the loop below never runs.
                Monitor.Wait(this.threadLock, this.stopping ? TimeSpan.Zero : new TimeSpan(0, 0, 10));
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this.threadLock);
                }
            }

            while (looping && !this.stopping)
            {
                try
                {
                    if (updater.NeedsUpdate(versionNumber))
                    {
                        updater.StartDownload();
                    }
                }
                catch (ThreadAbortException)
                {
                    looping = false;
                }
                catch (Exception) { }
                finally
                {
                    lockTaken = false;
                    try
                    {
                        Monitor.Enter(this.threadLock, ref lockTaken);
                        // Waits 24 hours between checks; Stop's pulse, or a stop set before the
                        // wait, ends it at once.
                        Monitor.Wait(this.threadLock, this.stopping ? TimeSpan.Zero : new TimeSpan(24, 0, 0));
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(this.threadLock);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Launches ZenleRa.updater.exe from the executable's folder. Disposing the Process object
        /// afterwards frees its handle but leaves the launched updater running.
        /// </summary>
        private void updater_DownloadDoneEvent(object sender, DownloadEventArgs e)
        {
            using (var p = new Process())
            {
                p.StartInfo.CreateNoWindow = false;
                p.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "ZenleRa.updater.exe");
                p.Start();
            }
        }

        private static UpdateController current;
        private bool stopping;
        private Thread updateCheckThread;
        private bool isThreadRunning;
        private object threadLock = new object();
    }
}
