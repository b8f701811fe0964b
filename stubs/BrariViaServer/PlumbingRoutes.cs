// Stand-in for BrariVia's server: the plumbing routes of the add-in's "Export Plumbing Fixtures" window, under
// /api/cli/proxy/projects/{project}/plumbing/. Per server instance it holds each project's shared-room catalogue
// (its revision changes whenever its rooms change; a test fills it with AddRoom), staged network scans, fixture
// imports (idempotent by idempotency_key) with their review, and the fixtures committed from them.
using System.Text.Json.Nodes;

namespace BrariViaServer
{
    public sealed class PlumbingRoutes : IServerArea
    {
        static readonly string[] ReferenceKeys = { "source_model", "source_kind", "element_unique_id", "occurrence_key", "phase_key" };

        sealed class Project
        {
            public readonly List<JsonObject> Rooms = new List<JsonObject>();
            public int Revision = 1;
            public readonly Dictionary<string, Fixture> Fixtures = new Dictionary<string, Fixture>();
            public readonly Dictionary<string, Import> Imports = new Dictionary<string, Import>();
            public readonly Dictionary<string, JsonObject> Scans = new Dictionary<string, JsonObject>();
        }

        sealed class Fixture
        {
            public int Id, SourceModel;
            public int? RoomId;
            public string Tag;
            public bool Missing;
        }

        sealed class Row
        {
            public string UniqueId, Tag, Reason, Provenance;
            public int? RoomId;
            public bool Excluded;
        }

        sealed class Import
        {
            public int Id, Project, SourceModel;
            public string Status = "pending", Token = Guid.NewGuid().ToString("N");
            public readonly List<Row> Rows = new List<Row>();
        }

        readonly Dictionary<int, Project> projects = new Dictionary<int, Project>();
        readonly Dictionary<int, Import> imports = new Dictionary<int, Import>();
        readonly object gate = new object();
        int nextId;

        /// <summary>Adds a shared room to a project's catalogue (what a test or the web app does); returns its id.</summary>
        public int AddRoom(int project, string number, string name, params JsonObject[] sourceReferences)
        {
            lock (gate)
            {
                var id = ++nextId;
                var p = Of(project);
                p.Rooms.Add(new JsonObject { ["id"] = id, ["number"] = number, ["name"] = name, ["source_references"] = new JsonArray(sourceReferences) });
                p.Revision++;
                return id;
            }
        }

        public void Map(ServerApp server, RouteGroupBuilder proxy)
        {
            var plumbing = proxy.MapGroup("/projects/{project:int}/plumbing").AddEndpointFilter(KnownProject(server));
            plumbing.MapGet("/room-catalog/", (int project) =>
            {
                lock (gate) return Results.Json(Catalog(Of(project)));
            });
            plumbing.MapPost("/payload-preview/", async (int project, HttpRequest request) =>
            {
                var payload = await AuthRoutes.Body(request);
                lock (gate)
                {
                    var p = Of(project);
                    var invalid = Invalid(p, project, payload);
                    if (invalid != null) return invalid;
                    var fixtures = new JsonArray(payload["fixtures"].AsArray().Select(f =>
                    {
                        var (room, reason) = Resolve(p, f);
                        return (JsonNode)new JsonObject { ["element_unique_id"] = (string)f["element_unique_id"], ["room_id"] = room, ["unresolved_reason"] = reason };
                    }).ToArray());
                    return Results.Json(new JsonObject { ["room_catalog_revision"] = Revision(p), ["fixtures"] = fixtures });
                }
            });
            plumbing.MapPost("/network/scans/", async (int project, HttpRequest request) =>
            {
                var body = await AuthRoutes.Body(request);
                lock (gate)
                {
                    var p = Of(project);
                    string key = (string)body?["idempotency_key"];
                    if (string.IsNullOrWhiteSpace(key)) return Error(400, "idempotency_key is required.");
                    if (p.Scans.TryGetValue(key, out var known)) return Results.Json(known);
                    var payload = body["payload"] as JsonObject;
                    if ((int?)payload?["schema_version"] != 1 || payload["nodes"] is not JsonArray nodes || payload["edges"] is not JsonArray edges)
                        return Error(400, "A network scan needs schema_version 1, nodes and edges.");
                    var uids = new HashSet<string>();
                    foreach (var node in nodes)
                        if (!uids.Add((string)node["uid"] ?? "")) return Error(400, "Repeated or missing node uid: " + node["uid"]);
                    foreach (var edge in edges)
                        if (!uids.Contains((string)edge["a"] ?? "") || !uids.Contains((string)edge["b"] ?? ""))
                            return Error(400, "Edge " + edge["a"] + "-" + edge["b"] + " names a node the scan does not hold.");
                    var scan = new JsonObject { ["id"] = ++nextId, ["status"] = "staged", ["node_count"] = nodes.Count, ["edge_count"] = edges.Count, ["scan_errors"] = payload["scan_errors"]?.DeepClone() ?? new JsonArray() };
                    p.Scans[key] = scan;
                    return Results.Json(scan, statusCode: 201);
                }
            });
            plumbing.MapPost("/imports/", async (int project, HttpRequest request) =>
            {
                var body = await AuthRoutes.Body(request);
                lock (gate)
                {
                    var p = Of(project);
                    string key = (string)body?["idempotency_key"];
                    if (string.IsNullOrWhiteSpace(key)) return Error(400, "idempotency_key is required.");
                    if (p.Imports.TryGetValue(key, out var known)) return Results.Json(Summary(p, known));
                    var payload = body["payload"] as JsonObject;
                    var invalid = Invalid(p, project, payload);
                    if (invalid != null) return invalid;
                    var import = new Import { Id = ++nextId, Project = project, SourceModel = (int)payload["source_model"] };
                    foreach (var f in payload["fixtures"].AsArray())
                    {
                        var (room, reason) = Resolve(p, f);
                        import.Rows.Add(new Row { UniqueId = (string)f["element_unique_id"], Tag = (string)f["tag"] ?? "", RoomId = room, Reason = reason });
                    }
                    p.Imports[key] = import;
                    imports[import.Id] = import;
                    return Results.Json(Summary(p, import), statusCode: 201);
                }
            });
            plumbing.MapPost("/review/{id:int}/", async (int project, int id, HttpRequest request) =>
            {
                var body = await AuthRoutes.Body(request);
                lock (gate)
                {
                    var p = Of(project);
                    if (!imports.TryGetValue(id, out var import) || import.Project != project) return Error(404, "No such plumbing import.");
                    if (import.Status != "pending") return Error(409, "Import #" + id + " is " + import.Status + ".");
                    var changes = body?["fixtures"] as JsonObject ?? new JsonObject();
                    foreach (var (uid, change) in changes)
                        if (!import.Rows.Any(r => r.UniqueId == uid)) return Error(400, "The import holds no fixture " + uid + ".");
                        else if (change is JsonObject c && c.TryGetPropertyValue("room_id", out var room) && room != null && !p.Rooms.Any(r => (int)r["id"] == (int)room))
                            return Error(400, "Room #" + room + " is not in the project's shared-room catalogue.");
                    foreach (var (uid, change) in changes)
                    {
                        var row = import.Rows.First(r => r.UniqueId == uid);
                        if (change is not JsonObject c) continue;
                        if (c.TryGetPropertyValue("room_id", out var room))
                        {
                            row.RoomId = (int?)room;
                            row.Provenance = (string)c["assignment_provenance"];
                        }
                        if (c["excluded"] is JsonNode excluded) row.Excluded = (bool)excluded;
                    }
                    import.Token = Guid.NewGuid().ToString("N");
                    return Results.Json(Summary(p, import));
                }
            });
            plumbing.MapPost("/commit/{id:int}/", async (int project, int id, HttpRequest request) =>
            {
                var body = await AuthRoutes.Body(request);
                lock (gate)
                {
                    var p = Of(project);
                    if (!imports.TryGetValue(id, out var import) || import.Project != project) return Error(404, "No such plumbing import.");
                    if (import.Status != "pending") return Error(409, "Import #" + id + " is " + import.Status + ".");
                    if ((string)body?["review_token"] != import.Token) return Error(409, "The review changed since it was shown; stage/update it again.");
                    int added = 0, updated = 0;
                    var missing = Missing(p, import);
                    foreach (var row in import.Rows.Where(r => !r.Excluded))
                    {
                        var action = Action(p, import, row);
                        if (action == "add") { added++; p.Fixtures[row.UniqueId] = new Fixture { Id = ++nextId, SourceModel = import.SourceModel }; }
                        if (action == "update") updated++;
                        var fixture = p.Fixtures[row.UniqueId];
                        fixture.RoomId = row.RoomId; fixture.Tag = row.Tag; fixture.Missing = false;
                    }
                    foreach (var fixture in p.Fixtures.Values.Where(f => missing.Contains(f.Id))) fixture.Missing = true;
                    import.Status = "committed";
                    return Results.Json(new JsonObject { ["session_id"] = import.Id, ["added"] = added, ["updated"] = updated, ["missing"] = missing.Count });
                }
            });
        }

        /// <summary>Endpoint filter: 404 unless the route's project is one the server holds.</summary>
        internal static Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object>> KnownProject(ServerApp server) =>
            async (context, next) => int.TryParse(context.HttpContext.Request.RouteValues["project"]?.ToString(), out var id) && server.Store.FindProject(id) != null
                ? await next(context) : Results.Json(new { detail = "Not found." }, statusCode: 404);

        Project Of(int project)
        {
            if (!projects.TryGetValue(project, out var p)) projects[project] = p = new Project();
            return p;
        }

        static string Revision(Project p) => "rooms-" + p.Revision;

        static JsonObject Catalog(Project p) =>
            new JsonObject { ["revision"] = Revision(p), ["results"] = new JsonArray(p.Rooms.Select(r => r.DeepClone()).ToArray()) };

        static IResult Error(int status, string detail) => Results.Json(new { detail }, statusCode: status);

        static IResult Invalid(Project p, int project, JsonNode payload)
        {
            if ((int?)payload?["schema_version"] != 1 || (string)payload["import_kind"] != "plumbing_fixtures" || payload["fixtures"] is not JsonArray fixtures || payload["source_model"] == null)
                return Error(400, "Expected a plumbing_fixtures payload (schema_version 1) with source_model and fixtures.");
            if ((int?)payload["project_id"] != project) return Error(400, "The payload belongs to project " + payload["project_id"] + ".");
            if ((string)payload["room_catalog_revision"] != Revision(p))
                return Error(409, "The shared-room catalogue changed since this scan; refresh the catalogue and scan again.");
            if (fixtures.Select(f => (string)f["element_unique_id"]).Distinct().Count() != fixtures.Count || fixtures.Any(f => string.IsNullOrEmpty((string)f["element_unique_id"])))
                return Error(400, "Every fixture needs a distinct element_unique_id.");
            return null;
        }

        /// <summary>The catalogue room whose source references hold the fixture's detected room, or why there is none.</summary>
        static (int? Room, string Reason) Resolve(Project p, JsonNode fixture)
        {
            var detected = fixture["detected_room"];
            if (detected == null) return (null, (string)fixture["unresolved_reason"] ?? "no_containing_room");
            var matches = p.Rooms.Where(room => room["source_references"].AsArray()
                .Any(s => ReferenceKeys.All(k => JsonNode.DeepEquals(s[k], detected[k])))).ToList();
            return matches.Count == 1 ? ((int)matches[0]["id"], null)
                : (null, matches.Count == 0 ? "room_not_in_catalog" : "ambiguous_catalog_mapping");
        }

        static string Action(Project p, Import import, Row row)
        {
            if (row.Excluded) return "exclude";
            if (!p.Fixtures.TryGetValue(row.UniqueId, out var known)) return "add";
            return known.Missing || known.RoomId != row.RoomId || known.Tag != row.Tag ? "update" : "unchanged";
        }

        static List<int> Missing(Project p, Import import) => p.Fixtures
            .Where(f => f.Value.SourceModel == import.SourceModel && !f.Value.Missing && !import.Rows.Any(r => r.UniqueId == f.Key))
            .Select(f => f.Value.Id).OrderBy(id => id).ToList();

        static JsonObject Summary(Project p, Import import) => new JsonObject
        {
            ["id"] = import.Id, ["status"] = import.Status, ["review_token"] = import.Token,
            ["fixtures"] = new JsonArray(import.Rows.Select(row => (JsonNode)new JsonObject
            {
                ["element_unique_id"] = row.UniqueId, ["action"] = Action(p, import, row), ["room_id"] = row.RoomId, ["excluded"] = row.Excluded,
                ["conflicts"] = row.RoomId == null && !row.Excluded ? new JsonArray("No shared room assigned; assign one or exclude the fixture.") : new JsonArray(),
                ["unresolved_reason"] = row.RoomId == null ? row.Reason : null
            }).ToArray()),
            ["missing_fixture_ids"] = new JsonArray(Missing(p, import).Select(id => (JsonNode)id).ToArray())
        };
    }
}
