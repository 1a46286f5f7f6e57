/*
 * Collects log lines for three readers: Pending, which Drain hands out and clears; Recent, which
 * Snapshot copies; and a log file written by a background thread. Write stamps each message with
 * the time, passes it to AppLog, and appends the line to both in-memory lists under Sync. It then
 * queues the line for the file under the FileQueue lock and starts the writer thread on first use.
 * The writer takes batches of up to 500 lines and appends them to travelgallery.log in
 * Cfg.CacheDir.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace TravelGallery
{
    // Dziennik serwera TravelGallery.
    //
    // Dwa zadania naraz: pokazac biezace zdarzenia (Pending - odbierane co chwile przez Drain)
    // oraz trzymac ostatnie wiersze w pamieci (Recent - ostatnie kilka tysiecy wierszy).
    //
    // Zapis na dysk leci w osobnym watku, bo Info/Warn wolane sa w trakcie pracy
    // serwera. Kolejka FileQueue jest ograniczona i po przepelnieniu nowe wpisy sie
    // gubia (liczone w _dropped i zglaszane w pliku).
    public static class Logger
    {
        /// <summary>
        /// Cap for both Pending and Recent. The oldest lines are removed first.
        /// </summary>
        const int RecentMax = 3000;
        /// <summary>
        /// Once this many lines are waiting for the file, new lines are only counted in _dropped.
        /// </summary>
        const int QueueMax = 20000;
        static readonly object Sync = new object();
        static readonly List<string> Pending = new List<string>();
        static readonly List<string> Recent = new List<string>();

        public static bool Http;

        public static void Info(string msg)
        {
            Write("", msg, 'I', null);
        }

        public static void Warn(string msg)
        {
            Write(L.U("UWAGA") + " ", msg, 'W', null);
        }

        public static void Warn(string msg, Exception ex)
        {
            Write(L.U("UWAGA") + " ", msg, 'W', ex);
        }

        public static void Error(string msg)
        {
            Write(L.U("BLAD") + " ", msg, 'E', null);
        }

        public static void Error(string msg, Exception ex)
        {
            // Exceptions that AppLog.Network accepts are logged as warnings, without the exception
            // attached.
            if (AppLog.Network(ex))
            {
                Write(L.U("UWAGA") + " ", msg, 'W', null);
            }
            else
            {
                Write(L.U("BLAD") + " ", msg, 'E', ex);
            }
        }

        static string _file;
        static readonly Queue<string> FileQueue = new Queue<string>();
        static bool _writerOn;
        static long _dropped;

        static void Write(string level, string msg, char kind, Exception ex)
        {
            // AppLog receives the raw message, markers included. Only the lines stored here have
            // them stripped.
            AppLog.Add(kind, msg, ex);
            // Znaczniki z P() nie trafiaja do dziennika.
            if (msg != null && msg.IndexOf('\u0001') >= 0) { msg = msg.Replace("\u0001", "").Replace("\u0002", ""); }
            string line = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + level + msg;
            lock (Sync)
            {
                // Pending is capped as well, so it stays bounded when nobody calls Drain.
                Pending.Add(line);
                if (Pending.Count > RecentMax)
                {
                    Pending.RemoveRange(0, Pending.Count - RecentMax);
                }
                Recent.Add(line);
                if (Recent.Count > RecentMax)
                {
                    Recent.RemoveRange(0, Recent.Count - RecentMax);
                }
            }
            lock (FileQueue)
            {
                if (FileQueue.Count < QueueMax)
                {
                    FileQueue.Enqueue(line);
                }
                else
                {
                    _dropped++;
                }
                // The writer thread is started once, by the first Write. It runs in the background
                // at lower priority, so it does not keep the process alive.
                if (!_writerOn)
                {
                    _writerOn = true;
                    Thread t = new Thread(FileWriter);
                    t.IsBackground = true;
                    t.Priority = ThreadPriority.BelowNormal;
                    t.Start();
                }
                // Wakes the writer if it is waiting. Without this it would still check again
                // within a second.
                Monitor.Pulse(FileQueue);
            }
        }

        static void FileWriter()
        {
            while (true)
            {
                List<string> batch = new List<string>();
                lock (FileQueue)
                {
                    while (FileQueue.Count == 0)
                    {
                        // The timeout makes the loop re-check the queue every second even if a
                        // pulse is missed.
                        Monitor.Wait(FileQueue, 1000);
                    }
                    while (FileQueue.Count > 0 && batch.Count < 500)
                    {
                        batch.Add(FileQueue.Dequeue());
                    }
                    // The drop notice joins a batch that has lines, and the counter is reset under
                    // the same lock, so later drops are reported with a later batch.
                    if (_dropped > 0 && batch.Count > 0)
                    {
                        batch.Add(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + L.FU("UWAGA pominieto {0} wpisow dziennika (za duzo naraz)", _dropped.ToString(CultureInfo.InvariantCulture)));
                        _dropped = 0;
                    }
                }
                if (batch.Count > 0)
                {
                    ToFile(batch);
                }
            }
        }

        static void ToFile(List<string> lines)
        {
            try
            {
                // The file is chosen on the first batch. Until Cfg.CacheDir is set, batches are
                // discarded. A file over 2 MB at that moment is renamed to ".log.1", replacing an
                // older one, and each run starts with a separator line.
                if (_file == null)
                {
                    if (String.IsNullOrEmpty(Cfg.CacheDir))
                    {
                        return;
                    }
                    _file = System.IO.Path.Combine(Cfg.CacheDir, "travelgallery.log");
                    if (System.IO.File.Exists(_file) && new System.IO.FileInfo(_file).Length > 2 * 1024 * 1024)
                    {
                        string old = _file + ".1";
                        if (System.IO.File.Exists(old)) { System.IO.File.Delete(old); }
                        System.IO.File.Move(_file, old);
                    }
                    System.IO.File.AppendAllText(_file, "\r\n--- " + DateTime.Now.ToString("s", CultureInfo.InvariantCulture) + " ---\r\n", new UTF8Encoding(false));
                }
                StringBuilder sb = new StringBuilder();
                foreach (string l in lines)
                {
                    sb.Append(l).Append("\r\n");
                }
                System.IO.File.AppendAllText(_file, sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Returns the lines since the previous call and empties Pending, so each line is handed
        /// out once.
        /// </summary>
        public static List<string> Drain()
        {
            lock (Sync)
            {
                List<string> done = new List<string>(Pending);
                Pending.Clear();
                return done;
            }
        }

        public static List<string> Snapshot()
        {
            lock (Sync)
            {
                return new List<string>(Recent);
            }
        }

        public static string FilePath
        {
            get { return _file; }
        }

        // Oznacza wartosc w komunikacie znacznikami \u0001 i \u0002
        public static string P(object x)
        {
            return '\u0001' + Convert.ToString(x, CultureInfo.InvariantCulture) + '\u0002';
        }
    }
}
