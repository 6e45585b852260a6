/*
 * Checks a WCF update service for a differing version and downloads the package on a background
 * thread to Update.zip beside the entry assembly. It deploys the package by stopping the Windows
 * service, extracting over that directory and restarting the service. NeedsUpdate creates the
 * shared client, so it must run before StartDownload; otherwise the worker fails on a null client
 * and reports false. isDownloading is guarded by threadLock, and DownloadDoneEvent fires on the
 * worker thread with the result.
 */
using System;
using ZenleRa.Windows.Service.Updater.Events;
using System.Threading;
using System.IO;
using ZenleRa.Windows.Service.Updater.ZenleRaUpdateService;
using System.ServiceModel;
using System.Reflection;
using Ionic.Zip;
using System.ServiceProcess;

namespace ZenleRa.Windows.Service.Updater{
    public class AutoUpdater{
        public event EventHandler<DownloadEventArgs> DownloadDoneEvent;
        private static readonly string TEMP_FILENAME = "Update.zip";
        public static readonly string SERVICE_NAME = "Silver Quaviza Tracking";
        /// <summary>
        /// Created lazily in NeedsUpdate and then reused by the download thread.
        /// </summary>
        UpdateClient client;
        Thread downloadThread;
        bool isDownloading;
        object threadLock;

        public AutoUpdater() {
            threadLock = new object();
        }

        /// <summary>
        /// Any difference counts, not only a newer version, because string != compares ordinally:
        /// server "1.10" against current "1.2" gives true, while a blank or null server reply gives
        /// false.
        /// </summary>
        public bool NeedsUpdate(string currentVersion) {
            if (client == null) {
                client = new UpdateClient("BasicHttpBinding_IUpdate");
            }
            var newVersion = client.GetCurrentVersion();
            if(newVersion != currentVersion && !string.IsNullOrWhiteSpace(newVersion)){
                return true;
            }            
            return false;
        }

        /// <summary>
        /// The outer check skips the lock in the common case, and the inner check stops two racing
        /// callers from both starting a thread. The flag is set before Start.
        /// </summary>
        public void StartDownload() {
            if (!isDownloading) {
                lock (threadLock) {                    
                    if (!isDownloading) {
                        downloadThread = new Thread(new ThreadStart(DownloadThreadStart));
                        isDownloading = true;                        
                        downloadThread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// The aborted worker still runs its finally block, which clears isDownloading and raises
        /// DownloadDoneEvent.
        /// </summary>
        public void CancelDownload() {
            if (isDownloading) {
                lock (threadLock) {                    
                    if (isDownloading) {
                        downloadThread.Abort();
                    }
                }
            }
        }

        public void DoDownloadDone(bool isDone) {
            if (DownloadDoneEvent != null) {
                DownloadDoneEvent(this, new DownloadEventArgs { IsDone = isDone });
            }
        } 

        /// <summary>
        /// Any failure is logged and leaves isDone false. The flag is cleared before the event is
        /// raised, so a handler may call StartDownload again.
        /// </summary>
        private void DownloadThreadStart() {
            var isDone = false;
            try {
                isDone = WriteByteArrayToFile(client.DownloadCurrentVersion(), Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), TEMP_FILENAME));
            } catch (Exception ex) {
                Console.WriteLine(ex.Message);
            } finally {
                lock (threadLock) {
                    isDownloading = false;
                }
                DoDownloadDone(isDone);
            }
            
        }

        /// <summary>
        /// FileMode.Create truncates an existing package. Any exception, such as a null buffer,
        /// yields false.
        /// </summary>
        private bool WriteByteArrayToFile(byte[] buff, string fileName) {
            var result = false;
            try {
                using (FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
                using (BinaryWriter binaryWriter = new BinaryWriter(fileStream)) {
                    binaryWriter.Write(buff);
                    binaryWriter.Close();
                    result = true;
                }
            } catch (Exception ex) {
                Console.WriteLine(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// The service is restarted whether or not extraction succeeded.
        /// </summary>
        public void DeployUpdate() {            
            StopService();
            var unzipped = UnzipFiles();
            StartService();
            // a package that failed to extract is kept
            if (unzipped) {
                DeleteUpgradePackage();
            }
        }

        /// <summary>
        /// A failed delete is ignored, leaving the file for a later run.
        /// </summary>
        void DeleteUpgradePackage() {
            var packageFileName = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), TEMP_FILENAME);
            if (File.Exists(packageFileName)) {
                try {
                    File.Delete(packageFileName);
                } catch { 
                
                }
            }
        }

        /// <summary>
        /// Returns true even when no package exists. Extraction overwrites files in the entry
        /// assembly's own directory.
        /// </summary>
        bool UnzipFiles() {
            try {
                var filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), TEMP_FILENAME);
                if (File.Exists(filePath)) {
                    using (var zip = new ZipFile(filePath)) {
                        zip.ExtractAll(
                            Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), 
                            ExtractExistingFileAction.OverwriteSilently
                        );
                    }
                }
                return true;
            } catch (Exception ex) {
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Any exception, including a missing service or the 15 s wait timing out, is swallowed, so
        /// deployment continues. After a successful wait the method pauses a further 30 s before
        /// extraction begins.
        /// </summary>
        void StopService() {            
            var serviceCtrl = new ServiceController(SERVICE_NAME);            
            try {
                var timeout = TimeSpan.FromMilliseconds(15000);
                if(serviceCtrl.Status == ServiceControllerStatus.Stopped)
                    return;
                if(serviceCtrl.Status != ServiceControllerStatus.StopPending)
                    serviceCtrl.Stop();
                serviceCtrl.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                Thread.Sleep(30000);
            } catch {
            } finally {
                serviceCtrl.Dispose();
            }
        }

        /// <summary>
        /// Start throws if the service is already running. That exception and a timeout of the 10 s
        /// wait are both swallowed.
        /// </summary>
        void StartService() {
            var serviceCtrl = new ServiceController(SERVICE_NAME);
            try{
                var timeout = TimeSpan.FromMilliseconds(10000);
                serviceCtrl.Start();
                serviceCtrl.WaitForStatus(ServiceControllerStatus.Running, timeout);
            } catch {
            } finally {
                serviceCtrl.Dispose();
            }
        }
    }
}
