// Stand-in for Tekla Structures' Open API (namespace Tekla.Structures.Model.Operations): only the
// IFC export that the plug-in calls, writing a plain IFC text file. Not Tekla's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Tekla.Structures.Model.Operations
{
    public static class Operation
    {
        public enum IFCExportViewTypeEnum
        {
            PEB_REPORT_VIEW,
        }

        public enum ExportBasePoint
        {
            ORIGIN_IN_THE_ORIGINAL_POINT,
        }

        /// <summary>What the export includes; the stand-in writes parts only, whatever is set.</summary>
        public class IFCExportFlags
        {
            public bool IsSpacesEnabled { get; set; }
            public bool IsGridsEnabled { get; set; }
            public bool IsWeldsEnabled { get; set; }
            public bool IsBoltsEnabled { get; set; }
            public bool IsRebarsEnabled { get; set; }
            public bool IsFlatBeamsAsPlates { get; set; }
            public bool IsLocationFromOrganizer { get; set; }
        }

        /// <summary>
        /// Writes an IFC4 text file at <paramref name="outputPath"/> with one entity line per part of
        /// the open model; false while no model is open.
        /// </summary>
        public static bool CreateIFC4ExportFromAll(string outputPath, IFCExportViewTypeEnum viewType, List<string> propertySetFiles,
            ExportBasePoint basePoint, string nameAttribute, string settingsName, IFCExportFlags flags, string basePointGuid)
        {
            var model = OpenModel.Current;
            if (model == null) return false;

            var lines = new List<string>
            {
                "ISO-10303-21;",
                "HEADER;",
                $"FILE_DESCRIPTION(('ViewDefinition [{viewType}]'),'2;1');",
                $"FILE_NAME('{Path.GetFileName(outputPath)}','{DateTime.Now:s}',(''),(''),'','','');",
                "FILE_SCHEMA(('IFC4'));",
                "ENDSEC;",
                "DATA;",
            };
            int entity = 0;
            foreach (var part in model.Objects.Values.Where(o => !(o is Connection)))
            {
                var beam = part as Beam;
                string type = beam?.BeamType == Beam.BeamTypeEnum.COLUMN ? "IFCCOLUMN" : "IFCBEAM";
                string name = (beam?.Name ?? string.Empty).Replace("'", "''");
                lines.Add($"#{++entity}={type}('{part.Identifier.GUID}',$,'{name}',$,$,$,$,$,$);");
            }
            lines.Add("ENDSEC;");
            lines.Add("END-ISO-10303-21;");
            File.WriteAllLines(outputPath, lines);
            return true;
        }
    }
}
