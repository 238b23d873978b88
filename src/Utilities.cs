namespace DaldaVik
{
    internal static class Utilities
    {
        /// <summary>
        /// Turns on the detailed messages of the listener and the sessions; the start sets it from
        /// the settings.
        /// </summary>
        public static bool VerboseLogging { get; set; }
    }
}
