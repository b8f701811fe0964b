/*
 * Turns a server's JSON status for a change request into display-ready check feedback, maps a
 * stored issue back to a model element for navigation, tracks per-sheet package choices, turns PDF
 * export settings into Revit export options, and picks a phase mode for linked models.
 * PublicationFeedback.Read writes metadata keys onto each issue, and
 * PublicationNavigationTarget.Resolve later reads those same keys back, so the key names in both
 * methods must stay in step. PublicationPackages keeps per-sheet overrides that are dropped
 * whenever the selected project changes. The PDF and phase helpers hold no state and throw
 * InvalidOperationException on values outside their fixed lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    /// <summary>
    /// Only Read fills the properties, through their private setters.
    /// </summary>
    public sealed class PublicationFeedback
    {
        /// <summary>
        /// Throws unless status is an object with a checks array; every other field is optional and
        /// falls back to 'Unknown', empty strings or the current UTC time. Each check becomes one
        /// QcCheckResult, and each combination of finding, location and element source becomes one
        /// QcIssue, so a finding with 2 locations each citing 3 sources yields 6 issues.
        /// </summary>
        public static PublicationFeedback Read(JToken status)
        {
            if (!(status is JObject) || !(status["checks"] is JArray checks)) { throw new InvalidOperationException("The server returned incomplete drawing check feedback. Refresh server status."); }
            string state = (string)status["state"], checksState = (string)status["checks_state"];
            // An explicit false for pipeline_configured replaces the checks text; a missing or
            // null value falls through to the humanized checks_state.
            string processing = (bool?)status["pipeline_configured"] == false ? "Not configured" : Human(checksState);
            // A missing or unparseable created_at falls back to the current time instead of
            // failing.
            var result = new QcRunResult { Label = "Change request #" + status["number"], StartedAtUtc = DateTime.TryParse((string)status["created_at"], out DateTime created) ? created.ToUniversalTime() : DateTime.UtcNow, UploadStatus = "Current · " + Human(state) + " · Checks: " + processing };
            // Versions are indexed by id so each location can find its sheet; ToDictionary throws
            // on a duplicate id or on a null id.
            var versions = (status["versions"] as JArray ?? new JArray()).OfType<JObject>().ToDictionary(item => (string)item["id"], StringComparer.Ordinal);
            foreach (JObject checkRun in checks.OfType<JObject>())
            {
                string resultStatus = (string)checkRun["status"] ?? "unknown";
                // Only an explicit true marks a check Required; missing or null means Advisory.
                string phase = (bool?)checkRun["required"] == true ? "Required" : "Advisory";
                // Findings are read from the check itself first, then from its nested result
                // object.
                JArray findings = checkRun["findings"] as JArray ?? checkRun["result"]?["findings"] as JArray ?? new JArray();
                // not_applicable counts as passed; Notes falls back from summary to error to an
                // empty string and is reused below as the message of last resort.
                var check = new QcCheckResult { CheckId = (string)checkRun["rule_key"], CheckName = (string)checkRun["name"], Phase = phase, Passed = resultStatus == "passed" || resultStatus == "not_applicable", ResultStatus = Human(resultStatus), Notes = (string)checkRun["summary"] ?? (string)checkRun["error"] ?? "" };
                result.Checks.Add(check);
                foreach (JObject finding in findings.OfType<JObject>())
                {
                    JArray locations = finding["locations"] as JArray ?? new JArray();
                    // A finding without locations gets one empty placeholder location so it still
                    // produces an issue, with empty sheet fields.
                    if (locations.Count == 0) { locations = new JArray(new JObject()); }
                    foreach (JObject location in locations.OfType<JObject>())
                    {
                        // On a miss, version stays null, so sheet number and title become empty
                        // strings and the navigation metadata below is skipped.
                        versions.TryGetValue((string)location["version_id"] ?? "", out JObject version);
                        JArray sources = location["element_sources"] as JArray ?? new JArray();
                        // A null placeholder source likewise keeps one issue per location; that
                        // issue has no element id and no element_source metadata.
                        if (sources.Count == 0) { sources = new JArray(JValue.CreateNull()); }
                        foreach (JToken source in sources)
                        {
                            // Message prefers title, then description, then the check notes;
                            // Recommendation repeats the description when present.
                            var issue = new QcIssue { CheckId = check.CheckId, CheckName = check.CheckName, Phase = phase, Severity = Severity((string)finding["severity"], resultStatus), Message = (string)finding["title"] ?? (string)finding["description"] ?? check.Notes, Recommendation = (string)finding["description"] ?? "", SheetNumber = (string)version?["number"] ?? "", SheetName = (string)version?["title"] ?? "", ElementUniqueId = (string)(source as JObject)?["element_unique_id"] };
                            // Joins check id, finding key, version, viewport, compact bbox JSON
                            // and compact source JSON with colons; null parts become empty, so an
                            // issue with only check id 7 gets the key '7:::::'.
                            issue.Metadata["feedback_key"] = string.Join(":", (string)checkRun["id"], (string)finding["key"], (string)location["version_id"], (string)location["viewport_unique_id"], location["bbox"]?.ToString(Newtonsoft.Json.Formatting.None), source?.ToString(Newtonsoft.Json.Formatting.None));
                            // Navigation metadata is attached only when a real source object and a
                            // matched version both exist; without element_source, Resolve returns
                            // null.
                            if (source is JObject verifiedSource && version != null)
                            {
                                // Cloned so the stored metadata is detached from the server
                                // response tree.
                                issue.Metadata["element_source"] = verifiedSource.DeepClone();
                                issue.Metadata["publication_model_id"] = (int?)version["model_id"];
                                issue.Metadata["publication_model_identity"] = (string)version["model_identity"];
                                issue.Metadata["publication_id"] = (string)version["publication_id"];
                                issue.Metadata["sheet_unique_id"] = (string)version["sheet_unique_id"];
                                issue.Metadata["viewport_unique_id"] = (string)location["viewport_unique_id"];
                            }
                            result.Issues.Add(issue);
                            check.IssueCount++;
                        }
                    }
                }
                // A failing or unverifiable check with no located findings still gets one
                // synthetic issue, so it does not vanish from the issue list; failed maps to
                // error, the other statuses to warning.
                if (check.IssueCount == 0 && (resultStatus == "failed" || resultStatus == "unable" || resultStatus == "error" || resultStatus == "unverified_pass"))
                {
                    result.Issues.Add(new QcIssue { CheckId = check.CheckId, CheckName = check.CheckName, Phase = phase, Severity = resultStatus == "failed" ? "error" : "warning", Message = string.IsNullOrWhiteSpace(check.Notes) ? Human(resultStatus) + "; inspect this check in BrariVia." : check.Notes, Recommendation = "No verified model location is available for this result." });
                    check.IssueCount++;
                }
            }
            // Uses the raw status of every check, so a single check waiting for an agent switches
            // the guidance and exposes the agent prompt.
            bool waitingForAgent = checks.Any(j => (string)j["status"] == "waiting_for_agent");
            // The first matching branch wins: a waiting agent outranks every state, and a required
            // approval with approved_at missing or JSON null outranks the plain passed message.
            string guidance = waitingForAgent ? "Waiting AI checks need an engineer's connected agent. Copy the prompt into Claude Code or Codex connected to BrariVia, or run /mcp__<server>__run_ci " + status["number"] + ". The agent must read and report the scoped evidence."
                : state == "open" && checksState == "passed" && (bool?)status["requires_approval"] == true && (status["approved_at"] == null || status["approved_at"].Type == JTokenType.Null) ? "Checks passed. Another project engineer must approve this change request in BrariVia before it can merge."
                : state == "open" && checksState == "passed" ? "Checks passed. Open this change request in BrariVia to review its approval and merge state."
                : state == "open" && checksState == "failed" ? "Fix the failed checks and publish updated sheets to this same change request. Review the findings before republishing."
                : state == "merged" ? "These sheets have merged into Current."
                : state == "closed" ? "This change request is closed. Reopen it in BrariVia before publishing another update."
                : "Processing and check results refresh automatically while this publisher is open.";
            string detail = guidance;
            // When the pipeline is explicitly unconfigured and an open request reports passed,
            // this replaces the guidance chosen above, even the agent message, using the same
            // approval test.
            if ((bool?)status["pipeline_configured"] == false && state == "open" && checksState == "passed")
                detail = (bool?)status["requires_approval"] == true && (status["approved_at"] == null || status["approved_at"].Type == JTokenType.Null) ? "Drawing CI checks are not configured. Another project engineer must approve this change request before it can merge." : "Drawing CI checks are not configured. Open this change request in BrariVia to review its merge state.";
            // Terminal is true only for merged or closed; AgentPrompt stays null unless some check
            // is waiting for an agent.
            return new PublicationFeedback { Summary = "Change request #" + status["number"] + " · " + Human(state) + " · Checks: " + processing + " · Processing: " + Human((string)status["processing"]), Guidance = detail, AgentPrompt = waitingForAgent ? (string)status["agent_prompt"] : null, Terminal = state == "merged" || state == "closed", State = state, Result = result };
        }
        /// <summary>
        /// Blank values read 'Unknown'; underscores become spaces, so 'waiting_for_agent' shows as
        /// 'waiting for agent'.
        /// </summary>
        private static string Human(string value) => string.IsNullOrWhiteSpace(value) ? "Unknown" : value.Replace('_', ' ');
        /// <summary>
        /// A recognised finding severity wins; otherwise the check status decides, so an unlabelled
        /// finding of a failed check is an error and of any other check is info.
        /// </summary>
        private static string Severity(string severity, string state) => severity == "critical" || severity == "major" || severity == "error" ? "error" : severity == "minor" || severity == "warning" ? "warning" : state == "failed" ? "error" : "info";
        public PublicationFeedback() { }
        public string Summary { get; private set; }
        public string Guidance { get; private set; }
        public string AgentPrompt { get; private set; }
        public bool Terminal { get; private set; }
        public string State { get; private set; }
        public QcRunResult Result { get; private set; }
    }

    public sealed class PublicationNavigationTarget
    {
        public PublicationNavigationTarget() { }
        /// <summary>
        /// Returns null at the first failed test instead of throwing, so callers treat null as
        /// unable to navigate. The issue must carry element_source metadata from Read, and the
        /// packet's request must name the same model id and identity that Read recorded for the
        /// publication.
        /// </summary>
        public static PublicationNavigationTarget Resolve(QcIssue issue, JObject packet)
        {
            if (issue?.Metadata == null || packet?["request"] is not JObject request || !issue.Metadata.TryGetValue("element_source", out object sourceValue) || sourceValue is not JObject source) return null;
            string modelIdentity = (string)request["model_identity"];
            if (string.IsNullOrWhiteSpace(modelIdentity)) return null;
            // Metadata values are compared as text; a missing key and a stored null both read as
            // null.
            string String(string key) => issue.Metadata.TryGetValue(key, out object value) && value != null ? value.ToString() : null;

            // Two missing values compare equal here, so this test only rejects an actual mismatch.
            if (String("publication_model_id") != ((int?)request["model_id"])?.ToString(System.Globalization.CultureInfo.InvariantCulture) || String("publication_model_identity") != modelIdentity) return null;
            string elementId = (string)source["element_unique_id"], phaseKey = (string)source["phase_key"], occurrenceKey = (string)source["occurrence_key"];
            // model_id must be a JSON integer token; a numeric string is rejected even though the
            // cast could convert it.
            if (string.IsNullOrWhiteSpace(elementId) || string.IsNullOrWhiteSpace(phaseKey) || source["model_id"]?.Type != JTokenType.Integer) return null;
            int? model = (int?)source["model_id"];
            string publishingIdentity = modelIdentity, sourceIdentity = modelIdentity, linkUniqueId = null;
            // A host-model element with occurrence key 'host' navigates directly; anything else is
            // a linked occurrence that needs exactly one matching link entry in the packet.
            if (model != request["model_id"]?.Value<int?>() || occurrenceKey != "host")
            {
                // Linked navigation also requires the issue to come from the same publication as
                // the packet.
                if (String("publication_id") != (string)packet["publication_id"]) return null;
                JToken[] matches = ((packet["navigation"]?["links"] as JArray ?? new JArray()).Where(j => (int?)j["model_id"] == model && (string)j["occurrence_key"] == occurrenceKey)).ToArray();
                // Zero or several matches are ambiguous, so no target is returned.
                if (matches.Length != 1) return null;
                sourceIdentity = (string)matches[0]["identity"];
                linkUniqueId = (string)matches[0]["link_unique_id"];
                if (string.IsNullOrWhiteSpace(sourceIdentity) || string.IsNullOrWhiteSpace(linkUniqueId)) return null;
            }
            // For host elements SourceIdentity equals PublishingIdentity and LinkUniqueId stays
            // null.
            return new PublicationNavigationTarget { PublishingIdentity = publishingIdentity, SourceIdentity = sourceIdentity, ElementUniqueId = elementId, PhaseKey = phaseKey, LinkUniqueId = linkUniqueId, ViewportUniqueId = String("viewport_unique_id"), SheetUniqueId = String("sheet_unique_id") };
        }
        public string PublishingIdentity { get; private set; }
        public string SourceIdentity { get; private set; }
        public string ElementUniqueId { get; private set; }
        public string PhaseKey { get; private set; }
        public string LinkUniqueId { get; private set; }
        public string ViewportUniqueId { get; private set; }
        public string SheetUniqueId { get; private set; }
    }

    /// <summary>
    /// Catalog and Choices mirror the last loaded targets for the selected project, while overrides
    /// hold package picks made in this session, keyed by sheet unique id.
    /// </summary>
    public sealed class PublicationPackages
    {
        private readonly Dictionary<string, int?> overrides = new Dictionary<string, int?>(StringComparer.Ordinal);
        private int? project;

        public void SelectProject(int? value)
        {
            // Overrides survive reselecting the same project but are dropped on a switch; catalog
            // and choices are always reset and must be refilled by Load.
            if (project != value) overrides.Clear();
            project = value;
            Choices = new List<PublicationChoice>();
            Catalog = new JArray();
        }
        /// <summary>
        /// Clears overrides even when the project is already null, then deselects it.
        /// </summary>
        public void Clear() { overrides.Clear(); SelectProject(null); }
        public void Load(int projectId, JObject targets)
        {
            // Loading for another project resets state first, so the old project's overrides
            // cannot leak in.
            if (project != projectId) SelectProject(projectId);
            // Cloned so later edits to the caller's targets do not alter the catalog.
            Catalog = (JArray)(targets?["packages"] as JArray ?? new JArray()).DeepClone();
            Choices = PackageChoices(Catalog);
        }
        /// <summary>
        /// A null package id is stored as an explicit no-package choice and still outranks server
        /// bindings.
        /// </summary>
        public void Remember(string uniqueId, int? packageId) => overrides[uniqueId] = packageId;
        /// <summary>
        /// Lookup order: session override, then a binding matching the unique id, then the sheet
        /// record matching the history id, else null. A matching binding whose package_id is null
        /// still wins over the sheet record.
        /// </summary>
        public int? ForSheet(JObject targets, string uniqueId, string historyId) => overrides.TryGetValue(uniqueId, out int? stored) ? stored : (targets?["bindings"] as JArray)?.FirstOrDefault(b => (string)b["unique_id"] == uniqueId) is JToken binding ? (int?)binding["package_id"] : (int?)(targets?["sheets"] as JArray)?.FirstOrDefault(s => (string)s["id"] == historyId)?["package_id"];
        public void WriteSheet(JObject sheet, int? packageId)
        {
            // With no choices the project has no packages, so the field is removed instead of
            // being sent as null.
            if (Choices.Count > 0) sheet["package_id"] = packageId.HasValue ? new JValue(packageId.Value) : JValue.CreateNull(); else sheet.Remove("package_id");
        }
        public static List<PublicationChoice> PackageChoices(JArray packages)
        {
            var choices = new List<PublicationChoice>();
            // An empty or missing catalog yields no choices at all, not even 'No package', which
            // is what lets WriteSheet omit package_id.
            if (packages == null || packages.Count == 0) return choices;
            choices.Add(new PublicationChoice { Id = null, Name = "No package" });
            // Each package id must convert to int or the cast throws; code 'A1' and name 'Shell'
            // give the label 'A1 · Shell'.
            foreach (JToken package in packages) choices.Add(new PublicationChoice { Id = (int)package["id"], Name = ((string)package["code"] + " · " + (string)package["name"]).Trim() });
            return choices;
        }
        /// <summary>
        /// Returns no choices unless some saved sheet has a package_id property, then adds labels
        /// such as 'Package #12' for saved ids missing from the packet's package list.
        /// </summary>
        public static List<PublicationChoice> SavedChoices(JObject packet)
        {
            var sheets = (packet?["request"]?["sheets"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            if (!sheets.Any(s => s.Property("package_id") != null)) return new List<PublicationChoice>();
            var choices = PackageChoices(packet["packages"] as JArray);
            // Ensures the null choice exists even when the packet lists no packages.
            if (choices.Count == 0) choices.Add(new PublicationChoice { Id = null, Name = "No package" });
            foreach (int? id in sheets.Select(s => (int?)s["package_id"]).Where(id => id.HasValue).Distinct())
                if (!choices.Any(p => p.Id == id)) choices.Add(new PublicationChoice { Id = id, Name = "Package #" + id });
            return choices;
        }
        public List<PublicationChoice> Choices { get; private set; } = new List<PublicationChoice>();
        public JArray Catalog { get; private set; } = new JArray();
    }

    /// <summary>
    /// ExportOptions parses these names into Revit enums, so each entry must match an enum member
    /// name.
    /// </summary>
    public static class PublicationPdfSettings
    {
        public static readonly string[] Papers = { "Default", "ANSI_A", "ANSI_B", "ANSI_C", "ANSI_D", "ANSI_E", "ARCH_A", "ARCH_B", "ARCH_C", "ARCH_D", "ARCH_E", "ARCH_E1", "ARCH_E2", "ARCH_E3", "ISO_A4", "ISO_A3", "ISO_A2", "ISO_A1", "ISO_A0", "ISO_B4", "ISO_B3", "ISO_B2", "ISO_B1" };
        public static readonly string[] Orientations = { "Auto", "Landscape", "Portrait" };
        public static readonly string[] Colors = { "Color", "GrayScale", "BlackLine" };
        /// <summary>
        /// ExportOptions prefixes the chosen value with 'DPI' to form the quality enum name, so 300
        /// becomes DPI300.
        /// </summary>
        public static readonly int[] Qualities = { 72, 144, 300, 600, 1200, 2400, 3600, 4000 };
        public static readonly string[] Rasters = { "High", "Presentation", "Medium", "Low" };

        /// <summary>
        /// Defaults fix both the full set of allowed keys and each key's JSON token type, which
        /// Validate enforces.
        /// </summary>
        public static JObject Defaults() => new JObject { ["paper_format"] = "Default", ["orientation"] = "Auto", ["zoom_mode"] = "actual", ["zoom_percent"] = 100, ["color"] = "Color", ["quality_dpi"] = 300, ["raster_quality"] = "High", ["vector"] = true, ["centered"] = true, ["paper_from_sheet"] = true,
            ["hide_crop_boundaries"] = true, ["hide_scope_boxes"] = true, ["hide_reference_planes"] = true, ["hide_unreferenced_view_tags"] = true };
        public static JObject Validate(JObject supplied)
        {
            JObject settings = Defaults();
            foreach (JProperty property in supplied?.Properties() ?? new List<JProperty>())
            {
                // Unknown keys and type mismatches throw instead of being ignored; 1 for a boolean
                // or 100.0 for zoom_percent is rejected because token types must match exactly.
                if (settings.Property(property.Name) == null) throw new InvalidOperationException("Unknown PDF setting: " + property.Name);
                if (property.Value.Type != settings[property.Name].Type) throw new InvalidOperationException("Invalid PDF setting: " + property.Name);
                settings[property.Name] = property.Value.DeepClone();
            }
            // centered must stay true, and zoom_percent is accepted from 10 to 200 inclusive.
            if (!Array.Exists(Papers, p => p == (string)settings["paper_format"]) || !Array.Exists(Orientations, p => p == (string)settings["orientation"]) || !Array.Exists(Colors, p => p == (string)settings["color"]) || !Array.Exists(Qualities, p => p == (int)settings["quality_dpi"]) || !Array.Exists(Rasters, p => p == (string)settings["raster_quality"]) || !new[] { "actual", "fit" }.Contains((string)settings["zoom_mode"]) || (int)settings["zoom_percent"] < 10 || (int)settings["zoom_percent"] > 200 || !(bool)settings["centered"]) throw new InvalidOperationException("Choose valid paper, orientation, scale, color and PDF quality settings.");
            // paper_from_sheet is always derived from paper_format, so any supplied value is
            // overwritten.
            settings["paper_from_sheet"] = (string)settings["paper_format"] == "Default";
            // With sheet-sized paper, zoom and orientation are forced back to defaults, so fit at
            // 50 percent becomes actual at 100.
            if ((bool)settings["paper_from_sheet"]) { settings["zoom_mode"] = "actual"; settings["zoom_percent"] = 100; settings["orientation"] = "Auto"; }
            return settings;
        }

        /// <summary>
        /// Validates first, so bad input throws InvalidOperationException before any Revit enum is
        /// parsed; Enum.Parse then depends on the whitelist names matching the Revit enum names.
        /// </summary>
        public static Autodesk.Revit.DB.PDFExportOptions ExportOptions(JObject supplied)
        {
            JObject settings = Validate(supplied);
            return new Autodesk.Revit.DB.PDFExportOptions
            {
                Combine = false,
                StopOnError = true,
                PaperFormat = (Autodesk.Revit.DB.ExportPaperFormat)Enum.Parse(typeof(Autodesk.Revit.DB.ExportPaperFormat), (string)settings["paper_format"]),
                PaperOrientation = (Autodesk.Revit.DB.PageOrientationType)Enum.Parse(typeof(Autodesk.Revit.DB.PageOrientationType), (string)settings["orientation"]),
                PaperPlacement = Autodesk.Revit.DB.PaperPlacementType.Center,
                ZoomType = (string)settings["zoom_mode"] == "fit" ? Autodesk.Revit.DB.ZoomType.FitToPage : Autodesk.Revit.DB.ZoomType.Zoom,
                ZoomPercentage = (int)settings["zoom_percent"],
                ColorDepth = (Autodesk.Revit.DB.ColorDepthType)Enum.Parse(typeof(Autodesk.Revit.DB.ColorDepthType), (string)settings["color"]),
                ExportQuality = (Autodesk.Revit.DB.PDFExportQualityType)Enum.Parse(typeof(Autodesk.Revit.DB.PDFExportQualityType), "DPI" + (int)settings["quality_dpi"]),
                RasterQuality = (Autodesk.Revit.DB.RasterQualityType)Enum.Parse(typeof(Autodesk.Revit.DB.RasterQualityType), (string)settings["raster_quality"]),
                AlwaysUseRaster = !(bool)settings["vector"],
                HideCropBoundaries = (bool)settings["hide_crop_boundaries"],
                HideScopeBoxes = (bool)settings["hide_scope_boxes"],
                HideReferencePlane = (bool)settings["hide_reference_planes"],
                HideUnreferencedViewTags = (bool)settings["hide_unreferenced_view_tags"]
            };
        }
    }

    public static class PublicationPhaseSelection
    {
        /// <summary>
        /// ByLinkView and ByHostView decide directly; only Custom consults the phase display mode,
        /// and any other text in either argument throws.
        /// </summary>
        public static string Choose(string linkDisplay, string phaseDisplay)
        {
            if (linkDisplay == "ByLinkView") return "linked_view";
            if (linkDisplay == "ByHostView") return "host_map";
            if (linkDisplay != "Custom") throw new InvalidOperationException("Unsupported linked model display mode: " + linkDisplay);
            switch (phaseDisplay)
            {
                case "ByHostView": return "host_map";
                case "ByLinkView": return "linked_view";
                case "Custom": return "explicit";
                default: throw new InvalidOperationException("Unsupported linked model phase display mode: " + phaseDisplay);
            }
        }
    }
}
