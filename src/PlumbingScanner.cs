/*
 * Reads the plumbing fixtures of a Revit document into a JSON import snapshot and tries to place
 * each fixture in exactly one room, either in the host model or in selected linked architectural
 * models. A model identity and a reviewed-preferences JSON string are each stored as one string
 * field on the project information element, under fixed schema GUIDs. Context gathers identity,
 * preferences, phases and link placements so choices can be made, and Scan takes those link
 * choices back. Room references are five-key JSON objects built by Reference, and MatchRoom
 * compares them against a room catalog's source_references.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrariVia;

public static class PlumbingScanner
{
    /// <summary>
    /// Stored entities are found only by these GUIDs, so changing either one leaves existing stored
    /// data unreadable by this code.
    /// </summary>
    private static readonly Guid IdentitySchemaId = new("3ba49128-770a-4753-b42a-7626bc2233c5");
    private static readonly Guid PreferencesSchemaId = new("ae56c39e-2ef0-485e-ab9c-179d80a344b9");
    /// <summary>
    /// Cloud models are keyed by project and model GUID. A local model uses an identity stored by
    /// RegisterDistinctCopy if one exists, and otherwise falls back to its CreationGUID, which
    /// files copied from one another can share.
    /// </summary>
    public static string Identity(Document doc)
    {
        if (doc.IsModelInCloud) { var m = doc.GetCloudModelPath(); return $"cloud:{m.GetProjectGUID():D}:{m.GetModelGUID():D}"; }
        var schema = Schema.Lookup(IdentitySchemaId);
        if (schema != null)
        {
            var entity = doc.ProjectInformation.GetEntity(schema);
            // IsValid is false when the element carries no entity of this schema, so the code
            // falls through to CreationGUID.
            if (entity.IsValid()) return "local:" + entity.Get<string>(schema.GetField("Identity"));
        }
        return "local:" + doc.CreationGUID.ToString("D");
    }
    /// <summary>
    /// Creates the schema on first use, then stores a fresh random GUID. Each call replaces the
    /// previous identity, so anything keyed to the old "local:" value stops matching this model.
    /// </summary>
    public static string RegisterDistinctCopy(Document doc)
    {
        if (doc.IsModelInCloud) throw new InvalidOperationException("Cloud model identity is supplied by Autodesk. Register the actual cloud model.");
        var schema = Schema.Lookup(IdentitySchemaId);
        if (schema == null)
        {
            var builder = new SchemaBuilder(IdentitySchemaId);
            builder.SetSchemaName("BrariViaSourceIdentity");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("Identity", typeof(string));
            schema = builder.Finish();
        }
        var value = Guid.NewGuid().ToString("D");
        using var transaction = new Transaction(doc, "Register distinct BrariVia model copy");
        transaction.Start();
        var entity = new Entity(schema);
        entity.Set(schema.GetField("Identity"), value);
        // SetEntity overwrites any entity of the same schema already on ProjectInformation, so
        // only one identity exists per document.
        doc.ProjectInformation.SetEntity(entity);
        transaction.Commit();
        return "local:" + value;
    }
    /// <summary>
    /// Returns an empty object when the schema has never been created, when no entity is stored, or
    /// when the stored text is not a JSON object, so callers never receive null.
    /// </summary>
    public static JObject ReadPreferences(Document doc)
    {
        var schema = Schema.Lookup(PreferencesSchemaId);
        if (schema == null) return new();
        var entity = doc.ProjectInformation.GetEntity(schema);
        if (!entity.IsValid()) return new();
        try { return JObject.Parse(entity.Get<string>(schema.GetField("Json"))); } catch (JsonException) { return new(); }
    }
    /// <summary>
    /// The whole preferences object is written compactly and replaces what was stored. Callers must
    /// pass the complete set, not just the changes.
    /// </summary>
    public static void SavePreferences(Document doc, JObject preferences)
    {
        var schema = Schema.Lookup(PreferencesSchemaId);
        if (schema == null)
        {
            var builder = new SchemaBuilder(PreferencesSchemaId);
            builder.SetSchemaName("BrariViaPlumbingMappings");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("Json", typeof(string));
            schema = builder.Finish();
        }
        using var transaction = new Transaction(doc, "Save reviewed plumbing model mappings");
        transaction.Start();
        var entity = new Entity(schema);
        entity.Set(schema.GetField("Json"), preferences.ToString(Formatting.None));
        doc.ProjectInformation.SetEntity(entity);
        transaction.Commit();
    }
    /// <summary>
    /// Phase keys are UniqueIds, which Scan later resolves back to a Phase with GetElement(string).
    /// </summary>
    public static List<PlumbingPhaseChoice> Phases(Document doc) =>
        doc.Phases.Cast<Phase>().Select(p => new PlumbingPhaseChoice { Key = p.UniqueId, Name = p.Name }).ToList();
    public static PlumbingDocumentContext Context(Document doc) => new()
    {
        Name = doc.Title, Identity = Identity(doc), Cloud = doc.IsModelInCloud, Preferences = ReadPreferences(doc), Phases = Phases(doc),
        Links = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
            .Select(link =>
            {
                var linked = link.GetLinkDocument();
                // An unloaded link still appears, but with a null identity and no phases, because
                // there is no linked document to read them from.
                return new PlumbingLinkChoice { ElementUniqueId = link.UniqueId, Name = link.Name, Loaded = linked != null, Identity = linked == null ? null : Identity(linked), Phases = linked == null ? new() : Phases(linked) };
            }).ToList()
    };

    /// <summary>
    /// These five keys must stay in step with the key list in MatchRoom; a reference missing any
    /// key can never match.
    /// </summary>
    public static JObject Reference(int model, string kind, string uid, string occurrence, string phase) => new()
    {
        ["source_model"] = model, ["source_kind"] = kind, ["element_unique_id"] = uid, ["occurrence_key"] = occurrence, ["phase_key"] = phase
    };

    public static JObject Scan(Document doc, int project, int source, string phaseKey,
        string occurrence, string catalogRevision, IReadOnlyList<PlumbingLinkChoice> links)
    {
        // phaseKey is a Phase UniqueId; any other element or an unknown key stops the whole scan
        // before fixtures are read.
        var sourcePhase = doc.GetElement(phaseKey) as Phase ?? throw new InvalidOperationException("Choose a valid host phase.");
        var selectedLinks = links.Where(l => l.Enabled).ToList();
        // Only loaded links must be fully registered here. An enabled but unloaded link passes
        // this check and is reported later in scan_errors when a fixture needs it.
        foreach (var link in selectedLinks)
            if (link.Loaded && (!link.SourceModelId.HasValue || string.IsNullOrWhiteSpace(link.OccurrenceKey) || string.IsNullOrWhiteSpace(link.PhaseKey)))
                throw new InvalidOperationException("Every selected architectural occurrence requires a registered model, canonical occurrence key and explicit source phase.");
        // Two placements of the same linked model with the same occurrence key would yield
        // identical room references, so they are rejected.
        if (selectedLinks.Where(l => l.Loaded).GroupBy(l => new { l.SourceModelId, l.OccurrenceKey }).Any(g => g.Count() > 1))
            throw new InvalidOperationException("Repeated link placements require different canonical occurrence keys.");
        var fixtures = new JArray(); var errors = new JArray();
        foreach (var fixture in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PlumbingFixtures).WhereElementIsNotElementType().ToElements())
        {
            try
            {
                var status = fixture.GetPhaseStatus(sourcePhase.Id);
                // Only fixtures that exist or are new in the chosen phase count; demolished,
                // future and other statuses are skipped silently.
                if (status != ElementOnPhaseStatus.Existing && status != ElementOnPhaseStatus.New) continue;
                var instance = fixture as FamilyInstance;
                var type = doc.GetElement(fixture.GetTypeId()) as ElementType;
                var notes = new JArray();
                // Location order: the family's spatial calculation point, then the insertion
                // point, then the midpoint of a curve (normalized parameter 0.5).
                XYZ? point = null; if (instance?.HasSpatialElementCalculationPoint == true) point = instance.GetSpatialElementCalculationPoint();
                if (point == null && fixture.Location is LocationPoint p) point = p.Point;
                if (point == null && fixture.Location is LocationCurve c) point = c.Curve.Evaluate(0.5, true);
                if (point == null) notes.Add("No usable fixture location; assign a room manually.");
                var parentUid = instance?.SuperComponent?.UniqueId ?? "";
                if (parentUid.Length > 0) notes.Add("Nested/shared component: review with its parent to avoid counting an assembly twice.");
                // The notes array has no parent when placed here, so the row holds the same array,
                // and connector warnings added later still appear in it. Coordinates are Revit
                // internal feet.
                var row = new JObject { ["element_unique_id"] = fixture.UniqueId, ["element_id"] = fixture.Id.Value.ToString(), ["family"] = type?.FamilyName ?? "", ["type_name"] = type?.Name ?? "", ["tag"] = fixture.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "", ["level_name"] = doc.GetElement(fixture.LevelId)?.Name ?? "", ["phase_status"] = status.ToString(), ["parent_unique_id"] = parentUid, ["extraction_warnings"] = notes, ["location_ft"] = point == null ? null : new JArray(point.X, point.Y, point.Z) };
                var candidates = new List<JObject>();
                var containingRoom = instance?.get_Room(sourcePhase);
                // A host room with positive area wins outright, and links are not checked.
                // Zero-area (unplaced or unbounded) rooms are ignored.
                if (containingRoom != null && containingRoom.Area > 0) candidates.Add(Reference(source, "room", containingRoom.UniqueId, occurrence, phaseKey));
                else if (point != null)
                {
                    foreach (var choice in selectedLinks)
                    {
                        if (doc.GetElement(choice.ElementUniqueId) is not RevitLinkInstance link) { errors.Add("Architectural link became unavailable: " + choice.Name); continue; }
                        var linked = link.GetLinkDocument();
                        if (linked == null) { errors.Add("Architectural link became unavailable: " + choice.Name); continue; }
                        if (linked.GetElement(choice.PhaseKey) is not Phase linkedPhase) { errors.Add("Architectural phase became unavailable: " + choice.Name); continue; }
                        // The inverse of the link's total transform converts the host point into
                        // the linked model's coordinates.
                        var linkedPoint = link.GetTotalTransform().Inverse.OfPoint(point);
                        // Probes the point and four neighbours 0.01 ft away in ±X and ±Y, then
                        // removes duplicate rooms. A fixture lying on a wall line can hit two
                        // rooms and becomes "ambiguous".
                        var rooms = new[] { linkedPoint, linkedPoint + new XYZ(0.01, 0, 0), linkedPoint - new XYZ(0.01, 0, 0), linkedPoint + new XYZ(0, 0.01, 0), linkedPoint - new XYZ(0, 0.01, 0) }
                            .Select(p => linked.GetRoomAtPoint(p, linkedPhase)).Where(r => r != null && r.Area > 0).GroupBy(r => r.UniqueId).Select(g => g.First());
                        candidates.AddRange(rooms.Select(r => Reference(choice.SourceModelId!.Value, "room", r.UniqueId, choice.OccurrenceKey!, choice.PhaseKey!)));
                    }
                    // Spaces are a fallback only when no links are selected at all, so an
                    // unmatched fixture in a linked setup stays unresolved.
                    if (candidates.Count == 0 && selectedLinks.Count == 0 && doc.GetSpaceAtPoint(point, sourcePhase) is Space space)
                        candidates.Add(Reference(source, "space", space.UniqueId, occurrence, phaseKey));
                }
                // Exactly one candidate is detected. Zero gives "no_containing_room" and two or
                // more give "ambiguous", for example one room in each of two link placements.
                if (candidates.Count == 1) row["detected_room"] = candidates[0];
                else row["unresolved_reason"] = candidates.Count > 1 ? "ambiguous" : "no_containing_room";
                // Services start as null and are set to true only when a piping connector of that
                // system type is found; nothing sets them to false.
                var services = new JObject { ["cold_water"] = null, ["hot_water"] = null, ["waste"] = null, ["vent"] = null };
                var sizes = new JArray();
                if (instance?.MEPModel?.ConnectorManager is { } connectors)
                    foreach (Connector connector in connectors.Connectors)
                        if (connector.Domain == Domain.DomainPiping)
                        {
                            // Radius is in feet, so multiplying by 24 gives the diameter in
                            // inches: a radius of 0.0625 ft becomes 1.5 in. Non-round connectors
                            // add no size.
                            try { var key = connector.PipeSystemType.ToString(); var service = key == "DomesticColdWater" ? "cold_water" : key == "DomesticHotWater" ? "hot_water" : key == "Sanitary" ? "waste" : key == "Vent" ? "vent" : null; if (service != null) services[service] = true; if (connector.Shape == ConnectorProfileType.Round) sizes.Add(connector.Radius * 24); }
                            catch (Exception) { notes.Add("One connector's service or size is unavailable; review its requirements."); }
                        }
                row["services"] = services; row["connector_sizes_in"] = sizes;
                fixtures.Add(row);
            }
            catch (Exception ex) { errors.Add(fixture.Id.Value + ": " + ex.Message); }
        }
        // Link-availability errors are added once for each fixture that reaches them, so one
        // missing link can repeat its message. excluded_unique_ids always starts empty.
        return new JObject { ["schema_version"] = 1, ["import_kind"] = "plumbing_fixtures", ["project_id"] = project, ["source_model"] = source, ["occurrence_key"] = occurrence, ["phase_key"] = phaseKey, ["export_scope"] = "all-active-plumbing-fixtures", ["snapshot_complete"] = errors.Count == 0, ["exported_at"] = DateTimeOffset.UtcNow.ToString("o"), ["addin_version"] = typeof(PlumbingScanner).Assembly.GetName().Version?.ToString() ?? "unknown", ["room_catalog_revision"] = catalogRevision, ["excluded_unique_ids"] = new JArray(), ["scan_errors"] = errors, ["fixtures"] = fixtures };
    }

    /// <summary>
    /// Returns a catalog room id only when exactly one room has a source reference equal on all
    /// five keys. A null reference, no match or several matches give null.
    /// </summary>
    public static int? MatchRoom(JObject? reference, JArray catalog)
    {
        if (reference == null) return null;
        string[] keys = ["source_model", "source_kind", "element_unique_id", "occurrence_key", "phase_key"];
        var matches = catalog.Where(room => ((JArray)room["source_references"]!).Any(r => keys.All(k => JToken.DeepEquals(r[k], reference[k])))).ToList();
        return matches.Count == 1 ? (int?)matches[0]["id"] : null;
    }
}
