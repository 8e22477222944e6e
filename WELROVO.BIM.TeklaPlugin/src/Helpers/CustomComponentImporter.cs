using System;
using System.IO;
using System.Reflection;
using WELROVO.BIM.Core;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Model;
using ILogger = Serilog.ILogger;
using TeklaCatalogHandler = Tekla.Structures.Catalogs.CatalogHandler;

namespace WELROVO.BIM.TeklaPlugin.Helpers
{
    /// <summary>
    /// Imports the ObneTix custom component (a single <c>.uel</c> bundled in the
    /// plugin folder) into the open model's Tekla component catalog.
    ///
    /// Does nothing if no model is open, if the bundled file is missing, or if the import
    /// fails; failures are only logged.
    /// </summary>
    public static class CustomComponentImporter
    {
        private const string UelFileName = "ObneTix Unpredicted Connection.uel";

        /// <summary>
        /// Runs synchronously on the caller's thread and never throws; every failure path ends in a
        /// log entry or a silent return.
        /// </summary>
        public static void EnsureImported(Model model)
        {
            ILogger logger = LogProvider.GetLogger(typeof(CustomComponentImporter));
            try
            {
                // A null or disconnected model ends the call before any file or catalog access,
                // with nothing logged.
                if (model == null || !model.GetConnectionStatus()) return;

                string? folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(folder)) return;

                string uelPath = Path.Combine(folder, UelFileName);
                if (!File.Exists(uelPath))
                {
                    logger.Warning($"ObneTix custom component '{UelFileName}' not found beside the plugin at '{folder}'.");
                    return;
                }

                // The catalog import is given the plugin folder with a trailing separator, not the
                // .uel file path, so every component set in that folder is offered for import.
                string itemPath = folder + Path.DirectorySeparatorChar;
                var catalog = new TeklaCatalogHandler();
                // The catalog handler keeps its own connection, separate from the model's, so it
                // is checked again here.
                if (!catalog.GetConnectionStatus())
                {
                    logger.Warning("CatalogHandler is not connected; skipping custom component import.");
                    return;
                }

                // ImportCustomComponentItems(String) imports the .uel component set from the
                // folder path.
                bool imported = catalog.ImportCustomComponentItems(itemPath);
                if (imported)
                    logger.Information($"Imported custom component(s) from '{itemPath}' into the model component catalog.");
                else
                    logger.Warning($"CatalogHandler.ImportCustomComponentItems returned false for folder '{itemPath}'.");
            }
            catch (Exception ex)
            {
                // Never block the caller on a component-catalog import failure.
                logger.Warning("Failed to import ObneTix custom component into the model catalog: " + ex.Message);
            }
        }
    }
}
