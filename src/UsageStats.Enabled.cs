/*
 * Turns usage statistics on or off under the shared lock, discarding pending and used entries when
 * disabled, then saves stats and server settings.
 */
namespace TravelGallery
{
    public static partial class UsageStats
    {
        public static bool Enabled = true;

        public static void SetEnabled(bool on)
        {
            lock (Lock)
            {
                Merge();
                Enabled = on;
                // Disabling also empties both collections and sets the dirty flag.
                if (!on) { _pending.Clear(); _used.Clear(); _dirty = true; }
            }
            Save();
            Server.SaveSettings();
        }
    }
}
