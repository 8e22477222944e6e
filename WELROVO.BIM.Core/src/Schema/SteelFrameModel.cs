/*
 * Holds one steel frame part read from CSV: its identifiers, profile and material, start and end
 * coordinates, placement settings with their offsets, and per-end dx/dy/dz values.
 * SteelFrameModelMap ties each property except SchemaVersion to a snake_case header. The map takes
 * effect only once it is registered with a CsvHelper reader's context before records are read.
 */
using CsvHelper.Configuration;


namespace WELROVO.BIM.Core.Schema
{
    public class SteelFrameModel
    {
        /// <summary>
        /// Text properties start as empty strings rather than null, so ToString and other callers
        /// see no null text unless one is assigned.
        /// </summary>
        public string PartGuid { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Profile { get; set; } = string.Empty;
        public string ProfileType { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
        public string MaterialType { get; set; } = string.Empty;
        public double StartX { get; set; }
        public double StartY { get; set; }
        public double StartZ { get; set; }
        public double EndX { get; set; }
        public double EndY { get; set; }
        public double EndZ { get; set; }
        public string AtDepth { get; set; } = string.Empty;
        public double AtDepthOffset { get; set; }
        public string OnPlane { get; set; } = string.Empty;
        public double OnPlaneOffset { get; set; }
        public double ProjectRotation { get; set; }
        public string Rotation { get; set; } = string.Empty;
        public double RotationOffset { get; set; }
        public double StartDx { get; set; }
        public double EndDx { get; set; }
        public double StartDy { get; set; }
        public double EndDy { get; set; }
        public double StartDz { get; set; }
        public double EndDz { get; set; }
        /// <summary>
        /// SchemaVersion has no entry in the map, so rows read through SteelFrameModelMap keep this
        /// default of 1.0.0.
        /// </summary>
        public string SchemaVersion { get; set; } = "1.0.0";

        /// <summary>
        /// Summarises only identity, material, profile, endpoints and schema version; placement,
        /// rotation and dx/dy/dz fields are left out.
        /// </summary>
        public override string ToString()
        {
            return $"Part '{Name}' [{PartGuid}] - Material: {Material}, Profile: {Profile}, " +
                   $"Start: ({StartX}, {StartY}, {StartZ}), End: ({EndX}, {EndY}, {EndZ}), " +
                   $"SchemaVersion: {SchemaVersion}";
        }
    }

    /// <summary>
    /// Header names must match the CSV exactly as written here, so start_x populates StartX.
    /// </summary>
    public sealed class SteelFrameModelMap : ClassMap<SteelFrameModel>
    {
        public SteelFrameModelMap()
        {
            Map(m => m.PartGuid).Name("part_guid");
            Map(m => m.Name).Name("name");
            Map(m => m.Profile).Name("profile");
            Map(m => m.ProfileType).Name("profile_type");
            Map(m => m.Material).Name("material");
            Map(m => m.MaterialType).Name("material_type");
            Map(m => m.StartX).Name("start_x");
            Map(m => m.StartY).Name("start_y");
            Map(m => m.StartZ).Name("start_z");
            Map(m => m.EndX).Name("end_x");
            Map(m => m.EndY).Name("end_y");
            Map(m => m.EndZ).Name("end_z");
            Map(m => m.AtDepth).Name("at_depth");
            // Headers ending in _os feed the matching Offset properties, and proj_rot feeds
            // ProjectRotation.
            Map(m => m.AtDepthOffset).Name("at_depth_os");
            Map(m => m.OnPlane).Name("on_plane");
            Map(m => m.OnPlaneOffset).Name("on_plane_os");
            Map(m => m.ProjectRotation).Name("proj_rot");
            Map(m => m.Rotation).Name("rotation");
            Map(m => m.RotationOffset).Name("rotation_os");
            Map(m => m.StartDx).Name("start_dx");
            Map(m => m.EndDx).Name("end_dx");
            Map(m => m.StartDy).Name("start_dy");
            Map(m => m.EndDy).Name("end_dy");
            Map(m => m.StartDz).Name("start_dz");
            Map(m => m.EndDz).Name("end_dz");
        }
    }
}
