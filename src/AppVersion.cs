namespace TravelGallery
{
    /// <summary>Wersja programu.</summary>
    public static class AppVersion
    {
        /// <summary>
        /// Only IsRelease separates a release build from a developer build; this string is the
        /// version shown for both.
        /// </summary>
        public const string Current = "1.0.30";

        // Wydanie (true) czy wersja programisty (false).
        public static bool IsRelease { get { return true; } }
    }
}
