/*
 * Two entry points feed one pipeline: ImportAsync reads rows from a CSV file on disk, and
 * ImportPartsJsonAsync parses CSV text already held in memory. Each entry point derives a model
 * name and folder and hands the rows to CreateModelAndParts. That method creates the folder and a
 * new Tekla model, checks the connection, builds one beam per row through CreatePart and commits
 * if at least one beam was created. Progress goes both to the optional IProgress, with a
 * percentage, and to the ProgressUpdated event, as text only. Any failure before parts are built
 * reports status at 100 and returns false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ILogger = Serilog.ILogger;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using WELROVO.BIM.Core;
using Tekla.Structures.Geometry3d;
using TModel = Tekla.Structures.Model.Model;

namespace WELROVO.BIM.TeklaPlugin.Handlers
{
    /// <summary>
    /// Turns a stick-model CSV (<c>StickPartRow</c>) into a NEW Tekla model — one Beam
    /// per CSV row, with placement and end-point offsets, the source GUID/assembly/Psets
    /// stamped as UDAs, in a date-stamped model folder. The model is created via
    /// <c>ModelHandler.CreateNewSingleUserModel</c>.
    /// </summary>
    public class CsvPartImportHandler
    {
        /// <summary>
        /// Raised from inside Task.Run, so handlers run on a background thread and not on the
        /// thread that called the import method.
        /// </summary>
        public event Action<string>? ProgressUpdated;

        /// <summary>
        /// Expression-bodied, so LogProvider is asked for the logger each time this property is
        /// read.
        /// </summary>
        private static ILogger Logger => LogProvider.GetLogger(typeof(CsvPartImportHandler));

        /// <summary>
        /// Imports a stick-model CSV file. Creates a new Tekla model named after the file
        /// and stamped with today's date, next to the CSV, and imports every CSV row into it.
        /// The work runs on a background task.
        /// </summary>
        public async Task<bool> ImportAsync(string csvFilePath, IProgress<(int percent, string status)>? progress)
        {
            // The CSV read and all Tekla calls run on a thread-pool task; the awaited result is
            // the bool from CreateModelAndParts, or false when the read fails.
            return await Task.Run(() =>
            {
                progress?.Report((0, "Reading CSV..."));
                ProgressUpdated?.Invoke("Reading CSV...");

                List<StickPartRow> rows;
                try
                {
                    // Setting MissingFieldFound and HeaderValidated to null stops CsvHelper from
                    // throwing on absent columns or headers, so those properties keep their
                    // defaults. InvariantCulture fixes '.' as the decimal separator for
                    // coordinates.
                    var config = new CsvConfiguration(CultureInfo.InvariantCulture)
                    {
                        MissingFieldFound = null,
                        HeaderValidated = null,
                        TrimOptions = TrimOptions.Trim
                    };
                    // GetRecords is lazy, so ToList forces every row to be read while the reader
                    // is still open; any conversion error surfaces here and is caught below.
                    using (var reader = new StreamReader(csvFilePath))
                    using (var csv = new CsvReader(reader, config))
                        rows = csv.GetRecords<StickPartRow>().ToList();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to read stick-model CSV: {Path}", csvFilePath);
                    progress?.Report((100, $"Failed to read CSV: {ex.Message}"));
                    return false;
                }

                // For C:\data\frame.csv this gives the name "frame_" followed by the eight-digit
                // date, and the folder C:\data\frame_<date>.
                string modelName = $"{Path.GetFileNameWithoutExtension(csvFilePath)}_{DateTime.Now:yyyyMMdd}";
                // GetDirectoryName returns null for a root path; in that case the model folder
                // goes under the temp path.
                string modelFolder = Path.Combine(Path.GetDirectoryName(csvFilePath) ?? Path.GetTempPath(), modelName);
                return CreateModelAndParts(rows, modelName, modelFolder, progress);
            });
        }

        /// <summary>
        /// Imports downloaded parts CSV text as a new Tekla model dated today, in a
        /// "ObneTix Stick Models" folder under the user's documents.
        ///
        /// If the parse fails, the raw text is saved to the temp folder and its path is
        /// reported in the status, so the failing input can be inspected.
        /// </summary>
        public Task<bool> ImportPartsJsonAsync(
            string partsJson, string projectName,
            IProgress<(int percent, string status)>? progress)
        {
            return Task.Run(() =>
            {
                progress?.Report((0, "Parsing downloaded parts data..."));
                ProgressUpdated?.Invoke("Parsing downloaded parts data...");

                List<StickPartRow> rows;
                try
                {
                    // partsJson holds CSV text and is parsed as CSV, with the same column mapping
                    // as the file import.
                    rows = ParsePartsCsv(partsJson);
                }
                catch (Exception ex)
                {
                    string? dumpPath = null;
                    try
                    {
                        // A timestamp down to the second keeps successive failed downloads from
                        // overwriting each other.
                        dumpPath = Path.Combine(Path.GetTempPath(),
                            $"obnetix-parts-download-{DateTime.Now:yyyyMMdd_HHmmss}.csv");
                        File.WriteAllText(dumpPath, partsJson);
                    }
                    catch (Exception dumpEx)
                    {
                        // A failure to write the dump is only logged; the original parse error
                        // below is still the one reported.
                        Logger.Warning(dumpEx, "Failed to save the raw parts download for inspection.");
                    }

                    // Only the first 300 characters go into the log, so a large response does not
                    // flood it.
                    string preview = partsJson.Length > 300 ? partsJson.Substring(0, 300) : partsJson;
                    Logger.Error(ex,
                        "Failed to parse downloaded parts CSV for project '{ProjectName}'. Raw response saved to {DumpPath}. First 300 chars: {Preview}",
                        projectName, dumpPath ?? "(not saved)", preview);

                    string status = dumpPath != null
                        ? $"Failed to parse downloaded parts data: {ex.Message} (raw response saved to {dumpPath})"
                        : $"Failed to parse downloaded parts data: {ex.Message}";
                    progress?.Report((100, status));
                    return false;
                }

                // The project name is cleaned before it becomes a folder name, for example "A/B:
                // Tower" becomes "AB Tower" on Windows.
                string modelName = $"{SanitizeForFileName(projectName)}_{DateTime.Now:yyyyMMdd}";
                // SpecialFolder.Personal resolves to the user's Documents folder on Windows.
                string modelFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "ObneTix Stick Models",
                    modelName);
                return CreateModelAndParts(rows, modelName, modelFolder, progress);
            });
        }

        /// <summary>
        /// Parses the downloaded parts CSV with the same <see cref="CsvConfiguration"/>
        /// as <see cref="ImportAsync"/>; columns map by <c>StickPartRow</c>'s name attributes.
        /// </summary>
        private static List<StickPartRow> ParsePartsCsv(string partsCsv)
        {
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                MissingFieldFound = null,
                HeaderValidated = null,
                TrimOptions = TrimOptions.Trim
            };
            // StringReader reads the in-memory text; ToList again reads every row before the
            // reader is disposed.
            using (var reader = new StringReader(partsCsv))
            using (var csv = new CsvReader(reader, config))
                return csv.GetRecords<StickPartRow>().ToList();
        }

        private static string SanitizeForFileName(string name)
        {
            // Falls back to "StickModel" when the input is blank, and also when every character
            // was invalid, so "<>" yields "StickModel".
            if (string.IsNullOrWhiteSpace(name)) return "StickModel";
            var invalid = Path.GetInvalidFileNameChars();
            string cleaned = new string(name.Where(c => !invalid.Contains(c)).ToArray()).Trim();
            return string.IsNullOrWhiteSpace(cleaned) ? "StickModel" : cleaned;
        }

        /// <summary>
        /// Shared create/save tail for both import paths: creates the model folder and a
        /// new single-user model, inserts one part per row and commits if any part was created.
        /// </summary>
        private bool CreateModelAndParts(List<StickPartRow> rows, string modelName, string modelFolder,
            IProgress<(int percent, string status)>? progress)
        {
            // An empty row list is rejected before any folder or model is created.
            if (rows.Count == 0)
            {
                Logger.Warning("No rows to import for model '{ModelName}'", modelName);
                progress?.Report((100, "No parts to import."));
                return false;
            }

            try
            {
                // CreateDirectory does nothing if the folder already exists, so an existing folder
                // of the same name is reused.
                Directory.CreateDirectory(modelFolder);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to create model folder: {Folder}", modelFolder);
                progress?.Report((100, $"Failed to create model folder: {ex.Message}"));
                return false;
            }

            progress?.Report((5, $"Creating new Tekla model '{modelName}'..."));
            ProgressUpdated?.Invoke($"Creating new Tekla model '{modelName}'...");

            bool created;
            try
            {
                // An exception and a false return both end the import, with different log messages
                // so the two cases can be told apart.
                created = new Tekla.Structures.Model.ModelHandler()
                    .CreateNewSingleUserModel(modelName, modelFolder, "");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ModelHandler.CreateNewSingleUserModel threw for {Folder}", modelFolder);
                progress?.Report((100, $"Failed to create a new Tekla model: {ex.Message}"));
                return false;
            }

            if (!created)
            {
                Logger.Error("ModelHandler.CreateNewSingleUserModel returned false for {Folder}", modelFolder);
                progress?.Report((100, "Failed to create a new Tekla model."));
                return false;
            }

            // A fresh Model handle is taken only after the new model exists; all parts are
            // inserted and committed through it.
            var model = new TModel();
            if (!model.GetConnectionStatus())
            {
                Logger.Error("New model created, but Model.GetConnectionStatus() is false.");
                progress?.Report((100, "New model was created, but Tekla did not connect to it."));
                return false;
            }

            // A row failure is counted and logged, and the loop moves on, so one bad row does not
            // stop the others.
            int createdCount = 0, failed = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                try
                {
                    CreatePart(model, row);
                    createdCount++;
                }
                catch (Exception ex)
                {
                    failed++;
                    Logger.Warning(ex, "Failed to create part {Guid} ({Profile})", row.part_guid, row.profile);
                }
                // Maps rows onto 10–95 percent, with 100 left for the summary; with 4 rows, the
                // first gives 10 + (int)(0.25 × 85) = 31 and the last gives 95.
                int percent = 10 + (int)(((i + 1) / (double)rows.Count) * 85);
                progress?.Report((percent, $"Creating parts... ({i + 1}/{rows.Count})"));
                ProgressUpdated?.Invoke($"Creating parts... ({i + 1}/{rows.Count})");
            }

            // With no part created, nothing is committed; because rows is non-empty, failed then
            // equals rows.Count and false is returned.
            if (createdCount > 0)
                model.CommitChanges();

            string summary = $"Done — {createdCount} part(s) created" + (failed > 0 ? $", {failed} failed." : ".");
            Logger.Information("Stick model import complete: {Created} created, {Failed} failed, model at {Folder}",
                createdCount, failed, modelFolder);
            progress?.Report((100, summary));
            ProgressUpdated?.Invoke(summary);

            // Returns true only if every row succeeded; a partial import is still committed but
            // returns false.
            return failed == 0;
        }

        private static void CreatePart(TModel model, StickPartRow row)
        {
            // Only element_type "IfcColumn", in any letter case, gives a COLUMN; every other
            // value, including null, gives a BEAM.
            bool isColumn = string.Equals(row.element_type, "IfcColumn", StringComparison.OrdinalIgnoreCase);

            var beam = new Tekla.Structures.Model.Beam(
                isColumn ? Tekla.Structures.Model.Beam.BeamTypeEnum.COLUMN : Tekla.Structures.Model.Beam.BeamTypeEnum.BEAM)
            {
                StartPoint = new Point(row.start_x, row.start_y, row.start_z),
                EndPoint = new Point(row.end_x, row.end_y, row.end_z)
            };

            // For non-standard profiles with `profile_dimensions` filled in, that spelling
            // is used; otherwise `profile` is used unchanged.
            string profileSpelling = row.is_standard_profile == false
                    && !string.IsNullOrWhiteSpace(row.profile_dimensions)
                ? row.profile_dimensions!
                : row.profile;

            // A profile that cannot be set is logged with its spelling and then rethrown, so the
            // caller counts the row as failed.
            try
            {
                beam.Profile.ProfileString = profileSpelling;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to set profile '{Profile}' for part {Guid} ({Name}) — it may not exist in this model's active profile catalog (e.g. the imperial AISC catalog for US W-shapes may need enabling).", profileSpelling, row.part_guid, row.name);
                throw;
            }
            // The material string is passed through unchanged.
            beam.Material.MaterialString = row.material;

            // A blank name falls back to "COLUMN" or "BEAM" to match the beam type.
            beam.Name = string.IsNullOrWhiteSpace(row.name)
                ? (isColumn ? "COLUMN" : "BEAM")
                : row.name;

            // Unrecognised or empty position text falls back to MIDDLE for depth and plane and TOP
            // for rotation; the numeric offsets are used as given.
            beam.Position.Depth = ParseDepth(row.at_depth);
            beam.Position.DepthOffset = row.at_depth_os;
            beam.Position.Plane = ParsePlane(row.on_plane);
            beam.Position.PlaneOffset = row.on_plane_os;
            beam.Position.Rotation = ParseRotation(row.rotation);
            beam.Position.RotationOffset = row.rotation_os;

            // The start and end offsets shift the beam's ends by the row's dx/dy/dz values, on top
            // of the start and end points.
            beam.StartPointOffset = new Tekla.Structures.Model.Offset
            {
                Dx = row.start_dx, Dy = row.start_dy, Dz = row.start_dz
            };
            beam.EndPointOffset = new Tekla.Structures.Model.Offset
            {
                Dx = row.end_dx, Dy = row.end_dy, Dz = row.end_dz
            };

            // A false Insert is turned into an exception so CreateModelAndParts counts the row as
            // failed; UDAs are written only after a successful insert.
            if (!beam.Insert())
                throw new InvalidOperationException("Beam.Insert() returned false.");

            // Stamp source traceability as UDAs.
            SetTextUda(beam, "CSV_GUID", row.part_guid);
            // Empty values are skipped by SetTextUda, so rows without assembly or Psets data leave
            // those UDAs unset.
            SetTextUda(beam, "CSV_ASSEMBLY_ID", row.assembly_id);
            SetTextUda(beam, "CSV_ASSEMBLY_NAME", row.assembly_name);
            SetTextUda(beam, "CSV_PSETS", row.psets);
        }

        /// <summary>
        /// Swallows any exception from SetUserProperty, so a failed UDA write never counts the part
        /// as failed.
        /// </summary>
        private static void SetTextUda(Tekla.Structures.Model.ModelObject obj, string name, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            try { obj.SetUserProperty(name, value); }
            catch { /* a failed UDA stamp does not fail the part */ }
        }

        /// <summary>
        /// Input is trimmed and upper-cased before matching, so " front " maps to FRONT; null,
        /// empty or any other value gives MIDDLE.
        /// </summary>
        private static Tekla.Structures.Model.Position.DepthEnum ParseDepth(string? s) => (s ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "FRONT" => Tekla.Structures.Model.Position.DepthEnum.FRONT,
            "BEHIND" => Tekla.Structures.Model.Position.DepthEnum.BEHIND,
            _ => Tekla.Structures.Model.Position.DepthEnum.MIDDLE
        };

        /// <summary>
        /// Matches the same way as ParseDepth; only LEFT and RIGHT are recognised, and anything
        /// else gives MIDDLE.
        /// </summary>
        private static Tekla.Structures.Model.Position.PlaneEnum ParsePlane(string? s) => (s ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "LEFT" => Tekla.Structures.Model.Position.PlaneEnum.LEFT,
            "RIGHT" => Tekla.Structures.Model.Position.PlaneEnum.RIGHT,
            _ => Tekla.Structures.Model.Position.PlaneEnum.MIDDLE
        };

        /// <summary>
        /// Only FRONT, BACK and BELOW are recognised after trimming and upper-casing; null and
        /// every other value give TOP.
        /// </summary>
        private static Tekla.Structures.Model.Position.RotationEnum ParseRotation(string? s) => (s ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "FRONT" => Tekla.Structures.Model.Position.RotationEnum.FRONT,
            "BACK" => Tekla.Structures.Model.Position.RotationEnum.BACK,
            "BELOW" => Tekla.Structures.Model.Position.RotationEnum.BELOW,
            _ => Tekla.Structures.Model.Position.RotationEnum.TOP
        };
    }
}
