using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WELROVO.BIM.Core.Api;

namespace WELROVO.BIM.Core.Utility
{
    /// <summary>Tells the user when the API no longer supports this plug-in's version.</summary>
    public static class VersionValidation
    {
        private static int _started;

        private static Serilog.ILogger Logger => LogProvider.GetLogger(typeof(VersionValidation));

        /// <summary>
        /// At most once a process and off the UI thread, asks the API for the lowest plug-in version
        /// still supported for <paramref name="host"/> (plain text, for example 1.4.0). Where the
        /// plug-in's assembly, the one that defines <paramref name="owner"/>'s type, is older, a
        /// message box owned by <paramref name="owner"/> says an update is needed. A failed request
        /// is logged and the plug-in goes on.
        /// </summary>
        public static void RunOnce(PluginHost host, Dispatcher dispatcher, Window owner)
        {
            if (Interlocked.Exchange(ref _started, 1) == 1) return;

            Version current = owner.GetType().Assembly.GetName().Version;
            Task.Run(async () =>
            {
                try
                {
                    using var client = new HttpClient();
                    new ApiConfiguration().ConfigureClient(client);

                    string body = await client.GetStringAsync($"plugins/{host}/minimum-version");
                    var minimum = Version.Parse(body.Trim().Trim('"'));
                    Logger.Information("Plug-in version {Current}; lowest supported for {Host}: {Minimum}", current, host, minimum);
                    if (current >= minimum) return;

                    dispatcher.Invoke(() => MessageBox.Show(owner,
                        $"This plug-in (version {current}) is no longer supported. Please update it to version {minimum} or later.",
                        "Update needed", MessageBoxButton.OK, MessageBoxImage.Warning));
                }
                catch (Exception ex)
                {
                    Logger.Warning(ex, "Plug-in version check failed; going on without it.");
                }
            });
        }
    }
}
