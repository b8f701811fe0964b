/*
 * Plain data types for an HVAC space export, serialized with Newtonsoft.Json. An HvacSpace holds
 * HvacSurface entries; each surface can carry openings, source elements and a layer stack.
 * Internal properties, including BoundaryElementKey, are not serialized under Newtonsoft's default
 * settings, since it writes only public members; JsonIgnore marks two of them as well. Unit
 * strings and several lists start empty, while Openings, RevitLayerStack, Surfaces and the
 * geometry properties start null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BrariVia
{
    public class HvacZone
    {
        public string Name { get; set; }
    }

    public class HvacLayer
    {
        public int Index { get; set; }
        public string Function { get; set; }
        public string MaterialName { get; set; }
        public double ThicknessFt { get; set; }
        /// <summary>
        /// Both thicknesses are stored; nothing here keeps them consistent, so 0.5 ft and 6 in must
        /// be set together by the producer.
        /// </summary>
        public double ThicknessIn { get; set; }
        /// <summary>
        /// Nullable values are absent until set and serialize as JSON null under default settings.
        /// </summary>
        public double? ThermalConductivity { get; set; }
        public double? ThermalResistance { get; set; }
        /// <summary>
        /// Defaults to "" so a missing unit serializes as an empty string, not null.
        /// </summary>
        public string ThermalResistanceUnit { get; set; } = "";
    }

    public class HvacOpening
    {
        public OpeningPolygonGeometry GeometryData { get; set; }
        public string OpeningType { get; set; }
        public string Name { get; set; }
        public double AreaFt2 { get; set; }
        public double? UValue { get; set; }
        public double? Shgc { get; set; }
        public double? VisibleTransmittance { get; set; }
        public string RevitFamilyName { get; set; }
        public string RevitTypeName { get; set; }
        public string RevitElementId { get; set; }
        public string RevitElementUniqueId { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// Starts as an empty list, so it serializes as [] when no source is added.
        /// </summary>
        public List<EnvelopeSource> SourceElements { get; set; } = new List<EnvelopeSource>();
        public string OpeningKey { get; set; } = "";
        public string UValueUnit { get; set; } = "";
    }

    public class HvacSurface
    {
        public int NormalizationVersion { get; set; }
        public EnvelopeGeometry GeometryData { get; set; }
        public string SurfaceKey { get; set; }
        /// <summary>
        /// Internal, so it stays out of the JSON unless serializer settings include non-public
        /// members.
        /// </summary>
        internal string BoundaryElementKey { get; set; }
        public string SurfaceType { get; set; }
        public string Orientation { get; set; }
        public string Name { get; set; }
        public double AreaFt2 { get; set; }
        public double? UValue { get; set; }
        public string BoundaryCondition { get; set; }
        public string AreaBasis { get; set; } = "";
        public string BoundarySource { get; set; }
        public string OpeningScope { get; set; } = "";
        public string RevitSurfaceTypeName { get; set; }
        public string RevitConstructionName { get; set; }
        public string RevitElementId { get; set; }
        public string RevitElementUniqueId { get; set; }
        public string RevitLinkName { get; set; }
        public List<EnvelopeSource> SourceElements { get; set; } = new List<EnvelopeSource>();
        /// <summary>
        /// JsonIgnore keeps this working set out of the output even if non-public members are
        /// serialized.
        /// </summary>
        [JsonIgnore]
        internal HashSet<string> BoundaryElementKeys { get; set; } = new HashSet<string>();
        public List<string> NormalizationIssues { get; set; } = new List<string>();
        public List<HvacLayer> RevitLayerStack { get; set; }
        public double? RevitUValueParam { get; set; }
        public double? RevitUValueEstimated { get; set; }
        public string UValueSource { get; set; }
        public string Notes { get; set; }
        public string UValueUnit { get; set; } = "";
        /// <summary>
        /// Null unless assigned, and then serialized as JSON null rather than [].
        /// </summary>
        public List<HvacOpening> Openings { get; set; }
        /// <summary>
        /// Measured wire evidence used while building the surface; never written to the JSON.
        /// </summary>
        [JsonIgnore]
        internal List<EnvelopeWireEvidence> MeasuredWires { get; set; } = new List<EnvelopeWireEvidence>();
    }

    public class HvacSpace
    {
        public HvacSpaceGeometry Geometry { get; set; }
        public string SpaceElementId { get; set; }
        public string SpaceUniqueId { get; set; }
        public string LevelElementId { get; set; }
        public string LevelName { get; set; }
        public string PhaseName { get; set; }
        public string CreatedPhaseName { get; set; }
        public string DemolishedPhaseName { get; set; }
        public string Department { get; set; }
        /// <summary>
        /// Free-form key/value data, written as a JSON object with whatever value types it holds.
        /// </summary>
        public Dictionary<string, object> IdentitySource { get; set; }
        public string SyncStatus { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public string InternalNumber { get; set; }
        public double Area { get; set; }
        public double Volume { get; set; }
        public double Height { get; set; }
        public string ZoneName { get; set; }
        /// <summary>
        /// Null until assigned; consumers must handle a space that has no surface list.
        /// </summary>
        public List<HvacSurface> Surfaces { get; set; }
    }
}
