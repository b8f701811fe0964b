/*
 * Models one room's boundary data as JSON objects that Newtonsoft.Json reads and writes under
 * snake_case keys. A geometry record holds placement, heights and ceiling details, and owns flat
 * lists of loops and segments that are linked by matching loop index rather than by nesting.
 * Several segment properties are marked JsonIgnore, so they exist only in memory.
 * DjangoRoomGeometry.From turns an existing record into its subclass for a separate payload.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BrariVia
{
    /// <summary>
    /// Boundary schema v1: room placement, heights, boundary loops and segments.
    /// </summary>
    public class HvacSpaceGeometry
    {
        /// <summary>
        /// Starts at 1 on a newly built object; on deserialization a schema_version value present
        /// in the JSON replaces it, and a missing key leaves the 1.
        /// </summary>
        [JsonProperty("schema_version")] public int SchemaVersion { get; set; } = 1;
        [JsonProperty("origin_x_ft")] public double OriginXFt { get; set; }
        [JsonProperty("origin_y_ft")] public double OriginYFt { get; set; }
        [JsonProperty("floor_elevation_ft")] public double FloorElevationFt { get; set; }
        [JsonProperty("project_north_angle_rad")] public double ProjectNorthAngleRad { get; set; }
        [JsonProperty("revit_area_ft2")] public double RevitAreaFt2 { get; set; }
        [JsonProperty("structural_height_ft")] public double StructuralHeightFt { get; set; }
        [JsonProperty("structural_height_source")] public string StructuralHeightSource { get; set; }
        [JsonProperty("ceiling_height_ft")] public double CeilingHeightFt { get; set; }
        [JsonProperty("ceiling_height_source")] public string CeilingHeightSource { get; set; }
        [JsonProperty("ceiling_type_name")] public string CeilingTypeName { get; set; } = "";
        [JsonProperty("ceiling_type_looks_act")] public bool CeilingTypeLooksAct { get; set; }
        [JsonProperty("revit_ceiling_element_id")] public string RevitCeilingElementId { get; set; } = "";

        /// <summary>
        /// Initialized empty so a new object writes [] rather than null, though JSON that
        /// explicitly holds null for these keys still sets them to null.
        /// </summary>
        [JsonProperty("loops")] public List<HvacBoundaryLoop> Loops { get; set; } = new();
        [JsonProperty("segments")] public List<HvacBoundarySegment> Segments { get; set; } = new();
        [JsonProperty("warnings")] public List<string> Warnings { get; set; } = new();
        /// <summary>
        /// Both diagnostics properties have no initializer and stay null until set;
        /// NullValueHandling.Ignore then leaves their keys out of the JSON entirely.
        /// </summary>
        [JsonProperty("boundary_diagnostics_version", NullValueHandling = NullValueHandling.Ignore)]
        public int? BoundaryDiagnosticsVersion { get; set; }
        [JsonProperty("boundary_diagnostics", NullValueHandling = NullValueHandling.Ignore)]
        public List<BoundaryDiagnostic> BoundaryDiagnostics { get; set; }
    }

    public class HvacBoundaryLoop
    {
        /// <summary>
        /// Segments point back to their loop through an equal LoopIndex value, not by being nested
        /// inside the loop.
        /// </summary>
        [JsonProperty("loop_index")] public int LoopIndex { get; set; }
        [JsonProperty("is_outer")] public bool IsOuter { get; set; }
        [JsonProperty("signed_area_ft2")] public double SignedAreaFt2 { get; set; }
        [JsonProperty("vertices")] public List<double[]> Vertices { get; set; } = new();
    }

    public class HvacBoundarySegment
    {
        [JsonProperty("loop_index")] public int LoopIndex { get; set; }
        [JsonProperty("segment_index")] public int SegmentIndex { get; set; }

        [JsonProperty("surface_key")] public string SurfaceKey { get; set; } = "";

        /// <summary>
        /// Remains UNRESOLVED unless something assigns another match value.
        /// </summary>
        [JsonProperty("surface_match")] public string SurfaceMatch { get; set; } = "UNRESOLVED";

        [JsonProperty("curve_type")] public string CurveType { get; set; } = "LINE";
        /// <summary>
        /// Null by default and omitted from the JSON while null, so only segments given a radius
        /// carry arc_radius_ft.
        /// </summary>
        [JsonProperty("arc_radius_ft", NullValueHandling = NullValueHandling.Ignore)]
        public double? ArcRadiusFt { get; set; }
        [JsonProperty("azimuth_deg")] public double AzimuthDeg { get; set; }
        [JsonProperty("is_exterior")] public bool IsExterior { get; set; }
        [JsonProperty("orientation")] public string Orientation { get; set; } = "";
        /// <summary>
        /// Revit host id, or <c>""</c> when unknown.
        /// </summary>
        [JsonProperty("revit_element_id")] public string RevitElementId { get; set; } = "";

        /// <summary>
        /// JsonIgnore keeps this key, BoundarySourceIdentity, ElementResolved and
        /// AdiabaticWithoutSurface out of the JSON, so their values are lost on a serialize and
        /// deserialize round trip.
        /// </summary>
        [JsonIgnore] public string BoundaryElementKey { get; set; } = "";
        [JsonIgnore] internal string BoundarySourceIdentity { get; set; } = "";

        /// <summary>
        /// Not serialized.
        /// </summary>
        [JsonIgnore] public bool ElementResolved { get; set; }

        [JsonIgnore] public bool AdiabaticWithoutSurface { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, but every field here is a value type, nullable
        /// double or string, so the copy shares no mutable state with the source.
        /// </summary>
        public HvacBoundarySegment Copy()
        {
            return (HvacBoundarySegment)MemberwiseClone();
        }
    }

    /// <summary>
    /// Django adapter payload, derived from <c>HvacSpaceGeometry</c>.
    /// </summary>
    public class DjangoRoomGeometry : HvacSpaceGeometry
    {
        /// <summary>
        /// Returns null for null input. Scalar values are copied, but Loops, Segments, Warnings and
        /// BoundaryDiagnostics are assigned by reference, so both objects share those lists and a
        /// change made through one shows in the other.
        /// </summary>
        internal static DjangoRoomGeometry From(HvacSpaceGeometry value)
        {
            return value == null ? null : new DjangoRoomGeometry
            {
                SchemaVersion = value.SchemaVersion,
                OriginXFt = value.OriginXFt,
                OriginYFt = value.OriginYFt,
                FloorElevationFt = value.FloorElevationFt,
                ProjectNorthAngleRad = value.ProjectNorthAngleRad,
                RevitAreaFt2 = value.RevitAreaFt2,
                StructuralHeightFt = value.StructuralHeightFt,
                StructuralHeightSource = value.StructuralHeightSource,
                CeilingHeightFt = value.CeilingHeightFt,
                CeilingHeightSource = value.CeilingHeightSource,
                CeilingTypeName = value.CeilingTypeName,
                CeilingTypeLooksAct = value.CeilingTypeLooksAct,
                RevitCeilingElementId = value.RevitCeilingElementId,
                Loops = value.Loops,
                Segments = value.Segments,
                Warnings = value.Warnings,
                BoundaryDiagnosticsVersion = value.BoundaryDiagnosticsVersion,
                BoundaryDiagnostics = value.BoundaryDiagnostics
            };
        }
    }
}
