// Stand-in for BrariVia's server: the core proxy routes every tool uses — the project catalog (seeded from
// appsettings.json; tests may add more), the Revit model registrations, and the add-in version check.
using System.Text.Json.Nodes;

namespace BrariViaServer
{
    public sealed class CoreRoutes : IServerArea
    {
        public sealed class Project
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string RevitFileName { get; set; }
        }

        public sealed class RevitModel
        {
            public int Id { get; set; }
            public int Project { get; set; }
            public string Identity { get; set; }
            public string Discipline { get; set; }
            public string DisplayName { get; set; }
        }

        readonly IConfiguration settings;
        readonly object sync = new object();
        readonly List<Project> projects = new List<Project>();
        readonly List<RevitModel> models = new List<RevitModel>();

        public CoreRoutes(IConfiguration settings)
        {
            this.settings = settings;
            foreach (var seeded in settings.GetSection("BrariVia:Projects").GetChildren())
                AddProject(seeded["Name"], seeded["RevitFileName"]);
        }

        public Project AddProject(string name, string revitFileName)
        {
            lock (sync)
            {
                var project = new Project { Id = projects.Count + 1, Name = name, RevitFileName = revitFileName };
                projects.Add(project);
                return project;
            }
        }

        public Project FindProject(int id) { lock (sync) return projects.FirstOrDefault(p => p.Id == id); }

        public IReadOnlyList<RevitModel> Models { get { lock (sync) return models.ToList(); } }

        public void Map(ServerApp server, RouteGroupBuilder proxy)
        {
            proxy.MapGet("/projects/", () =>
            {
                lock (sync) return Results.Json(projects.Select(p => new { id = p.Id, name = p.Name, revit_file_name = p.RevitFileName }).ToList());
            });
            proxy.MapGet("/revit-models/", (string identity, int? project) =>
            {
                lock (sync)
                    return Results.Json(models.Where(m => (identity == null || m.Identity == identity) && (project == null || m.Project == project))
                        .Select(Json).ToList());
            });
            proxy.MapPost("/revit-models/", async (HttpRequest request) =>
            {
                var body = await AuthRoutes.Body(request) as JsonObject;
                var errors = new Dictionary<string, string[]>();
                int? project = body?["project"] is JsonValue p && p.TryGetValue(out int id) ? id : null;
                if (project == null || FindProject(project.Value) == null) errors["project"] = new[] { "Invalid pk - object does not exist." };
                foreach (var field in new[] { "identity", "discipline", "display_name" })
                    if (!(body?[field] is JsonValue v && v.TryGetValue(out string s) && !string.IsNullOrWhiteSpace(s)))
                        errors[field] = new[] { "This field is required." };
                lock (sync)
                {
                    if (errors.Count == 0 && models.Any(m => m.Project == project && m.Identity == (string)body["identity"]))
                        errors["identity"] = new[] { "This model is already registered in the project." };
                    if (errors.Count > 0) return Results.Json(errors, statusCode: 400);
                    var model = new RevitModel
                    {
                        Id = models.Count + 1, Project = project.Value, Identity = (string)body["identity"],
                        Discipline = (string)body["discipline"], DisplayName = (string)body["display_name"]
                    };
                    models.Add(model);
                    return Results.Json(Json(model), statusCode: 201);
                }
            });
            proxy.MapGet("/revit-addin/version/", (HttpRequest request) => Results.Json(new
            {
                version = settings["BrariVia:LatestAddinVersion"],
                download_page_url = request.Scheme + "://" + request.Host + settings["BrariVia:DownloadPagePath"]
            }));
        }

        static object Json(RevitModel m) =>
            new { id = m.Id, project = m.Project, identity = m.Identity, discipline = m.Discipline, display_name = m.DisplayName };
    }
}
