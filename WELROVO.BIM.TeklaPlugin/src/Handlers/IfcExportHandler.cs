/*
 * Exports the connected Tekla model to an IFC4 file in the temp folder, using a property-set
 * configuration file bundled beside the plugin assembly. The export runs on a background task and
 * reports progress through both IProgress and ProgressUpdated. The caller gets the file path on
 * success, or an empty string on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ILogger = Serilog.ILogger;
using System.Threading.Tasks;
using Tekla.Structures.Model.Operations;
using WELROVO.BIM.Core.Core;
using WELROVO.BIM.Core;
using WELROVO.BIM.Core.Api;
using WELROVO.BIM.Core.Utility;

namespace WELROVO.BIM.TeklaPlugin.Handlers
{
    public class IfcExportHandler
    {
        /// <summary>
        /// The model handle used for the connection check, the export call and the commit; it is
        /// supplied by the caller and never replaced.
        /// </summary>
        private Tekla.Structures.Model.Model _model;

        public IfcExportHandler(Tekla.Structures.Model.Model model)
        {
            _model = model;
        }

        public event Action<string> ProgressUpdated;
        private static ILogger Logger => LogProvider.GetLogger(typeof(IfcExportHandler));

        public async Task<string> ExportIfc(IProgress<(int percent, string status)>? progress, IfcExportOptions ifcExportOptions)
        {
            // A new GUID for each call gives every export its own file, so repeated exports do not
            // overwrite each other.
            string ifcFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".ifc");
            Console.WriteLine(ifcFilePath);

            // Report progress
            progress?.Report((0, "Processing..."));
            ProgressUpdated?.Invoke("Processing...");

            bool success = await Task.Run(() =>
            {
                try
                {
                    // The extra 10 percent step is reported only when ExportType is EntireModel.
                    if (ifcExportOptions.ExportType == IfcExportTypeEnum.EntireModel)
                    {
                        progress?.Report((10, "Processing..."));
                        ProgressUpdated?.Invoke("Processing...");
                    }
                    progress?.Report((30, "Processing..."));
                    ProgressUpdated?.Invoke("Processing...");

                    // An unconnected model returns false, which the caller sees as an empty string
                    // and an "IFC export failed." status.
                    if (!_model.GetConnectionStatus()) return false;

                    string executablePath = Assembly.GetExecutingAssembly().Location;
                    // IFCExportPsets.xml is looked up in the folder of the executing assembly and
                    // passed as the only property-set file.
                    string ifcFileName = Path.Combine(Path.GetDirectoryName(executablePath) ?? string.Empty, "IFCExportPsets.xml");

                    // Exports the whole model using the reference view and the original origin as
                    // the base point. Grids are included and location comes from the organizer;
                    // spaces, welds, bolts, rebars and flat-beams-as-plates are left out.
                    bool result = Operation.CreateIFC4ExportFromAll(ifcFilePath,
                                                            Operation.IFCExportViewTypeEnum.PEB_REPORT_VIEW,
                                                            new List<string> { ifcFileName },
                                                            Operation.ExportBasePoint.ORIGIN_IN_THE_ORIGINAL_POINT,
                                                            "__Name__", "standard",
                                                            new Operation.IFCExportFlags
                                                            {
                                                                IsSpacesEnabled = false,
                                                                IsGridsEnabled = true,
                                                                IsWeldsEnabled = false,
                                                                IsBoltsEnabled = false,
                                                                IsRebarsEnabled = false,
                                                                IsFlatBeamsAsPlates = false,
                                                                IsLocationFromOrganizer = true
                                                            },
                                                            "");
                    _model.CommitChanges();
                    return result;
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and turned into false, so no exception escapes to the
                    // caller.
                    Logger.Error(ex, "IFC export failed");
                    return false;
                }
            });

            // Report completion
            if (success)
            {
                progress?.Report((100, "IFC export complete."));
                ProgressUpdated?.Invoke("IFC export complete.");
                return  ifcFilePath;
            }
            else
            {
                Logger.Error("IFC export returned false");
                progress?.Report((100, "IFC export failed."));
                ProgressUpdated?.Invoke("IFC export failed.");
                // An empty string is the failure signal; callers must check it before using the
                // path.
                return string.Empty;
            }
        }


    }
}
