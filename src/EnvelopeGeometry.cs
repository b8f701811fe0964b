using System.Collections.Generic;
using Newtonsoft.Json;

namespace BrariVia;

/// <summary>
/// Each point is a bare double array whose length is never checked; Outer and Holes start empty, so
/// a missing JSON key gives an empty list, not null.
/// </summary>
public sealed class EnvelopePolygon
{
    [JsonProperty("outer")]
    public List<double[]> Outer { get; set; } = new();

    [JsonProperty("holes")]
    public List<List<double[]>> Holes { get; set; } = new();
}

/// <summary>
/// Origin, Normal and both axes have no defaults, so they stay null when their JSON keys are
/// absent.
/// </summary>
public sealed class EnvelopeGeometry
{
    [JsonProperty("origin_ft")]
    public double[] Origin { get; set; }

    [JsonProperty("normal")]
    public double[] Normal { get; set; }

    [JsonProperty("axis_u")]
    public double[] AxisU { get; set; }

    [JsonProperty("axis_v")]
    public double[] AxisV { get; set; }

    [JsonProperty("polygons")]
    public List<EnvelopePolygon> Polygons { get; set; } = new();
}

public sealed class OpeningPolygonGeometry
{
    /// <summary>
    /// The value is stored as raw text and is not checked against any set of allowed values.
    /// </summary>
    [JsonProperty("area_basis")]
    public string AreaBasis { get; set; }

    [JsonProperty("polygons")]
    public List<EnvelopePolygon> Polygons { get; set; } = new();
}

public sealed class EnvelopeLinkOccurrence
{
    [JsonProperty("document_id")]
    public string DocumentId { get; set; }

    [JsonProperty("unique_id")]
    public string UniqueId { get; set; }
}
