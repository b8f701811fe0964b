/*
 * Builds a read-only JSON report for each requested host element id. The report gives the host's
 * category and type name, and every insert, cutting void and curtain panel tied to it, each with a
 * classification. It also lists the selected Spaces whose boundary segments reference the host. An
 * id that doesn't parse or doesn't resolve gets status not_found and no other fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    /// <summary>
    /// Report-only probe for EnvelopeValidationCommand: what the opening extraction sees on each
    /// requested host element (inserts, void cutters, curtain panels and how each would be classified),
    /// and which selected Spaces that host bounds.
    /// </summary>
    internal static class CutoutEvidenceProbe
    {
        internal static JToken Collect(Document doc, List<Space> selectedRooms, List<string> hostIds)
        {
            var hosts = new JArray();
            foreach (var hostId in hostIds)
            {
                var report = new JObject { ["host_id"] = hostId };
                hosts.Add(report);
                // Ids are parsed with the invariant culture. Text that isn't an integer is treated
                // like a missing element, so "12a" gives not_found.
                var host = long.TryParse(hostId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                    ? doc.GetElement(new ElementId(value)) : null;
                if (host == null)
                {
                    report["status"] = "not_found";
                    continue;
                }
                report["status"] = "found";
                report["category"] = host.Category?.Name ?? "";
                report["type_name"] = doc.GetElement(host.GetTypeId())?.Name ?? host.Name;
                var inserts = new JArray();
                // An id that doesn't resolve is reported as unresolved. Otherwise
                // IsNonEnvelopeCategory is checked before the window, door and curtain panel
                // tests, so it wins for any category it accepts.
                void Add(ElementId id, string relation)
                {
                    var insert = doc.GetElement(id);
                    long category = insert?.Category?.Id.Value ?? 0L;
                    inserts.Add(new JObject
                    {
                        ["element_id"] = id.Value,
                        ["relation"] = relation,
                        ["category"] = insert?.Category?.Name ?? "<unresolved>",
                        ["classification"] = insert == null ? "unresolved"
                            : OpeningGeometryExtractor.IsNonEnvelopeCategory(category) ? "non_envelope_insert"
                            : category == (long)BuiltInCategory.OST_Windows ? "window"
                            : category == (long)BuiltInCategory.OST_Doors ? "door"
                            : category == (long)BuiltInCategory.OST_CurtainWallPanels ? "curtain_panel"
                            : "unclassified"
                    });
                }
                // A failure in any of the three lookups skips the ones after it, but the entries
                // already gathered are kept alongside the error message.
                try
                {
                    if (host is HostObject hostObject)
                        foreach (var id in hostObject.FindInserts(true, true, true, true)) Add(id, "insert");
                    foreach (var id in InstanceVoidCutUtils.GetCuttingVoidInstances(host)) Add(id, "void_cutter");
                    if ((host as Wall)?.CurtainGrid is CurtainGrid grid)
                        foreach (var id in grid.GetPanelIds()) Add(id, "curtain_panel");
                }
                catch (Exception ex)
                {
                    report["error"] = ex.Message;
                }
                report["inserts"] = inserts;
                // Runs after an error too, so a found host always has its bounded Space ids
                // reported.
                report["bounded_space_ids"] = new JArray(selectedRooms
                    .Where(space => Bounds(space, host.Id))
                    .Select(space => space.Id.Value));
            }
            return new JObject { ["status"] = "ok", ["hosts"] = hosts };
        }

        private static bool Bounds(Space space, ElementId hostId)
        {
            try
            {
                using var options = new SpatialElementBoundaryOptions();
                // A Space bounds the host when any segment of any boundary loop names the host's
                // id. A Space whose boundary can't be read counts as not bounding it.
                return space.GetBoundarySegments(options)?.Any(loop => loop.Any(segment => segment.ElementId == hostId)) == true;
            }
            catch
            {
                return false;
            }
        }
    }
}
