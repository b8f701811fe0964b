/*
 * Works out which architectural room a mechanical space corresponds to and returns a dictionary
 * with a status code, the space's own reference, and either one selected room or the deduplicated
 * candidates. The constructor reads each loaded link's inverse transform and phase map once.
 * Capture then tries the space's native room, mapped through link placements when that room is in
 * a linked document. Without a native room it probes sample points in the host and in every link.
 * SelectArchitectural accepts only one distinct, fully identified room whose number agrees with
 * the associated label.
 */
namespace BrariVia;

using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using System.Collections.Generic;
using System.Linq;

/// <summary>Strict source for ventilation matching. Native space-room metadata is trusted only for the exact same
/// host document. Cross-file matches must resolve exactly one non-overlapping, phase-compatible architectural room;
/// number, count, and associated-space order are never fallbacks.</summary>
public sealed class NormalizedRoomIdentity
{
    private readonly Document document;
    /// <summary>
    /// Holds one entry per readable link instance, so a linked document placed twice appears twice
    /// with different hints.
    /// </summary>
    private readonly List<Occurrence> occurrences = new();
    /// <summary>
    /// When this is not empty and the space has no native room, Capture reports an incomplete
    /// status instead of searching only the links that could be read.
    /// </summary>
    private readonly List<string> failures = new();

    public NormalizedRoomIdentity(Document doc)
    {
        document = doc;
        foreach (RevitLinkInstance instance in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
        {
            Document linked = instance.GetLinkDocument();
            // Unloaded links have no document and are skipped without being recorded as failures.
            if (linked == null) continue;
            try
            {
                if (doc.GetElement(instance.GetTypeId()) is not RevitLinkType type) throw new InvalidOperationException("Link type is unavailable.");
                occurrences.Add(new Occurrence
                {
                    Document = linked,
                    FromHost = instance.GetTotalTransform().Inverse,
                    Hint = instance.UniqueId,
                    Phases = type.GetPhaseMap(),
                });
            }
            catch (Exception ex) { failures.Add(instance.UniqueId + ": " + ex.Message); }
        }
    }

    /// <summary>
    /// A missing phase or level becomes an empty string, and an empty phase_key later makes
    /// SelectArchitectural reject the whole candidate set as incomplete.
    /// </summary>
    private static Dictionary<string, object> Reference(Document doc, SpatialElement element, string occurrence, string kind, string method)
    {
        ElementId phaseId = element.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId();
        Element phase = phaseId == null ? null : doc.GetElement(phaseId);
        return new Dictionary<string, object>
        {
        ["source_identity"] = PlumbingScanner.Identity(doc),
        ["source_kind"] = kind,
        ["element_unique_id"] = element.UniqueId,
        ["element_id"] = element.Id.Value.ToString(),
        ["phase_key"] = phase?.UniqueId ?? "",
        ["phase_name"] = phase?.Name ?? "",
        ["occurrence_hint"] = occurrence,
        ["level_name"] = doc.GetElement(element.LevelId)?.Name ?? "",
        ["capture_method"] = method,
        ["source_document"] = doc.Title,
        ["native_room_number"] = element.Number ?? "",
        };
    }

    /// <summary>
    /// Rebuilds the link occurrences on each call, so an instance can be kept instead when many
    /// spaces are captured.
    /// </summary>
    public static Dictionary<string, object> Capture(Document doc, Space space) =>
        new NormalizedRoomIdentity(doc).Capture(space);

    public Dictionary<string, object> Capture(Space space)
    {
        var result = new Dictionary<string, object>();
        try
        {
            // Recorded first so the space reference is still present when a later step returns
            // early.
            var mechanical = Reference(document, space, "host", "space", "native_space");
            result["mechanical"] = mechanical;
            ElementId phaseId = space.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId();
            if (phaseId == null || document.GetElement(phaseId) is not Phase phase) { result["status"] = "host_phase_unavailable"; return result; }
            XYZ location = (space.Location as LocationPoint)?.Point;
            var points = new List<XYZ>();
            if (location != null)
            {
                // The second sample is raised by half the unbounded height, clamped to 0–3 feet: a
                // height of 10 lifts it 3, and a height of 4 lifts it 2. Only points inside the
                // space are kept, so the list can be empty.
                XYZ sample = location + new XYZ(0, 0, Math.Min(3.0, Math.Max(0.0, space.UnboundedHeight / 2.0)));
                foreach (XYZ point in new[] { location, sample })
                    if (space.IsPointInSpace(point)) points.Add(point);
            }

            var candidates = new List<Dictionary<string, object>>();
            Room native = null;
            // Reading the native room can throw, and that case is handled as having no native
            // room.
            try { native = space.Room; } catch (Exception) { }
            if (native is not null && native.Document.Equals(document))
            {
                // A same-document room with no area or another phase ends the capture with a
                // conflict rather than falling back to a spatial search.
                if (native.Area <= 0 || native.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() != phase.Id)
                {
                    result["status"] = "native_room_phase_or_volume_conflict";
                    return result;
                }
                candidates.Add(Reference(document, native, "host", "room", "native_room"));
            }
            else if (native is not null)
            {
                // Each placement of the room's linked document is checked. When two placements
                // both pass, the candidates differ only in occurrence_hint and become ambiguous.
                foreach (Occurrence occurrence in occurrences.Where(o => o.Document.Equals(native.Document)))
                {
                    if (!occurrence.Phases.TryGetValue(phase.Id, out ElementId mappedPhase)) continue;
                    if (native.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() != mappedPhase
                        || !points.Any(point => native.IsPointInRoom(occurrence.FromHost.OfPoint(point)))) continue;
                    candidates.Add(Reference(native.Document, native, occurrence.Hint, "room",
                        "native_room_mapped_link"));
                }
            }
            else if (failures.Count > 0)
            {
                result["status"] = "architectural_occurrence_capture_incomplete";
                result["reasons"] = failures.ToArray();
                return result;
            }
            else
            {
                // Several points can return the same room; Key removes these duplicates later.
                foreach (XYZ point in points)
                {
                    Room room = document.GetRoomAtPoint(point, phase);
                    if (room != null && room.Area > 0) candidates.Add(Reference(document, room, "host", "room", "host_phase_spatial"));
                }
                foreach (Occurrence occurrence in occurrences)
                {
                    if (!occurrence.Phases.TryGetValue(phase.Id, out ElementId linkPhaseId) || occurrence.Document.GetElement(linkPhaseId) is not Phase linkPhase) continue;
                    foreach (XYZ point in points)
                    {
                        XYZ p = occurrence.FromHost.OfPoint(point);
                        // Probes the point and four offsets of 0.01 along x and y, so a point on a
                        // boundary can find rooms on both sides and yield ambiguity rather than
                        // one arbitrary room.
                        foreach (XYZ q in new[] { p, p + new XYZ(.01, 0, 0), p - new XYZ(.01, 0, 0), p + new XYZ(0, .01, 0), p - new XYZ(0, .01, 0) })
                        {
                            Room room = occurrence.Document.GetRoomAtPoint(q, linkPhase);
                            if (room != null && room.Area > 0) candidates.Add(Reference(occurrence.Document, room, occurrence.Hint, "room", "native_link_phase_map_spatial"));
                        }
                    }
                }
            }

            // The associated number is only checked for consistency and is never used to choose a
            // room.
            string associated = space.get_Parameter(BuiltInParameter.SPACE_ASSOC_ROOM_NUMBER)?.AsString();
            var selected = SelectArchitectural(candidates, associated, out string status);
            result["status"] = status;
            if (selected != null) result["architectural"] = selected; else if (candidates.Count > 0) result["architectural_candidates"] = candidates.GroupBy(Key).Select(g => g.First()).ToArray();
            // Set on every path that reaches selection, including success.
            result["canonical_occurrence_review_required"] = true;
        }
        catch (Exception ex) { result["status"] = "capture_incomplete"; result["reason"] = ex.Message; }
        return result;
    }

    private static string Value(Dictionary<string, object> source, string key) => source.TryGetValue(key, out object value) ? Convert.ToString(value) : "";
    /// <summary>
    /// Level, element id and capture method are left out, so the same room found by several points
    /// or methods counts once. The fields are joined with the unit-separator character.
    /// </summary>
    private static string Key(Dictionary<string, object> source) => string.Join("\u001f", new[] { "source_identity","source_kind","element_unique_id","occurrence_hint","phase_key" }.Select(key => Value(source, key)));

    public static Dictionary<string, object> SelectArchitectural(IEnumerable<Dictionary<string, object>> candidates, string associatedNumber, out string status)
    {
        var list = candidates.ToList();
        // A single incomplete or non-room candidate rejects the whole set, even when a valid one
        // is present.
        if (list.Any(c => new[] { "source_identity", "element_unique_id", "occurrence_hint", "phase_key" }.Any(key => string.IsNullOrWhiteSpace(Value(c, key))) || Value(c, "source_kind") != "room"))
        { status = "architectural_identity_incomplete"; return null; }
        var distinct = list.GroupBy(Key).Select(g => g.First()).ToList();
        // Zero distinct candidates means no containing room; two or more means ambiguous.
        if (distinct.Count != 1) { status = distinct.Count > 1 ? "ambiguous_architectural_occurrence" : "no_containing_architectural_room"; return null; }
        Dictionary<string, object> selected = distinct[0];
        if (!string.IsNullOrWhiteSpace(associatedNumber))
        {
            // The comparison trims whitespace but keeps case: " 101 " matches "101", while "A1"
            // conflicts with "a1".
            if (associatedNumber.Trim() != Value(selected, "native_room_number").Trim()) { status = "native_room_conflicts_with_associated_labels"; return null; }
        }
        // Even a successful selection returns a status that calls for review.
        status = "review_canonical_occurrence_and_shared_room_before_backfill";
        return selected;
    }

    private sealed class Occurrence
    {
        public Document Document;
        public Transform FromHost;
        public IDictionary<ElementId, ElementId> Phases;
        public string Hint;
    }
}
