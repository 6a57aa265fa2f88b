/*
 * Runs downloads one at a time in the order they are added. The first entry of the list is the
 * download in progress. Add starts a download only when it is the sole entry, and each completion
 * removes the finished download and starts the new first entry. Initialize must run before Add,
 * since every other method locks the list it creates.
 */
using System;
using System.Collections;
using System.Xml.XPath;

namespace AlvoVik.Communications {
    public class DownloadManager {
        
        private static ArrayList downloadQueue;

        public static bool Initialize() {
            downloadQueue = new ArrayList();

            return true;
        }

        /// <summary>
        /// Subscribes the completion handler before Start, so a download that completes is always
        /// removed and the next one started. Any longer list means something is already running,
        /// and the new item waits its turn.
        /// </summary>
        public static void Add(Download download) {
            lock (downloadQueue) {
                downloadQueue.Add(download);
                download.DownloadCompleted += new DownloadEventHandler(download_DownloadCompleted);  
                if (downloadQueue.Count == 1) {
                    Logger.Log("DownloadManager.Add priming");
                    download.Start();
                } else {
                    Logger.Log("DownloadManager.Add not priming");
                }
            }
        }

        /// <summary>
        /// Drops waiting downloads without stopping one already started. That one stays at the
        /// head, so its completion starts the next one added instead of starting it twice.
        /// </summary>
        public static void Clear() {
            try {
                lock (downloadQueue) {
                    if (downloadQueue.Count > 1) downloadQueue.RemoveRange(1, downloadQueue.Count - 1);
                }
            } catch {}
        }

        /// <summary>
        /// Removes the download that raised the event rather than the first entry, then starts
        /// whatever is now first.
        /// </summary>
        private static void download_DownloadCompleted(object sender, DownloadEventArgs e) {
            try {
                lock (downloadQueue) {
                    downloadQueue.Remove(sender);
                 }
                Next();
            } catch (Exception ex) {
                Logger.Log("DownloadManager.completed", ex);
            }
        }

        /// <summary>
        /// Called only after a removal, so the first entry is a download that has not been started.
        /// </summary>
        private static void Next() {
            lock (downloadQueue) {
                if (downloadQueue.Count > 0) {
                    Logger.Log("DownloadManager.Next, queue count " + downloadQueue.Count.ToString());
                    Download download = (Download) downloadQueue[0];
                    download.Start();
                } else {
                    Logger.Log("DownloadManager.Next, queue is empty");
                }
            }
        }

        public static void Close() {
        }
    }
}
