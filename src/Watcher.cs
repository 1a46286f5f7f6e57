/*
 * Watches Cfg.Root and its subfolders and folds bursts of file events into one scan. Each event
 * outside the data folder stamps LastChange, adds to PendingChanges and re-arms a one-shot
 * 20-second timer. Fire therefore runs only after 20 quiet seconds. It resets the count and starts
 * a scan unless one is already running.
 */
using System;
using System.IO;
using System.Threading;

namespace TravelGallery
{
    public static class Watcher
    {
        private static FileSystemWatcher _fsw;
        private static Timer _timer;
        private static readonly object Sync = new object();
        public static DateTime LastChange = DateTime.MinValue;
        public static bool Enabled;
        public static int PendingChanges;

        public static void Start()
        {
            try
            {
                // Stopping first means a restart replaces the old watcher and timer instead of
                // leaving both raising events.
                Stop();
                _fsw = new FileSystemWatcher(Cfg.Root);
                _fsw.IncludeSubdirectories = true;
                // A larger buffer holds more queued events during big copies or deletions.
                _fsw.InternalBufferSize = 64 * 1024;
                _fsw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite;
                _fsw.Created += OnChange;
                _fsw.Deleted += OnChange;
                _fsw.Renamed += OnRename;
                _fsw.Changed += OnChange;
                _fsw.EnableRaisingEvents = true;
                Enabled = true;
            }
            catch (Exception ex) { Enabled = false; Logger.Warn("watcher: " + ex.Message); }
        }

        public static void Stop()
        {
            try
            {
                if (_fsw != null) { _fsw.EnableRaisingEvents = false; _fsw.Dispose(); _fsw = null; }
                // The timer is disposed under Sync because Bump creates and re-arms it from
                // watcher threads.
                lock (Sync) { if (_timer != null) { _timer.Dispose(); _timer = null; } }
            }
            catch { }
            Enabled = false;
        }

        private static void OnRename(object s, RenamedEventArgs e) { Bump(e.FullPath); }
        private static void OnChange(object s, FileSystemEventArgs e) { Bump(e.FullPath); }

        private static void Bump(string path)
        {
            // our own files must never wake the scanner
            if (path != null && Cfg.IsInDataDir(path)) return;
            LastChange = DateTime.Now;
            Interlocked.Increment(ref PendingChanges);
            lock (Sync)
            {
                // Re-arming restarts the full delay: with events at 0 s and 15 s, Fire runs at 35
                // s. The timer is kept after firing, and the next change re-arms it.
                if (_timer == null) _timer = new Timer(Fire, null, 20000, Timeout.Infinite);
                else _timer.Change(20000, Timeout.Infinite);
            }
        }

        private static void Fire(object state)
        {
            // Exchange reads and zeroes the count in one step, so events arriving during Fire
            // count toward the next batch.
            Logger.Info(L.FU("wykryto zmiany w folderze ({0}) - skan", Interlocked.Exchange(ref PendingChanges, 0)));
            if (!Scanner.IsScanning) Scanner.StartAsync(false);
        }
    }
}
