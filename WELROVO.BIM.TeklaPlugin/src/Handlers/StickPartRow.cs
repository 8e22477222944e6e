/*
 * Holds one structural part as a flat set of settable properties with no behavior, so other code
 * fills and reads it. Under #nullable disable, unset strings are null without warnings, and the
 * nullable value types stay null until assigned.
 */
#nullable disable
using TS = Tekla.Structures;
using TSM = Tekla.Structures.Model;

namespace WELROVO.BIM.TeklaPlugin.Handlers
{
    /// <summary>
    /// One StructuralPart row as a flat property bag.
    /// </summary>
    public class StickPartRow
    {
        // ────────── Identity ──────────
        public string part_guid { get; set; }
        public string name { get; set; }
        public string element_type { get; set; }
        public string profile { get; set; }
        public string profile_type { get; set; }
        /// <summary>
        /// Three states: null means the flag was never set, which is distinct from false.
        /// </summary>
        public bool? is_standard_profile { get; set; }
        public string profile_dimensions { get; set; }
        public string cardinal_point { get; set; }

        // ────────── Material ──────────
        public string material { get; set; }
        public string material_type { get; set; }
        /// <summary>
        /// Quantities are nullable, so an unknown length, area or weight reads null rather than 0.
        /// </summary>
        public double? net_length { get; set; }
        public double? net_surface_area { get; set; }
        public double? gross_weight { get; set; }
        public double? net_weight { get; set; }
        public int? stud_count { get; set; }
        public bool? is_temporary { get; set; }

        // Surface treatment codes
        public string clean { get; set; }
        public string paint { get; set; }
        public string finish { get; set; }

        // ────────── Geometry ──────────
        // Line endpoints.
        public double start_x { get; set; }
        /// <summary>
        /// Endpoint coordinates are plain doubles, so an unassigned coordinate reads 0 and cannot
        /// be told from a real zero.
        /// </summary>
        public double start_y { get; set; }
        public double start_z { get; set; }
        public double end_x { get; set; }
        public double end_y { get; set; }
        public double end_z { get; set; }

        public string at_depth { get; set; }
        /// <summary>
        /// The string settings at_depth, on_plane and rotation each pair with a non-nullable double
        /// that reads 0 when not assigned.
        /// </summary>
        public double at_depth_os { get; set; }
        public string on_plane { get; set; }
        public double on_plane_os { get; set; }

        public double? proj_rot { get; set; }

        public string rotation { get; set; }
        public double rotation_os { get; set; }

        public string orientation { get; set; }
        public double? tilt_angle { get; set; }

        public double? slope { get; set; }
        public double? camber { get; set; }

        public string rolled { get; set; }

        // Offsets at each end of the part.
        public double start_dx { get; set; }
        /// <summary>
        /// End offsets are non-nullable and default to 0 when never set.
        /// </summary>
        public double end_dx { get; set; }
        public double start_dy { get; set; }
        public double end_dy { get; set; }
        public double start_dz { get; set; }
        public double end_dz { get; set; }

        public string geometry_type { get; set; }

        // ────────── Assembly grouping ──────────
        public string assembly_id { get; set; }
        public string assembly_name { get; set; }
        /// <summary>
        /// Nullable, so a part with no grouping information leaves this null instead of false.
        /// </summary>
        public bool? is_assemble { get; set; }

        // ────────── Property sets ──────────
        public string psets { get; set; }
    }
}
