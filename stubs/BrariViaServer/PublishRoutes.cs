// Stand-in for BrariVia's web server (not on this machine): the sheet publisher's routes under /api/cli/proxy/.
// Open change requests, publication targets (sheet histories, bindings, packages), equipment targets by kind,
// publications (idempotent by key, one receipt per sheet, each sheet's package kept once finalized), sheet uploads
// checked against their SHA-256, finalize, publication status and change-request status with the checks this server
// runs on what it was sent.
// In-memory, one state per server instance.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BrariViaServer;

public sealed class PublishRoutes : IServerArea
{
    const string Root = "/projects/{project:int}/drawings/";
    const int PageSize = 50;
    readonly object gate = new();
    readonly Dictionary<string, Publication> publications = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> keys = new(StringComparer.Ordinal);
    readonly List<ChangeRequest> requests = new();
    readonly List<History> histories = new();
    readonly List<(int Project, string Kind, string Label)> equipment = new();
    readonly List<(int Project, int Id, string Code, string Name)> packages = new();
    CoreRoutes store;

    sealed class Publication
    {
        public string Id, Key, Status = "receiving"; public int Project, Model; public JsonObject Request;
        public ChangeRequest Change; public List<Receipt> Sheets = new();
    }
    sealed class Receipt
    {
        public string UniqueId, Number, Title, SheetId, Status = "awaiting_upload", Alignment = "pending", Error, Workspace,
            UploadId, VersionId, PdfSha, ModelSha;
        public double Width, Height; public byte[] Pdf; public JsonObject Model; public bool SetsPackage; public int? Package;
    }
    sealed class ChangeRequest
    {
        public int Project, Number, Model; public string State = "open", ChecksState = "pending", Processing = "waiting";
        public DateTime Created = DateTime.UtcNow; public JsonArray Versions = new(), Checks = new();
    }
    sealed class History { public string Id, Number, Title, UniqueId, Category = ""; public int Project, Model; public bool Pdf; public int? Package; }

    /// <summary>A terminal unit or AHU of the project (the server's equipment schedule; tests seed it).</summary>
    public void AddEquipmentTarget(int project, string kind, string label)
    {
        lock (gate) equipment.Add((project, kind, label));
    }

    /// <summary>A package the project's sheets can be published in (the web app's package list; tests seed it); returns its id.</summary>
    public int AddPackage(int project, string code, string name)
    {
        lock (gate)
        {
            int id = packages.Count + 1;
            packages.Add((project, id, code, name));
            return id;
        }
    }

    public void Map(ServerApp server, RouteGroupBuilder app)
    {
        store = server.Store;
        app.MapGet(Root + "change-requests/", (int project, int model_id, string state, int? offset) =>
        {
            lock (gate)
            {
                var open = requests.Where(r => r.Project == project && r.Model == model_id && r.State == (state ?? "open")).OrderBy(r => r.Number).ToList();
                int start = Math.Max(0, offset ?? 0);
                var page = open.Skip(start).Take(PageSize).Select(r => (JsonNode)new JsonObject { ["number"] = r.Number, ["state"] = r.State });
                int? next = start + PageSize < open.Count ? start + PageSize : null;
                return Results.Json(new JsonObject { ["model_id"] = model_id, ["change_requests"] = new JsonArray(page.ToArray()), ["next_offset"] = next });
            }
        });
        app.MapGet(Root + "publication-targets/", (int project, int? model_id) =>
        {
            lock (gate)
            {
                var own = histories.Where(h => h.Project == project && (model_id is null || h.Model == model_id)).ToList();
                return Results.Json(new JsonObject
                {
                    ["sheets"] = new JsonArray(own.Select(h => (JsonNode)new JsonObject { ["id"] = h.Id, ["number"] = h.Number, ["title"] = h.Title, ["pdf_history"] = h.Pdf, ["package_id"] = h.Package, ["category"] = h.Category }).ToArray()),
                    ["bindings"] = new JsonArray(own.Where(h => h.UniqueId != null).Select(h => (JsonNode)new JsonObject { ["unique_id"] = h.UniqueId, ["sheet_id"] = h.Id, ["number"] = h.Number, ["package_id"] = h.Package }).ToArray()),
                    ["packages"] = new JsonArray(packages.Where(p => p.Project == project).Select(p => (JsonNode)new JsonObject { ["id"] = p.Id, ["code"] = p.Code, ["name"] = p.Name }).ToArray())
                });
            }
        });
        app.MapGet(Root + "equipment-targets/", (int project, string kind) =>
        {
            lock (gate)
                return Results.Json(new JsonArray(equipment.Where(e => e.Project == project && e.Kind == kind).Select(e => (JsonNode)new JsonObject { ["kind"] = e.Kind, ["label"] = e.Label }).ToArray()));
        });
        app.MapPost(Root + "publications/", async (int project, HttpRequest http) =>
        {
            JsonObject body;
            try { body = await JsonNode.ParseAsync(http.Body) as JsonObject; } catch (System.Text.Json.JsonException) { body = null; }
            lock (gate) return Create(project, body);
        });
        app.MapGet(Root + "publications/{id}/", (int project, string id) =>
        {
            lock (gate) return Find(project, id) is { } p ? Results.Json(Status(p)) : Problem(404, "No such publication.");
        });
        app.MapPost(Root + "publications/{id}/sheets/", async (int project, string id, HttpRequest http) =>
        {
            if (!http.HasFormContentType) return Problem(400, "Send the sheet as multipart form data.");
            var form = await http.ReadFormAsync();
            var files = new Dictionary<string, byte[]>();
            foreach (var file in form.Files)
            {
                using var buffer = new MemoryStream();
                await file.CopyToAsync(buffer);
                files[file.Name] = buffer.ToArray();
            }
            lock (gate) return Upload(project, id, form["unique_id"], form["pdf_sha256"], form["model_sha256"], files);
        }).DisableAntiforgery();
        app.MapPost(Root + "publications/{id}/finalize/", (int project, string id) =>
        {
            lock (gate) return Finalize(project, id);
        });
        app.MapGet(Root + "change-requests/{number:int}/status/", (int project, int number) =>
        {
            lock (gate)
            {
                var change = requests.FirstOrDefault(r => r.Project == project && r.Number == number);
                if (change is null) return Problem(404, "No such change request.");
                return Results.Json(new JsonObject
                {
                    ["number"] = change.Number, ["state"] = change.State, ["checks_state"] = change.ChecksState, ["processing"] = change.Processing,
                    ["pipeline_configured"] = true, ["requires_approval"] = false, ["approved_at"] = null, ["created_at"] = change.Created.ToString("O"),
                    ["agent_prompt"] = null, ["versions"] = change.Versions.DeepClone(), ["checks"] = change.Checks.DeepClone()
                });
            }
        });
    }

    static IResult Problem(int status, string detail) => Results.Json(new JsonObject { ["detail"] = detail }, statusCode: status);

    Publication Find(int project, string id) => publications.TryGetValue(id ?? "", out var p) && p.Project == project ? p : null;

    IResult Create(int project, JsonObject body)
    {
        if (body is null || !Guid.TryParse((string)body["key"], out _) || (int?)body["schema_version"] != 1 || body["model_id"]?.GetValueKind() != System.Text.Json.JsonValueKind.Number
            || body["sheets"] is not JsonArray sheets || sheets.Count is < 1 or > 1000 || body["options"] is not JsonObject)
            return Problem(400, "A publication needs key, schema_version 1, model_id, options and 1 to 1000 sheets.");
        string key = project + "|" + (string)body["key"];
        if (keys.TryGetValue(key, out var known))
        {
            var existing = publications[known];
            return JsonNode.DeepEquals(existing.Request, body) ? Results.Json(Status(existing)) : Problem(409, "This key already names a different publication.");
        }
        var uids = sheets.Select(s => (string)s?["unique_id"]).ToList();
        if (uids.Any(string.IsNullOrWhiteSpace) || uids.Distinct(StringComparer.Ordinal).Count() != uids.Count)
            return Problem(400, "Every sheet needs a distinct unique_id.");
        int model = (int)body["model_id"];
        if (!store.Models.Any(m => m.Id == model && m.Project == project && m.Identity == (string)body["model_identity"]))
            return Problem(400, "model_id and model_identity must name a Revit model registered to this project.");
        foreach (var sheet in sheets)
            if (sheet["sheet_id"] is JsonNode history && !histories.Any(h => h.Project == project && h.Id == (string)history))
                return Problem(400, "Unknown sheet history: " + history);
            else if (((JsonObject)sheet).TryGetPropertyValue("package_id", out var package) && package is not null
                && !(package is JsonValue value && value.TryGetValue(out int id) && packages.Any(p => p.Project == project && p.Id == id)))
                return Problem(400, "Unknown package: " + package.ToJsonString());
        ChangeRequest change;
        var target = body["change_request_id"];
        if (target?.GetValueKind() == System.Text.Json.JsonValueKind.String && (string)target == "new")
        {
            change = new ChangeRequest { Project = project, Model = model, Number = requests.Where(r => r.Project == project).Select(r => r.Number).DefaultIfEmpty(0).Max() + 1 };
            requests.Add(change);
        }
        else
        {
            int? number = target?.GetValueKind() == System.Text.Json.JsonValueKind.Number ? (int)target : null;
            change = requests.FirstOrDefault(r => r.Project == project && r.Number == number && r.State == "open" && r.Model == model);
            if (change is null) return Problem(400, "change_request_id must be \"new\" or an open change request of this model.");
        }
        var publication = new Publication { Id = Guid.NewGuid().ToString("D"), Key = key, Project = project, Model = model, Request = (JsonObject)body.DeepClone(), Change = change };
        foreach (var sheet in sheets)
            publication.Sheets.Add(new Receipt
            {
                UniqueId = (string)sheet["unique_id"], Number = (string)sheet["number"] ?? "", Title = (string)sheet["title"] ?? "", SheetId = (string)sheet["sheet_id"],
                Width = (double?)sheet["width_points"] ?? 0, Height = (double?)sheet["height_points"] ?? 0,
                SetsPackage = ((JsonObject)sheet).ContainsKey("package_id"), Package = (int?)sheet["package_id"]
            });
        publications[publication.Id] = publication;
        keys[key] = publication.Id;
        return Results.Json(Status(publication), statusCode: 201);
    }

    IResult Upload(int project, string id, string uid, string pdfSha, string modelSha, Dictionary<string, byte[]> files)
    {
        var publication = Find(project, id);
        if (publication is null) return Problem(404, "No such publication.");
        var receipt = publication.Sheets.FirstOrDefault(s => s.UniqueId == uid);
        if (receipt is null) return Problem(404, "This sheet is not part of the publication.");
        if (!files.TryGetValue("pdf", out var pdf) || Sha(pdf) != pdfSha?.ToLowerInvariant())
            return Problem(400, "pdf_sha256 does not match the uploaded PDF.");
        if (pdf.Length < 5 || System.Text.Encoding.ASCII.GetString(pdf, 0, 5) != "%PDF-") return Problem(400, "The sheet file is not a PDF.");
        files.TryGetValue("model", out var model);
        if (model != null && Sha(model) != modelSha?.ToLowerInvariant()) return Problem(400, "model_sha256 does not match the uploaded model file.");
        if (receipt.UploadId != null)
            return receipt.PdfSha == Sha(pdf) && receipt.ModelSha == (model == null ? null : Sha(model)) ? Results.Json(Json(receipt)) : Problem(409, "This sheet was already received with other files.");
        if (publication.Status != "receiving") return Problem(409, "The publication is already finalized.");
        JsonObject data = null;
        if (model != null)
            try
            {
                using var gzip = new GZipStream(new MemoryStream(model), CompressionMode.Decompress);
                data = JsonNode.Parse(gzip) as JsonObject ?? throw new System.Text.Json.JsonException();
            }
            catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException) { return Problem(400, "The model file is not gzip JSON."); }
        receipt.Pdf = pdf; receipt.Model = data; receipt.PdfSha = Sha(pdf); receipt.ModelSha = model == null ? null : Sha(model);
        receipt.UploadId = Guid.NewGuid().ToString("D"); receipt.VersionId = Guid.NewGuid().ToString("D"); receipt.Status = "received";
        return Results.Json(Json(receipt), statusCode: 201);
    }

    IResult Finalize(int project, string id)
    {
        var publication = Find(project, id);
        if (publication is null) return Problem(404, "No such publication.");
        if (publication.Status == "complete") return Results.Json(Status(publication));
        var missing = publication.Sheets.Where(s => s.UploadId == null).Select(s => s.Number).ToList();
        if (missing.Count > 0) return Problem(409, "Sheets not uploaded: " + string.Join(", ", missing));
        var change = publication.Change;
        foreach (var sheet in publication.Sheets)
        {
            var history = histories.FirstOrDefault(h => h.Project == project && h.Id == sheet.SheetId);
            if (history is null) histories.Add(history = new History { Id = Guid.NewGuid().ToString("D"), Project = project });
            history.Model = publication.Model; history.Number = sheet.Number; history.Title = sheet.Title; history.UniqueId = sheet.UniqueId; history.Pdf = true;
            if (sheet.SetsPackage) history.Package = sheet.Package;
            var page = Regex.Match(System.Text.Encoding.Latin1.GetString(sheet.Pdf), @"/MediaBox\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)");
            double Box(int i) => double.Parse(page.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture);
            bool aligned = page.Success && Math.Abs(Box(3) - Box(1) - sheet.Width) <= 2 && Math.Abs(Box(4) - Box(2) - sheet.Height) <= 2;
            sheet.Alignment = aligned ? "aligned" : "unverified"; sheet.Status = "published";
            sheet.Workspace = $"/?project={project}&change_request={change.Number}&sheet={Uri.EscapeDataString(sheet.UniqueId)}";
            change.Versions.Add(new JsonObject
            {
                ["id"] = sheet.VersionId, ["number"] = sheet.Number, ["title"] = sheet.Title, ["model_id"] = publication.Model,
                ["model_identity"] = (string)publication.Request["model_identity"], ["publication_id"] = publication.Id, ["sheet_unique_id"] = sheet.UniqueId
            });
        }
        publication.Status = "complete";
        change.Checks = Checks(publication);
        change.ChecksState = change.Checks.Any(c => (bool)c["required"] && (string)c["status"] == "failed") ? "failed" : "passed";
        change.Processing = "complete";
        return Results.Json(Status(publication));
    }

    // The server's own checks on what was uploaded: model data present, QC errors in the model data, PDF page size.
    static JsonArray Checks(Publication publication)
    {
        var options = publication.Request["options"];
        bool wantsModel = (bool?)options?["include_model_data"] == true || (bool?)options?["run_model_qc"] == true;
        var missing = new JsonArray(); var qc = new JsonArray(); var size = new JsonArray();
        foreach (var sheet in publication.Sheets)
        {
            if (wantsModel && sheet.Model == null)
                missing.Add(Finding("missing-model:" + sheet.UniqueId, "major", "Sheet " + sheet.Number + " has no model data", "Capture the sheet with model data and publish it again.", sheet, null, null));
            if (sheet.Alignment != "aligned")
                size.Add(Finding("page-size:" + sheet.UniqueId, "warning", "Sheet " + sheet.Number + " PDF page differs from the sheet size", "Export the PDF at sheet size and 100 percent zoom.", sheet, null, null));
            foreach (var issue in (sheet.Model?["qc"]?["issues"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Where(i => (string)i["severity"] == "error"))
            {
                var viewport = (sheet.Model["viewports"] as JsonArray ?? new JsonArray()).FirstOrDefault(v => (string)v?["view_unique_id"] == (string)issue["view_unique_id"]);
                qc.Add(Finding((string)issue["check_id"] + ":" + (string)issue["source_unique_id"], "error", (string)issue["message"], (string)issue["recommendation"], sheet,
                    (string)viewport?["unique_id"], issue["element"] as JsonObject));
            }
        }
        return new JsonArray(
            Check("model-data", "Model data present", true, wantsModel, missing),
            Check("model-qc", "Model QC errors", true, (bool?)options?["run_model_qc"] == true, qc),
            Check("pdf-page-size", "PDF matches the sheet size", false, true, size));
    }

    static JsonObject Check(string key, string name, bool required, bool applies, JsonArray findings) => new()
    {
        ["id"] = key, ["rule_key"] = key, ["name"] = name, ["required"] = required,
        ["status"] = !applies ? "not_applicable" : findings.Count > 0 ? "failed" : "passed",
        ["summary"] = !applies ? "Not requested for this publication." : findings.Count + " finding(s).", ["findings"] = findings
    };

    static JsonObject Finding(string key, string severity, string title, string description, Receipt sheet, string viewport, JsonObject source) => new()
    {
        ["key"] = key, ["severity"] = severity, ["title"] = title, ["description"] = description ?? "",
        ["locations"] = new JsonArray(new JsonObject
        {
            ["version_id"] = sheet.VersionId, ["viewport_unique_id"] = viewport, ["bbox"] = null,
            ["element_sources"] = source == null ? new JsonArray() : new JsonArray(source.DeepClone())
        })
    };

    static JsonObject Json(Receipt s) => new()
    {
        ["unique_id"] = s.UniqueId, ["number"] = s.Number, ["status"] = s.Status, ["alignment"] = s.Alignment, ["error"] = s.Error,
        ["workspace_url"] = s.Workspace, ["upload_id"] = s.UploadId, ["version_id"] = s.VersionId, ["pdf_sha256"] = s.PdfSha, ["model_sha256"] = s.ModelSha
    };

    static JsonObject Status(Publication p) => new()
    {
        ["id"] = p.Id, ["project_id"] = p.Project, ["model_id"] = p.Model, ["status"] = p.Status,
        ["change_request_id"] = p.Change.Number, ["change_request_number"] = p.Change.Number, ["change_request_state"] = p.Change.State,
        ["checks_state"] = p.Change.ChecksState, ["sheets"] = new JsonArray(p.Sheets.Select(s => (JsonNode)Json(s)).ToArray())
    };

    static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
