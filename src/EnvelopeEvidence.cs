using Newtonsoft.Json;
using System.Collections.Generic;

namespace BrariVia
{
    public sealed class EnvelopeSource
    {
        [JsonProperty("document_id")]
        public string DocumentId { get; set; }
        [JsonProperty("element_unique_id")]
        public string ElementUniqueId { get; set; }
        [JsonProperty("element_id")]
        public string ElementId { get; set; }
        [JsonProperty("type_name")]
        public string TypeName { get; set; }
        [JsonProperty("family_name")]
        public string FamilyName { get; set; }
        [JsonProperty("construction_signature")]
        public string ConstructionSignature { get; set; }
        [JsonProperty("link_instance_path")]
        public List<EnvelopeLinkOccurrence> LinkInstancePath { get; set; } =
            new List<EnvelopeLinkOccurrence>();
        /// <summary>Retained only for legacy audit display. Never used for identity.</summary>
        [JsonProperty("legacy_link_name")]
        public string LegacyLinkName { get; set; } = "";
        [JsonProperty("contributed_area_ft2")]
        public double ContributedArea { get; set; }
        [JsonIgnore]
        public string Identity =>
            DocumentId + "|" + JsonConvert.SerializeObject(LinkInstancePath) + "|" + ElementUniqueId;
    }

    public sealed class EnvelopeOpeningPiece
    {
        public HvacOpening Opening { get; set; }
        public string AssemblyKey { get; set; }
        public EnvelopeSource Source { get; set; }
        public OpeningPolygonGeometry Geometry { get; set; }
    }

    public sealed class EnvelopePiece
    {
        public HvacSurface Surface { get; set; }
        public EnvelopeGeometry Geometry { get; set; }
        public EnvelopeSource Source { get; set; }
        public string ConstructionSignature { get; set; }
        public List<EnvelopeOpeningPiece> Openings { get; set; } = new List<EnvelopeOpeningPiece>();
        public string FallbackReason { get; set; }
    }

    public sealed class AdjacentWallFaceEvidence
    {
        public string PhaseUniqueId { get; set; }
        public string SourceIdentity { get; set; }
        public EnvelopeGeometry Geometry { get; set; }
    }

    internal sealed class EnvelopeWireEvidence
    {
        public string SourceIdentity { get; set; }
        public EnvelopeGeometry Geometry { get; set; }
    }

    public sealed class BoundaryDiagnosticSource
    {
        [JsonProperty("document_id")]
        public string DocumentId { get; set; }

        [JsonProperty("element_unique_id")]
        public string ElementUniqueId { get; set; }

        [JsonProperty("element_id")]
        public string ElementId { get; set; }

        [JsonProperty("link_instance_path")]
        public List<EnvelopeLinkOccurrence> LinkInstancePath { get; set; } =
            new List<EnvelopeLinkOccurrence>();
    }

    public sealed class BoundaryDiagnostic
    {
        [JsonProperty("diagnostic_id")]
        public string DiagnosticId { get; set; }

        /// <summary>Stable first-level category, kept separate from the
        /// measurement status and the human-readable reason.</summary>
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }

        [JsonProperty("area_basis")]
        public string AreaBasis { get; set; } = "UNKNOWN";

        [JsonProperty("measurement_status")]
        public string MeasurementStatus { get; set; }

        [JsonProperty("area_ft2", NullValueHandling = NullValueHandling.Ignore)]
        public double? AreaFt2 { get; set; }

        [JsonProperty("frame", NullValueHandling = NullValueHandling.Ignore)]
        public EnvelopeGeometry Frame { get; set; }

        [JsonProperty("related_parent_sources")]
        public List<BoundaryDiagnosticSource> RelatedParentSources { get; set; } =
            new List<BoundaryDiagnosticSource>();

        [JsonProperty("occurrence_count")]
        public int OccurrenceCount { get; set; } = 1;
    }

    public sealed class MissingBoundaryObservation
    {
        public string Kind { get; set; } = "UNKNOWN";
        public string Reason { get; set; } = "Boundary provenance is unavailable";
        public double AreaFt2 { get; set; }
        public double ElevationFt { get; set; }
        public EnvelopeGeometry MeasuredFrame { get; set; }
        public EnvelopeGeometry ExcessFrame { get; set; }
        public List<EnvelopePolygon> Polygons { get; set; } = new List<EnvelopePolygon>();
        public string DiagnosticCode { get; set; } = "BOUNDARY_SOURCE_UNAVAILABLE";
        public string DiagnosticAreaBasis { get; set; } = "UNKNOWN";
        public List<EnvelopeSource> RelatedParentSources { get; set; } =
            new List<EnvelopeSource>();
    }
}
