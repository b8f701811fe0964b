/*
 * Plain data holders for publishing Revit elements: a binding ties a link's unique id to a model
 * id and occurrence key, a source turns its document's elements into JSON references, and a region
 * keeps projection and sheet transforms with its boundaries.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace BrariVia;

public sealed class PublicationModelBinding
{
    public string LinkUniqueId { get; set; }
    public string Identity { get; set; }
    public int ModelId { get; set; }
    public string OccurrenceKey { get; set; }
}

internal sealed class PublicationSource
{
    public Document Document;
    public int Model;
    public string Occurrence;
    public Phase Phase;
    public Transform ToHost;
    public RevitLinkInstance Link;

    /// <summary>
    /// Phase must be set before calling, since its UniqueId is read directly and a null Phase
    /// throws.
    /// </summary>
    public JObject Reference(Element e)
    {
        return new JObject
        {
            ["model_id"] = Model,
            ["element_unique_id"] = e.UniqueId,
            ["occurrence_key"] = Occurrence,
            ["phase_key"] = Phase.UniqueId
        };
    }
}

internal sealed class PublicationRegion
{
    public string Id;
    public Transform Projection;
    public Transform ToSheet;
    public List<SheetPoint> Boundary;
    public List<XYZ> ModelBoundary;
}
