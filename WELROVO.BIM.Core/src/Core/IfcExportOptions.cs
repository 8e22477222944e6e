namespace WELROVO.BIM.Core.Core
{
    /// <summary>What an IFC export covers.</summary>
    public enum IfcExportTypeEnum
    {
        EntireModel,
    }

    /// <summary>Options of an IFC export.</summary>
    public class IfcExportOptions
    {
        public IfcExportTypeEnum ExportType { get; set; }
    }
}
