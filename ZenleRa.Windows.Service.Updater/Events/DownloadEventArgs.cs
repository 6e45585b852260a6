/*
 * Carries a download outcome to DownloadDoneEvent handlers. AutoUpdater sets only IsDone, so
 * Progress stays 0.
 */
using System;

namespace ZenleRa.Windows.Service.Updater.Events {
    public class DownloadEventArgs : EventArgs {
        private bool isDone;
        private int progress;

        public bool IsDone {
            get { return isDone; }
            set { isDone = value; }
        }
        public int Progress {
            get { return progress; }
            set { progress = value; }
        }
    }
}
