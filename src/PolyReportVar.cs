/*
 * Holds a single process-wide boolean flag in a static class.
 */
namespace PridaRen
{
    static class PolyReportVar
    {
        /// <summary>
        /// Starts false until assigned and is visible assembly-wide.
        /// </summary>
        internal static bool BottomOrigin;
    }
}
