using System;
using System.IO;
using Serilog;

namespace WELROVO.BIM.Core
{
    /// <summary>
    /// Serilog set-up shared by the core library and the plug-ins. Loggers taken before
    /// <see cref="Initialize"/> write nothing.
    /// </summary>
    public static class LogProvider
    {
        /// <summary>
        /// Sends every logger to a daily rolling file under the user's local application-data
        /// folder (WELROVO\BIM\Logs), where the plug-in's messages point the user.
        /// </summary>
        public static void Initialize()
        {
            string logFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELROVO", "BIM", "Logs");
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(logFolder, "welrovo-bim-.log"), rollingInterval: RollingInterval.Day)
                .CreateLogger();
        }

        /// <summary>A logger that tags its events with <paramref name="type"/>.</summary>
        public static ILogger GetLogger(Type type) => Log.ForContext(type);
    }
}
