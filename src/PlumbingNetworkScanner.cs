/*
 * Exports the host model's piping network for one phase as JSON: elements from five categories
 * become nodes, and connector links between them become undirected edges. Scan makes two passes.
 * The first fills the nodes and a lookup keyed by UniqueId, and the second walks each captured
 * element's connectors against that lookup. Failures for single elements and bad measurements go
 * into scan_errors instead of stopping the scan. The other classes hold the phase, link and
 * document choices, and the link class raises change notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    public static class PlumbingNetworkScanner
    {
        /// <summary>
        /// Elements that are neither MEP curves nor family instances with an MEP model yield no
        /// connectors.
        /// </summary>
        static IEnumerable<Connector> Connectors(Element e)
        {
            var manager = (e as MEPCurve)?.ConnectorManager ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager;
            return manager == null ? Enumerable.Empty<Connector>() : manager.Connectors.Cast<Connector>().Where(c => c.Domain == Domain.DomainPiping && c.ConnectorType != ConnectorType.Reference);
        }
        public static JObject Scan(Document doc, int source, string phaseKey)
        {
            // A key that does not resolve to a Phase stops the whole scan with a message.
            var phase = doc.GetElement(phaseKey) as Phase ?? throw new InvalidOperationException("Choose the host phase.");
            var categories = new Dictionary<BuiltInCategory, string> { [BuiltInCategory.OST_PipeCurves] = "pipe", [BuiltInCategory.OST_PipeFitting] = "fitting", [BuiltInCategory.OST_PipeAccessory] = "accessory", [BuiltInCategory.OST_PlumbingFixtures] = "fixture", [BuiltInCategory.OST_MechanicalEquipment] = "equipment" };
            var nodes = new JArray(); var edges = new JArray(); var errors = new JArray(); var byId = new Dictionary<string, Element>();
            foreach (var pair in categories) foreach (var element in new FilteredElementCollector(doc).OfCategory(pair.Key).WhereElementIsNotElementType())
            {
                try
                {
                    var status = element.GetPhaseStatus(phase.Id);
                    // Any other phase status, such as demolished or future, leaves the element
                    // out.
                    if (status != ElementOnPhaseStatus.New && status != ElementOnPhaseStatus.Existing) continue;
                    // Only equipment without connectors is dropped; items in other categories
                    // without connectors still become nodes, with service "unknown".
                    var connectors = Connectors(element).ToList(); if (connectors.Count == 0 && pair.Value == "equipment") continue;
                    // A service is set only when every connector agrees, so a mixed hot/cold
                    // element gets "unknown".
                    var services = connectors.Select(c => Service(c.PipeSystemType.ToString())).Distinct().ToList();
                    var inputs = new JObject();
                    if (element is Pipe pipe)
                    {
                        // Revit stores lengths in feet, so a 0.25 ft diameter is recorded as 3 in.
                        CaptureDiameter(inputs, errors, "nominal_diameter_in", pipe.Diameter * 12, element.Id.Value);
                        var insideDiameter = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_INNER_DIAM_PARAM);
                        if (insideDiameter?.HasValue == true) CaptureDiameter(inputs, errors, "inside_diameter_in", insideDiameter.AsDouble() * 12, element.Id.Value);
                        if (pipe.Location is LocationCurve curveLocation)
                        {
                            // Below 0.01 ft of horizontal run the pipe counts as vertical and no
                            // slope is written, which avoids dividing by nearly zero. For example,
                            // a rise of 0.5 ft over a run of 10 ft gives 0.5 / 10 * 12 = 0.6 in
                            // per ft.
                            var curve = curveLocation.Curve; double rise = Math.Abs(curve.GetEndPoint(1).Z - curve.GetEndPoint(0).Z);
                            double run = new XYZ(curve.GetEndPoint(1).X - curve.GetEndPoint(0).X, curve.GetEndPoint(1).Y - curve.GetEndPoint(0).Y, 0).GetLength();
                            inputs["length_ft"] = curve.Length; inputs["orientation"] = run < .01 ? "vertical" : "horizontal"; if (run >= .01) inputs["slope_in_per_ft"] = rise / run * 12;
                        }
                        inputs["material"] = doc.GetElement(pipe.GetTypeId())?.Name ?? "";
                    }
                    inputs["source"] = "Revit connector scan; review pipe product, direction, fittings and hydraulic assumptions.";
                    nodes.Add(new JObject { ["uid"] = element.UniqueId, ["element_id"] = element.Id.Value.ToString(), ["kind"] = pair.Value, ["name"] = element.Name + " #" + element.Id.Value, ["service"] = services.Count == 1 ? services[0] : "unknown", ["inputs"] = inputs });
                    // Only elements that passed the first pass are listed here, so the edge pass
                    // can tell captured neighbours from uncaptured ones.
                    byId[element.UniqueId] = element;
                } catch (Exception error) { errors.Add(element.Id.Value + ": " + error.Message); }
            }
            // This holds the ordered pairs, so a link found from both of its ends is emitted once.
            var seen = new HashSet<string>();
            // An exception drops the rest of that element's connections and logs one error for it.
            foreach (var element in byId.Values.ToList()) try
            {
                foreach (var connector in Connectors(element)) foreach (Connector other in connector.AllRefs)
                {
                    // Connectors that are not piping, are Reference type, or point back to the
                    // same element are ignored.
                    if (other.Domain != Domain.DomainPiping || other.ConnectorType == ConnectorType.Reference || other.Owner.Id == element.Id) continue;
                    // A link to an element left out by the first pass is reported instead of
                    // emitted, so every edge joins two existing nodes.
                    string first = element.UniqueId, second = other.Owner.UniqueId; if (!byId.ContainsKey(second)) { errors.Add("Connection to an uncaptured element: " + other.Owner.Id.Value); continue; }
                    // Ordinal ordering makes each pair independent of direction: ids "B" and "A",
                    // found from either side, both become a=A and b=B.
                    if (string.CompareOrdinal(first, second) > 0) { string value = first; first = second; second = value; } if (seen.Add(first + "|" + second)) edges.Add(new JObject { ["a"] = first, ["b"] = second });
                }
            } catch (Exception error) { errors.Add(element.Id.Value + ": " + error.Message); }
            // The same uncaptured neighbour can be reported from several connectors, so the errors
            // are deduplicated.
            return new JObject { ["schema_version"] = 1, ["source_model"] = source, ["occurrence_key"] = "host", ["phase_key"] = phaseKey, ["exported_at"] = DateTimeOffset.UtcNow.ToString("O"), ["nodes"] = nodes, ["edges"] = edges, ["scan_errors"] = new JArray(errors.Select(e => e.ToString()).Distinct()) };
        }
        public static void CaptureDiameter(JObject inputs, JArray errors, string field, double inches, long elementId)
        {
            // Non-finite values and values below 0.01 in are not written; an error is logged for
            // the element instead.
            if (double.IsFinite(inches) && inches >= .01) inputs[field] = inches;
            else errors.Add(elementId + ": " + field + " is unavailable or below 0.01 in; verify the Revit pipe product before adoption.");
        }
        /// <summary>
        /// Any system type other than these four maps to "unknown".
        /// </summary>
        static string Service(string value) => value == "DomesticColdWater" ? "cold_water" : value == "DomesticHotWater" ? "hot_water" : value == "Sanitary" ? "waste" : value == "Vent" ? "vent" : "unknown";
    }
    public sealed class PlumbingPhaseChoice { public string Key { get; set; } public string Name { get; set; } }
    public sealed class PlumbingLinkChoice : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Setters raise PropertyChanged only when the value actually changes.
        /// </summary>
        public bool Enabled { get => enabled; set { if (enabled == value) return; enabled = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled))); } }
        public string ElementUniqueId { get; set; }
        public string Name { get; set; }
        public string Identity { get; set; }
        public int? SourceModelId { get => sourceModelId; set { if (sourceModelId == value) return; sourceModelId = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SourceModelId))); } }
        public string OccurrenceKey { get => occurrenceKey; set { if (occurrenceKey == value) return; occurrenceKey = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OccurrenceKey))); } }
        public string PhaseKey { get => phaseKey; set { if (phaseKey == value) return; phaseKey = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PhaseKey))); } }
        public bool Loaded { get; set; }
        public List<PlumbingPhaseChoice> Phases { get; set; } = new List<PlumbingPhaseChoice>();
        bool enabled; int? sourceModelId; string occurrenceKey = "", phaseKey;
    }
    public sealed class PlumbingDocumentContext
    {
        public string Name { get; set; }
        public string Identity { get; set; }
        public bool Cloud { get; set; }
        public JObject Preferences { get; set; }
        public List<PlumbingPhaseChoice> Phases { get; set; }
        public List<PlumbingLinkChoice> Links { get; set; }
    }
}
