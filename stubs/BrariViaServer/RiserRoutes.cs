// Stand-in for BrariVia's server: a project's riser diagrams (the drawings authored on the web app), under
// /api/cli/proxy/projects/{project}/riser-diagrams/. Per server instance it holds the diagrams and each project's
// sheet drawing area ("frame"); a test fills them with AddDiagram/SetFrame, or the server reads them at start from the
// JSON file named by the setting BrariVia:RiserDiagramsFile ({"frames":{"<project>":{width_in,height_in}},
// "diagrams":[{project, name, layout}]}). Each diagram sent says whether it `fits` the project's frame.
using System.Text.Json.Nodes;

namespace BrariViaServer
{
    public sealed class RiserRoutes : IServerArea
    {
        readonly Dictionary<int, JsonObject> diagrams = new Dictionary<int, JsonObject>();
        readonly Dictionary<int, (double Width, double Height)> frames = new Dictionary<int, (double, double)>();
        readonly object gate = new object();
        int nextId;

        public RiserRoutes(IConfiguration settings)
        {
            string file = settings?["BrariVia:RiserDiagramsFile"];
            if (string.IsNullOrWhiteSpace(file)) return;
            var store = JsonNode.Parse(File.ReadAllText(file));
            foreach (var (project, frame) in store["frames"]?.AsObject() ?? new JsonObject())
                SetFrame(int.Parse(project), (double)frame["width_in"], (double)frame["height_in"]);
            foreach (var diagram in store["diagrams"]?.AsArray() ?? new JsonArray())
                AddDiagram((int)diagram["project"], (string)diagram["name"], diagram["layout"].AsObject());
        }

        /// <summary>Stores a diagram of a project: `layout` holds `primitives` in paper inches (y down) and may give
        /// width_in/height_in; otherwise the extent of its primitives is used. Returns the diagram's id.</summary>
        public int AddDiagram(int project, string name, JsonObject layout)
        {
            lock (gate)
            {
                var id = ++nextId;
                var stored = (JsonObject)layout.DeepClone();
                var primitives = stored["primitives"] as JsonArray ?? new JsonArray();
                stored["primitives"] = primitives;
                stored["width_in"] ??= primitives.Select(p => new[] { (double?)p["x1"], (double?)p["x2"], (double?)p["x"] + ((double?)p["w"] ?? 0) }.Max() ?? 0).DefaultIfEmpty(0).Max();
                stored["height_in"] ??= primitives.Select(p => new[] { (double?)p["y1"], (double?)p["y2"], (double?)p["y"] + ((double?)p["h"] ?? 0) }.Max() ?? 0).DefaultIfEmpty(0).Max();
                diagrams[id] = new JsonObject { ["id"] = id, ["project"] = project, ["name"] = name, ["layout"] = stored };
                return id;
            }
        }

        /// <summary>Sets a project's sheet drawing area, against which `fits` is computed.</summary>
        public void SetFrame(int project, double widthInches, double heightInches)
        {
            lock (gate) frames[project] = (widthInches, heightInches);
        }

        public void Map(ServerApp server, RouteGroupBuilder proxy)
        {
            var risers = proxy.MapGroup("/projects/{project:int}/riser-diagrams").AddEndpointFilter(PlumbingRoutes.KnownProject(server));
            risers.MapGet("/", (int project) =>
            {
                lock (gate)
                    return Results.Json(new JsonArray(diagrams.Values.Where(d => (int)d["project"] == project).OrderBy(d => (string)d["name"])
                        .Select(d => (JsonNode)new JsonObject { ["id"] = (int)d["id"], ["name"] = (string)d["name"], ["fits"] = (bool)Sent(d)["layout"]["fits"] }).ToArray()));
            });
            risers.MapGet("/{id:int}/", (int project, int id) =>
            {
                lock (gate)
                    return diagrams.TryGetValue(id, out var d) && (int)d["project"] == project
                        ? Results.Json(Sent(d))
                        : Results.Json(new { detail = "No such riser diagram in this project." }, statusCode: 404);
            });
        }

        /// <summary>The diagram as the add-in reads it, with `fits` (and `frame`) against the project's drawing area;
        /// without a frame there is nothing it could overflow.</summary>
        JsonObject Sent(JsonObject diagram)
        {
            var sent = (JsonObject)diagram.DeepClone();
            var layout = sent["layout"].AsObject();
            if (frames.TryGetValue((int)diagram["project"], out var frame))
            {
                layout["frame"] = new JsonObject { ["width_in"] = frame.Width, ["height_in"] = frame.Height };
                layout["fits"] = (double)layout["width_in"] <= frame.Width + 1e-9 && (double)layout["height_in"] <= frame.Height + 1e-9;
            }
            else layout["fits"] = true;
            return sent;
        }
    }
}
