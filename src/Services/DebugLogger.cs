using Rhino;

namespace XPlanner.Services
{
    /// <summary>
    /// Centralized debug logger. Output is disabled in this build.
    /// </summary>
    public static class DebugLogger
    {
        public static void Log(string category, string message)
        {
        }

        public static void LogSeparator(string title = null)
        {
        }

        public static void Flush()
        {
        }
    }
}
