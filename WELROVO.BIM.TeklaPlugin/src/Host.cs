/*
 * Builds a process-wide service container and font resources for a WPF interface hosted inside
 * Tekla, and implements the IBimService operations against the open Tekla model. Host.Start
 * creates a WPF Application if none exists, points MaterialDesign font fields at bundled font
 * folders through reflection, registers services and HTTP clients, and builds the provider once;
 * GetService resolves from that provider, so Start has to have run first. TeklaBimService wraps
 * three handlers, two of which share one Tekla Model instance. It forwards their progress into its
 * own callbacks and event, and turns exceptions and failed results into an OnError report plus a
 * false, zero or empty return instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using WELROVO.BIM.Core;
using WELROVO.BIM.Core.Api;
using WELROVO.BIM.Core.Core;
using WELROVO.BIM.Core.Data;
using WELROVO.BIM.Core.Resources;
using WELROVO.BIM.Core.Schema;
using WELROVO.BIM.Core.UI;
using WELROVO.BIM.Core.UI.ViewModels;
using WELROVO.BIM.Core.Utility;
using WELROVO.BIM.TeklaPlugin.Handlers;
using WELROVO.BIM.TeklaPlugin.UI;
using Microsoft.Extensions.DependencyInjection;

namespace WELROVO.BIM.TeklaPlugin
{
    public static class Host
    {
        /// <summary>
        /// Stays null until Start finishes; IsInitialized and GetService both read it.
        /// </summary>
        private static IServiceProvider _serviceProvider;
        /// <summary>
        /// Both stay null when the Resources/Roboto folder is missing, and then no Roboto
        /// dictionary is merged into the application resources.
        /// </summary>
        private static FontFamily _robotoFontFamily;
        private static Uri _robotoFontUri;

        internal static FontFamily RobotoFont => _robotoFontFamily;

        internal static Uri RobotoFontUri => _robotoFontUri;

        public static bool IsInitialized => _serviceProvider != null;

        public static void Start()
        {
            // Inside Tekla there may be no WPF Application; creating one makes Application.Current
            // non-null for the resource merge below, and OnExplicitShutdown keeps it alive when
            // windows close or hide.
            if (Application.Current == null)
            {
                Application app = new()
                {
                    ShutdownMode = ShutdownMode.OnExplicitShutdown
                };
            }

            // Later calls stop here, so fonts, logging and registrations are set up once per
            // process.
            if (_serviceProvider != null)
            {
                return;
            }

            // HostWindow calls Start before InitializeComponent, so the font fields are patched
            // before its XAML loads.
            InitializeMaterialDesignResources();

            ApiConfiguration apiConfig = new();
            LogProvider.Initialize();

            ServiceCollection services = new();
            // Transient: each resolution creates a new TeklaBimService with its own Model and
            // handlers.
            services.AddTransient<IBimService, TeklaBimService>();
            // Singleton: every HostWindow resolves this same view model, so a reopened window
            // keeps its state.
            services.AddSingleton<MainWindowViewModel>();
            services.AddSingleton<AuthenticatorApiService>();
            // All four typed clients get the same base address and headers from ApiConfiguration;
            // each is named after its type, so that set-up runs once on it.
            services.AddHttpClient<AccountApiService>(apiConfig.ConfigureClient);
            services.AddHttpClient<ConnectionApiService>(apiConfig.ConfigureClient);
            services.AddHttpClient<ProjectApiService>(apiConfig.ConfigureClient);
            services.AddHttpClient<StorageApiService>(apiConfig.ConfigureClient);
            services.AddTransient<HostWindow>();
            // Assigned last, so IsInitialized turns true only after every registration is in
            // place.
            _serviceProvider = services.BuildServiceProvider();
        }

        private static void InitializeMaterialDesignResources()
        {
            // Font folders are looked up next to the plugin assembly rather than the Tekla working
            // directory.
            var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
            var fontDir = Path.Combine(assemblyDir, "Resources", "Roboto");

            if (Directory.Exists(fontDir))
            {
                var fontDirUri = new Uri("file:///" + fontDir.Replace("\\", "/") + "/");
                // "./#Roboto" selects the family named Roboto from the font files in that folder.
                _robotoFontFamily = new FontFamily(fontDirUri, "./#Roboto");
                _robotoFontUri = fontDirUri;

                // Replaces MaterialDesign's cached Roboto font with the bundled one; types or
                // fields that are not found are skipped without error.
                PatchFontExtension("MaterialDesignThemes.Wpf.MaterialDesignFontExtension", "_roboto", _robotoFontFamily);
                PatchFontExtension("MaterialDesignThemes.Wpf.RobotoFontExtension", "_roboto", _robotoFontFamily);

                // Noto is only looked for when the Roboto folder exists.
                var notoDir = Path.Combine(assemblyDir, "Resources", "Noto");
                if (Directory.Exists(notoDir))
                {
                    var notoFamily = new FontFamily(new Uri("file:///" + notoDir.Replace("\\", "/") + "/"), "./#Noto Sans");
                    PatchFontExtension("MaterialDesignThemes.Wpf.NotoFontExtension", "_noto", notoFamily);
                }

                Styles.FontOverrideUri = fontDirUri;
            }

            var app = Application.Current;
            // All six weight keys map to the same bundled family; the dictionary is added only
            // when an Application exists and Roboto was loaded.
            if (app != null && _robotoFontFamily != null)
            {
                var robotoDict = new ResourceDictionary
                {
                    ["RobotoBold"] = _robotoFontFamily,
                    ["RobotoRegular"] = _robotoFontFamily,
                    ["RobotoMedium"] = _robotoFontFamily,
                    ["RobotoThin"] = _robotoFontFamily,
                    ["RobotoLight"] = _robotoFontFamily,
                    ["RobotoBlack"] = _robotoFontFamily,
                };
                app.Resources.MergedDictionaries.Add(robotoDict);
            }
        }

        /// <summary>
        /// Looks the type up by name in the MaterialDesign assembly and sets a private static field
        /// on it. A missing type or field makes it return silently; a field whose type is not
        /// Lazy&lt;FontFamily&gt; makes SetValue throw.
        /// </summary>
        private static void PatchFontExtension(string typeName, string fieldName, FontFamily font)
        {
            var type = typeof(MaterialDesignThemes.Wpf.MaterialDesignFontExtension).Assembly.GetType(typeName);
            if (type == null)
            {
                return;
            }

            var field = type.GetField(fieldName,
                BindingFlags.NonPublic | BindingFlags.Static);
            if (field == null)
            {
                return;
            }

            // The Lazy just returns the already built family, so every later read gets this exact
            // instance.
            field.SetValue(null, new System.Lazy<FontFamily>(() => font));
        }

        /// <summary>
        /// GetRequiredService throws if T is not registered.
        /// </summary>
        public static T GetService<T>() where T : class => _serviceProvider.GetRequiredService<T>();
    }

    public class TeklaBimService : IBimService
    {
        /// <summary>
        /// Shared by the connection and IFC handlers and by the model queries below; the CSV
        /// handler is created without it.
        /// </summary>
        private readonly Tekla.Structures.Model.Model _teklaModel = new();

        private readonly SteelConnectionHandler _steelConnectionHandler;
        private readonly IfcExportHandler _ifcExportHandler;
        private readonly CsvPartImportHandler _csvPartImportHandler;
        /// <summary>
        /// Set by the consumer and invoked with ?., so unset callbacks are skipped.
        /// </summary>
        public Action<int> CurrentConnectionNumber { get; set; }
        public Action<int> PercentageComplete { get; set; }
        public Action<string> ProgressMessage { get; set; }
        public Action<ErrorResult> OnError { get; set; }

        public event Action<string> ProgressUpdated;

        private static Serilog.ILogger Logger => LogProvider.GetLogger(typeof(TeklaBimService));

        public TeklaBimService()
        {
            Logger.Information("Initializing TeklaBimService...");

            _steelConnectionHandler = new(_teklaModel);
            _steelConnectionHandler.ProgressUpdated += (msg) => ProgressUpdated?.Invoke(msg);
            // Fires for every import or removal step, in addition to any per-call handler. Percent
            // uses double division and truncates: current 3 of total 8 gives 37; a total of 0
            // gives 0 instead of dividing by zero.
            _steelConnectionHandler.ProgressAdvanced += (current, total, message) =>
            {
                int percent = total == 0 ? 0 : (int)(current / (double)total * 100);
                CurrentConnectionNumber?.Invoke(current);
                PercentageComplete?.Invoke(percent);
                ProgressMessage?.Invoke(message);
                ProgressUpdated?.Invoke(message);
            };

            _ifcExportHandler = new(_teklaModel);
            _ifcExportHandler.ProgressUpdated += (msg) => ProgressUpdated?.Invoke(msg);

            _csvPartImportHandler = new();
            _csvPartImportHandler.ProgressUpdated += (msg) => ProgressUpdated?.Invoke(msg);

            Logger.Information("TeklaBimService initialized successfully.");
        }

        /// <summary>
        /// Applies connections from the JSON on a thread-pool thread and returns false on failure,
        /// on duplicates, or on any exception.
        /// </summary>
        public async Task<bool> Import(string jsonString, IProgress<(int Current, int Total, int Percentage, string Message)> progress = null)
        {
            try
            {
                // Checked inside the try, so a disconnected model ends in the catch with
                // ImportFailed and false rather than a thrown exception.
                if (!_teklaModel.GetConnectionStatus())
                {
                    throw new InvalidOperationException("Tekla model not connected.");
                }

                ProgressUpdated?.Invoke($"Applying Connections...");
                Logger.Information("Starting steel connection import...");

                // Same percent formula as the constructor's handler, reported to this caller's
                // progress only.
                void progressHandler(int current, int total, string message)
                {
                    int percent = total == 0 ? 0 : (int)(current / (double)total * 100);
                    progress?.Report((current, total, percent, message));
                }

                // The per-call handler is added for this import only; the finally block detaches it
                // whether or not the apply throws.
                _steelConnectionHandler.ProgressAdvanced += progressHandler;

                int duplicateConnections = 0;
                // Each import replaces the callback; the handler writes the captured local, which
                // is read inside Task.Run after the apply returns.
                _steelConnectionHandler.DuplicateConnections = (count) => duplicateConnections = count;

                bool success;
                try
                {
                    // The work runs off the caller's thread, so OnError for duplicates is raised
                    // from a background thread.
                    success = await Task.Run(() =>
                    {
                        var result = _steelConnectionHandler.ApplyConnectionsFromJson(jsonString);
                        // Any duplicate turns an otherwise successful apply into false.
                        if (duplicateConnections > 0)
                        {
                            OnError?.Invoke(new ErrorResult(
                                ErrorType.DuplicateConnections,
                                duplicateConnections
                            ));
                            result = false;
                        }

                        return result;
                    });
                }
                finally
                {
                    _steelConnectionHandler.ProgressAdvanced -= progressHandler;
                }

                // Sent even when success is false, as long as no exception escaped.
                PercentageComplete?.Invoke(100);
                ProgressMessage?.Invoke($"Import complete");

                Logger.Information("Steel connection import completed successfully.");
                return success;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Steel connection import failed");
                OnError?.Invoke(new ErrorResult(
                    ErrorType.ImportFailed,
                    message: $"Steel connection import failed: {ex.Message}"
                ));
                return false;
            }
        }

        /// <summary>
        /// Returns the number of connections removed; a failure returns 0 as well, told apart only
        /// by the OnError report.
        /// </summary>
        public async Task<int> RemoveAppliedConnections(string jsonString, IProgress<(int Current, int Total, int Percentage, string Message)> progress = null)
        {
            try
            {
                if (!_teklaModel.GetConnectionStatus())
                {
                    throw new InvalidOperationException("Tekla model not connected.");
                }

                ProgressUpdated?.Invoke($"Removing existing connections...");
                Logger.Information("Starting removal of previously applied steel connections...");

                void progressHandler(int current, int total, string message)
                {
                    int percent = total == 0 ? 0 : (int)(current / (double)total * 100);
                    progress?.Report((current, total, percent, message));
                }

                _steelConnectionHandler.ProgressAdvanced += progressHandler;
                try
                {
                    // Runs on a thread-pool thread; the finally below detaches the per-call
                    // progress handler even if removal throws.
                    var removed = await Task.Run(() =>
                        _steelConnectionHandler.RemoveConnectionsFromJson(jsonString));

                    ProgressMessage?.Invoke($"Existing connections removed");

                    Logger.Information("Removed {Removed} previously applied steel connection(s).", removed);
                    return removed;
                }
                finally
                {
                    _steelConnectionHandler.ProgressAdvanced -= progressHandler;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Removal of previously applied steel connections failed");
                OnError?.Invoke(new ErrorResult(
                    ErrorType.ImportFailed,
                    message: $"Could not remove the existing connections: {ex.Message}"));
                return 0;
            }
        }

        /// <summary>
        /// The handler returns the file path, with an empty string meaning a failure it did not
        /// throw for.
        /// </summary>
        public async Task<string> ExportIfc(IProgress<(int Current, string Message)> progress, IfcExportOptions ifcExportOptions)
        {
            try
            {
                Logger.Information("Starting IFC export...");
                var path = await _ifcExportHandler.ExportIfc(progress, ifcExportOptions);
                // Failed exports that did not throw are reported here; thrown ones in the catch.
                if (path.Length == 0)
                {
                    OnError?.Invoke(new ErrorResult(
                        ErrorType.IfcExportFailed,
                        message: "IFC export failed. Check the log for details."
                    ));
                }
                // Returned even when empty, so callers test the length.
                return path;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ExportIfc failed");
                OnError?.Invoke(new ErrorResult(
                    ErrorType.IfcExportFailed,
                    message: $"IFC export failed: {ex.Message}"
                ));
                return string.Empty;
            }
        }

        /// <summary>
        /// A null dataset or null Connections gives 0 quietly; a parse exception also gives 0 but
        /// reports ParseData.
        /// </summary>
        public int GetConnectionsCount(string jsonString)
        {
            try
            {
                var model = JsonUtility.Deserialize<PredictedConnectionDataset>(jsonString);
                return model?.Connections?.Count() ?? 0;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to get connections count from data");
                OnError?.Invoke(new ErrorResult(
                    ErrorType.ParseData,
                    message: $"Error parsing data: {ex.Message}"
                ));
                return 0;
            }
        }

        /// <summary>
        /// Counts statuses in one pass. EXISTING_APPROVED and EXISTING_DIMS_UPDATED both count as
        /// updated dimensions, and any other status counts only toward the total. For example,
        /// REJECTED, NEW_GENERATED, EXISTING_APPROVED and one other status give total 4, rejected
        /// 1, new 1, updated 1. Errors are only logged, with no OnError report.
        /// </summary>
        public ConnectionStatistics GetConnectionStatistics(string jsonString)
        {
            try
            {
                var model = JsonUtility.Deserialize<PredictedConnectionDataset>(jsonString);
                var connections = model?.Connections?.Values;
                if (connections == null)
                    return ConnectionStatistics.Empty;

                int total = 0, rejected = 0, newSuggestions = 0, updatedDims = 0;
                foreach (var connection in connections)
                {
                    total++;
                    switch (connection.CxStatus)
                    {
                        case ObneTixStatusEnum.REJECTED:
                            rejected++;
                            break;
                        case ObneTixStatusEnum.NEW_GENERATED:
                            newSuggestions++;
                            break;
                        case ObneTixStatusEnum.EXISTING_APPROVED:
                        case ObneTixStatusEnum.EXISTING_DIMS_UPDATED:
                            updatedDims++;
                            break;
                    }
                }

                return new ConnectionStatistics(total, rejected, newSuggestions, updatedDims);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to get connection statistics from data");
                return ConnectionStatistics.Empty;
            }
        }

        /// <summary>
        /// Runs synchronously despite returning a Task. It succeeds as soon as one connection has
        /// both its primary and secondary GUID present in the model.
        /// </summary>
        public Task<bool> ValidateJson(string jsonString, IProgress<(int Current, int Total, int Percentage, string Message)> progress = null)
        {
            try
            {
                var data = JsonUtility.Deserialize<PredictedConnectionDataset>(jsonString);
                // A null dataset or null Connections throws here and is reported as ParseData; an
                // empty set skips the loop and reports ValidationFailed.
                var connections = data.Connections.Values.ToList();
                bool found = false;

                for (int i = 0; i < connections.Count; i++)
                {
                    // Integer percent: the first of 4 connections reports (1*100)/4 = 25.
                    progress?.Report((i + 1, data.Connections.Count, ((i + 1) * 100) / data.Connections.Count, "Processing..."));


                    // A GUID not found in the model yields a null object, so that connection does
                    // not count as valid.
                    var primaryObject = _teklaModel.SelectModelObject(_teklaModel.GetIdentifierByGUID(connections[i].PrimaryGuid));
                    var secondaryObject = _teklaModel.SelectModelObject(_teklaModel.GetIdentifierByGUID(connections[i].SecondaryGuid));

                    if (primaryObject != null && secondaryObject != null)
                    {
                        found = true;
                        break;
                    }
                }

                if (found)
                {
                    return Task.FromResult(true);
                }
                else
                {
                    OnError?.Invoke(new ErrorResult(
                        ErrorType.ValidationFailed,
                        message: "No valid model objects found for the provided connections."
                    ));
                }

                return Task.FromResult(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Data validation failed");
                // Reported without a message, unlike the other failures.
                OnError?.Invoke(new ErrorResult(ErrorType.ParseData));
                return Task.FromResult(false);
            }
        }

        public string GetActiveModelName()
        {
            // Strips ".db1" from the model name, e.g. "Bridge.db1" becomes "Bridge". Not wrapped
            // in a try, so failures reach the caller.
            return _teklaModel.GetInfo().ModelName.Replace(".db1", "");
        }

        /// <summary>
        /// Counts every Beam, PolyBeam and SpiralBeam in the model synchronously and wraps the
        /// result in a completed Task.
        /// </summary>
        public Task<int> GetSteelMemberCount()
        {
            var selector = _teklaModel.GetModelObjectSelector();
            var steelMember = selector.GetAllObjectsWithType(
                typeof(Tekla.Structures.Model.Beam),
                typeof(Tekla.Structures.Model.PolyBeam),
                typeof(Tekla.Structures.Model.SpiralBeam)
            );
            return Task.FromResult(steelMember.GetSize());
        }
        public Action<string> ActiveModelChanged { get; set; }

        public async Task<bool> ImportStickModelCsv(string csvFilePath, IProgress<(int Current, string Message)> progress = null)
        {
            try
            {
                Logger.Information("Starting stick-model CSV import from {Path}", csvFilePath);
                // A false result means the handler finished but hit errors; it is reported as
                // ImportFailed and still returned as false.
                var success = await _csvPartImportHandler.ImportAsync(csvFilePath, progress);
                if (!success)
                {
                    OnError?.Invoke(new ErrorResult(
                        ErrorType.ImportFailed,
                        message: "Stick-model CSV import finished with errors. Check the log for details."
                    ));
                }
                return success;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Stick-model CSV import failed");
                OnError?.Invoke(new ErrorResult(
                    ErrorType.ImportFailed,
                    message: $"Stick-model CSV import failed: {ex.Message}"
                ));
                return false;
            }
        }

        /// <summary>
        /// Same error handling as the CSV import, but the parts come as JSON together with the
        /// project name.
        /// </summary>
        public async Task<bool> ImportStickModelFromProject(string partsJson, string projectName, IProgress<(int Current, string Message)> progress = null)
        {
            try
            {
                Logger.Information("Starting stick-model import from project '{ProjectName}'", projectName);
                var success = await _csvPartImportHandler.ImportPartsJsonAsync(partsJson, projectName, progress);
                if (!success)
                {
                    OnError?.Invoke(new ErrorResult(
                        ErrorType.ImportFailed,
                        message: "Stick-model import from project finished with errors. Check the log for details."
                    ));
                }
                return success;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Stick-model import from project failed");
                OnError?.Invoke(new ErrorResult(
                    ErrorType.ImportFailed,
                    message: $"Stick-model import from project failed: {ex.Message}"
                ));
                return false;
            }
        }
    }
}
