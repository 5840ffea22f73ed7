/*
 * Waits for scanner output to appear in a watched folder and returns the new file paths once they
 * look complete. Both waits first snapshot the folder and count only names absent from that
 * snapshot. A FileSystemWatcher's handlers run on other threads and record arrivals in locals that
 * the waiting thread polls or is signalled through. WaitForFile returns one path, or null on
 * timeout; WaitForFiles gathers a batch until no file has arrived for three seconds. Each path is
 * then passed to WaitForFileReady, and CleanupFiles deletes files after use.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

namespace RocketScanService
{
    public static class FolderWatchScanner
    {
        /// <summary>
        /// Used when the configured watch folder is empty: a RocketScanService\incoming folder
        /// under the user's Personal (Documents) folder.
        /// </summary>
        private static string DefaultWatchFolder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "RocketScanService", "incoming");
            }
        }

        /// <summary>
        /// Resolves the folder to watch and makes sure it exists; CreateDirectory also builds
        /// missing parent folders, so a fresh default path works on first use. A null config throws
        /// here.
        /// </summary>
        public static string GetWatchFolder(ScanConfig config)
        {
            string folder = string.IsNullOrEmpty(config.WatchFolder)
                ? DefaultWatchFolder : config.WatchFolder;
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Blocks for up to timeoutMs for one file that was not present at the start, and returns
        /// its full path, or null if none came. The returned path can change during the readiness
        /// wait if the watcher reports a rename.
        /// </summary>
        public static string WaitForFile(string watchFolder, int timeoutMs)
        {
            if (!Directory.Exists(watchFolder))
                Directory.CreateDirectory(watchFolder);

            // Case-insensitive like Windows paths, so an old file seen under different casing is
            // not taken as new.
            var existingFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string f in Directory.GetFiles(watchFolder))
                existingFiles.Add(f);

            string foundFile = null;
            // Set by either watcher handler or by the rescan below; the wait further down returns
            // as soon as it is set.
            var resetEvent = new ManualResetEvent(false);

            using (var watcher = new FileSystemWatcher(watchFolder))
            {
                watcher.EnableRaisingEvents = true;
                watcher.IncludeSubdirectories = false;
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;

                // Runs on a watcher thread; each new file overwrites foundFile, so with several
                // arrivals the latest one seen before the readiness check wins.
                watcher.Created += (s, e) =>
                {
                    if (!existingFiles.Contains(e.FullPath))
                    {
                        foundFile = e.FullPath;
                        resetEvent.Set();
                    }
                };

                // Renames count too, keyed by the new name, which picks up writers that save under
                // a temporary name and rename it when done.
                watcher.Renamed += (s, e) =>
                {
                    if (!existingFiles.Contains(e.FullPath))
                    {
                        foundFile = e.FullPath;
                        resetEvent.Set();
                    }
                };

                // Check for any files that arrived before the watcher started
                var currentFiles = Directory.GetFiles(watchFolder);
                // Files written before the watcher existed raise no event, and events raised
                // between enabling the watcher and attaching the handlers reach no handler, so
                // this rescan catches both; only the first new name is taken.
                foreach (string f in currentFiles)
                {
                    if (!existingFiles.Contains(f))
                    {
                        foundFile = f;
                        // A file found by this rescan also waits below for its write to finish.
                        resetEvent.Set();
                        break;
                    }
                }

                // Returns after timeoutMs even if nothing was signalled; foundFile then normally
                // stays null, the loop below is skipped and null is returned.
                resetEvent.WaitOne(timeoutMs);

                // Wait for the file to be fully written. The watcher stays up meanwhile, so a temp
                // file that is renamed once complete is followed to its final name.
                string waited = null;
                // Example: scan.tmp is found, is renamed to scan.pdf while being checked, so its
                // open fails until the 10 s run out; foundFile now differs from waited and the
                // loop checks scan.pdf.
                while (foundFile != waited)
                {
                    waited = foundFile;
                    WaitForFileReady(waited, 10000);
                }
            }

            return foundFile;
        }

        /// <summary>
        /// Blocks until at least one new file arrives, then keeps collecting until three seconds
        /// pass with no new arrival. Both phases share one timeoutMs measured from the call, so the
        /// quiet period is cut short at the deadline. Returns an empty array if nothing came,
        /// otherwise the paths sorted case-insensitively.
        /// </summary>
        public static string[] WaitForFiles(string watchFolder, int timeoutMs)
        {
            if (!Directory.Exists(watchFolder))
                Directory.CreateDirectory(watchFolder);

            var existingFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string f in Directory.GetFiles(watchFolder))
                existingFiles.Add(f);

            var newFiles = new List<string>();
            // Written by the handlers under the newFiles lock; the polling loops below read them
            // to decide when to stop.
            DateTime lastFileTime = DateTime.MinValue;
            DateTime startTime = DateTime.Now;
            bool gotFirst = false;

            using (var watcher = new FileSystemWatcher(watchFolder))
            {
                watcher.EnableRaisingEvents = true;
                watcher.IncludeSubdirectories = false;

                watcher.Created += (s, e) =>
                {
                    if (!existingFiles.Contains(e.FullPath))
                    {
                        // Handlers can run at the same time on watcher threads, so the list and
                        // its timestamps change only under this lock.
                        lock (newFiles)
                        {
                            newFiles.Add(e.FullPath);
                            lastFileTime = DateTime.Now;
                            gotFirst = true;
                        }
                    }
                };

                watcher.Renamed += (s, e) =>
                {
                    if (!existingFiles.Contains(e.FullPath))
                    {
                        lock (newFiles)
                        {
                            // A temp file renamed once complete is kept by its new name alone.
                            newFiles.Remove(e.OldFullPath);
                            newFiles.Add(e.FullPath);
                            lastFileTime = DateTime.Now;
                            gotFirst = true;
                        }
                    }
                };

                // Where a rename is seen as a new file and a deleted one, the deleted name goes.
                watcher.Deleted += (s, e) =>
                {
                    lock (newFiles) { newFiles.Remove(e.FullPath); }
                };

                // Wait for the first file
                while (!gotFirst && (DateTime.Now - startTime).TotalMilliseconds < timeoutMs)
                    Thread.Sleep(200);

                // The first wait polls every 200 ms; no file within timeoutMs gives an empty
                // array, not null.
                if (!gotFirst) return new string[0];

                // Collect additional files with 3 second quiet period
                while ((DateTime.Now - lastFileTime).TotalMilliseconds < 3000 &&
                       (DateTime.Now - startTime).TotalMilliseconds < timeoutMs)
                {
                    // Example: timeoutMs 60000, first file at 5 s, second at 6.5 s; the loop ends
                    // once 3 s pass after 6.5 s, near 9.5 s, checked every 500 ms.
                    Thread.Sleep(500);
                }
            }

            string[] result;
            // The watcher is already disposed here, and the copy is taken under the lock, so the
            // array no longer changes.
            lock (newFiles) { result = newFiles.ToArray(); }

            // Wait for each file to be fully written before reading
            foreach (string f in result)
                WaitForFileReady(f, 5000);

            // Ordering is by characters of the full path, so scan_10 sorts before scan_2 unless
            // the numbers are zero-padded.
            Array.Sort(result, StringComparer.OrdinalIgnoreCase);
            return result;
        }

        /// <summary>
        /// Deletes each path that still exists and swallows any error, so one locked or vanished
        /// file does not stop the rest; a null array throws.
        /// </summary>
        public static void CleanupFiles(string[] files)
        {
            foreach (string f in files)
            {
                try
                {
                    if (File.Exists(f)) File.Delete(f);
                }
                catch { }
            }
        }

        /// <summary>
        /// Polls every 200 ms until the file opens with no sharing, meaning no other handle holds
        /// it, and has nonzero length. On timeout it just returns, so callers carry on regardless.
        /// A missing file throws FileNotFoundException, which is an IOException and is retried like
        /// a locked one.
        /// </summary>
        private static void WaitForFileReady(string path, int timeoutMs)
        {
            DateTime start = DateTime.Now;
            while ((DateTime.Now - start).TotalMilliseconds < timeoutMs)
            {
                try
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        // A zero-length file is not accepted even when it opens, so a file created
                        // but not yet filled keeps the loop waiting.
                        if (fs.Length > 0) return;
                    }
                }
                catch (IOException) { }
                Thread.Sleep(200);
            }
        }
    }
}
