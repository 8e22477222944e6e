using System;
using System.IO;
using System.Reflection;
using WELROVO.BIM.Core;
using Tekla.Structures.Model;
using ILogger = Serilog.ILogger;

namespace WELROVO.BIM.TeklaPlugin.Helpers
{
    /// <summary>
    /// Deploys the bundled <c>objects_ObneTix.inp</c> UDA definition into the open
    /// Tekla model's own folder, so you don't have to copy it there by hand.
    /// An existing copy in the model folder is left untouched; the UDAs load on the
    /// next model open.
    ///
    /// Does nothing if no model is open.
    /// </summary>
    public static class UdaDefinitionDeployer
    {
        private const string InpFileName = "objects_ObneTix.inp";

        /// <summary>
        /// Copy-once rule: an existing file in the model folder is never overwritten, so edits made
        /// there survive, but a newer bundled version never replaces it.
        /// </summary>
        public static void EnsureInModelFolder(Model model)
        {
            ILogger logger = LogProvider.GetLogger(typeof(UdaDefinitionDeployer));
            try
            {
                if (model == null || !model.GetConnectionStatus()) return;

                string? pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // GetInfo is only reached after the connection check above, so ModelPath is read
                // from a live model.
                string modelPath = model.GetInfo().ModelPath;
                if (string.IsNullOrEmpty(pluginFolder) || string.IsNullOrEmpty(modelPath)) return;

                string source = Path.Combine(pluginFolder, InpFileName);
                if (!File.Exists(source))
                {
                    logger.Warning(
                        $"ObneTix UDA definition '{InpFileName}' not found beside the plugin at '{pluginFolder}'.");
                    return;
                }

                string dest = Path.Combine(modelPath, InpFileName);
                // Returning here without logging means repeated calls on the same model are silent
                // no-ops.
                if (File.Exists(dest)) return;

                // File.Copy without overwrite throws if the file appears between the check and the
                // copy; the catch below turns that into a warning.
                File.Copy(source, dest);
                logger.Information(
                    $"Deployed '{InpFileName}' to model folder '{modelPath}'. ObneTix UDAs load on next model open.");
            }
            catch (Exception ex)
            {
                // Never block the caller on a UDA-definition deploy failure.
                logger.Warning("Failed to deploy ObneTix UDA definition to model folder: " + ex.Message);
            }
        }
    }
}
