/*
 * Polls every 30 seconds for shared data changed on another machine. Each tick reloads user data,
 * place names and the licence when they have changed, and invalidates the server payload if any of
 * them did. It then starts GoogleTimeline and compares the IndexStore signature with the one saved
 * by Start or a previous tick, starting a scan when they differ.
 */
using System.Threading;

namespace TravelGallery
{
    public static class SharedSync
    {
        private static Timer _timer;
        private static string _othersSig;
        private static int _busy;

        public static void Start()
        {
            _othersSig = IndexStore.OthersSignature();
            // The timer is created only once, so calling Start again refreshes the saved signature
            // without adding a second timer.
            if (_timer == null) _timer = new Timer(Tick, null, 30000, 30000);
        }

        private static void Tick(object state)
        {
            // Timer callbacks can overlap on pool threads, so a tick that finds _busy already 1
            // returns at once; the finally block sets it back to 0.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
            try
            {
                bool somethingChanged = false;
                if (UserData.ReloadIfChanged())
                {
                    Scanner.ApplyLocations(Scanner.Current);
                    somethingChanged = true;
                    Logger.Info(L.U("user.json zmieniony na innym urzadzeniu - wczytany"));
                }
                if (Geo.ReloadIfChanged()) { somethingChanged = true; Logger.Info(L.U("nowe nazwy miejsc z innego komputera")); }
                if (Licence.ReloadIfChanged()) { somethingChanged = true; ContentSearch.Kick(); }
                if (somethingChanged) Server.InvalidatePayload();

                GoogleTimeline.Start();

                string othersNow = IndexStore.OthersSignature();
                // The signature is saved only when a scan actually starts, so a change seen during
                // a running scan is picked up by a later tick.
                if (othersNow != _othersSig && !Scanner.IsScanning)
                {
                    _othersSig = othersNow;
                    Logger.Info(L.U("indeks innego komputera zmieniony - skan"));
                    Scanner.StartAsync(false);
                }
            }
            catch { }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }
    }
}
