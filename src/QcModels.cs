/*
 * Defines the data of model QC: one check's result with its status text, tag rules per element
 * category, a saved link origin used later to measure how far the link moved, and the per-project
 * settings with keyword lists and tolerances. The JSON attributes decide how saved settings merge
 * with the initial values. The lists and TagRules are replaced by saved values, while CheckEnabled
 * and StructuralLinkBaselines keep their case-insensitive dictionaries and receive the saved
 * entries.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace BrariVia
{
    /// <summary>
    /// One check's outcome in a run. Status derives the text that is shown for it.
    /// </summary>
    public class QcCheckResult
    {
        public string CheckId { get; set; }
        public string CheckName { get; set; }
        public string Phase { get; set; }
        public bool Passed { get; set; }
        public bool NotConfigured { get; set; }
        public int IssueCount { get; set; }
        public string Notes { get; set; }
        public string ResultStatus { get; set; }
        public int DurationMs { get; set; }

        public string Status
        {
            get
            {
                // A non-blank ResultStatus wins. Otherwise "Not configured" outranks Passed, so a
                // check with both flags set reads "Not configured".
                if (!string.IsNullOrWhiteSpace(ResultStatus))
                {
                    return ResultStatus;
                }
                return NotConfigured ? "Not configured" : Passed ? "Pass" : "Fail";
            }
        }
    }

    /// <summary>
    /// The settings window offers ALL and SIZE_CHANGE_ONLY as Strategy values, and trims and
    /// upper-cases a stored value on load.
    /// </summary>
    public class QcTagRuleSetting
    {
        public bool Enabled { get; set; }
        public bool RequireTag { get; set; }
        public string Strategy { get; set; }
    }

    /// <summary>Position of a structural link when its baseline was captured in QC settings.</summary>
    public class QcLinkBaseline
    {
        public double OriginX { get; set; }
        public double OriginY { get; set; }
        public double OriginZ { get; set; }
        public DateTime CapturedAtUtc { get; set; }

        public static QcLinkBaseline Capture(Transform transform)
        {
            // A null transform counts as the origin (0, 0, 0), the same value DistanceTo uses for
            // a null transform.
            var origin = transform != null ? transform.Origin : XYZ.Zero;
            return new QcLinkBaseline { OriginX = origin.X, OriginY = origin.Y, OriginZ = origin.Z, CapturedAtUtc = DateTime.UtcNow };
        }

        /// <summary>Distance in feet between the captured origin and the origin of <paramref name="current"/>.</summary>
        public double DistanceTo(Transform current)
        {
            // Example: a baseline at (10, 0, 0) and a current origin at (10, 0, 0.5) give 0.5 ft.
            // LinkShiftToleranceInches is in inches, so 0.5 ft corresponds to 6 in.
            var origin = current != null ? current.Origin : XYZ.Zero;
            return new XYZ(OriginX, OriginY, OriginZ).DistanceTo(origin);
        }
    }

    /// <summary>Per-project model QC settings (file project_&lt;id&gt;.json, see QcSettingsStore).</summary>
    public class QcSettings
    {
        public int ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string ApiUrl { get; set; }
        public bool UploadAllRuns { get; set; }

        /// <summary>
        /// With Replace, a list or dictionary present in the JSON supersedes the initialized one.
        /// Json.NET's default reuse would instead add the saved items to it, which would duplicate
        /// the default keywords.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<long> SelectedSheetIds { get; set; } = new List<long>();

        /// <summary>
        /// Reuse keeps this case-insensitive dictionary and sets the saved entries into it, so ids
        /// match regardless of case after loading.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public Dictionary<string, bool> CheckEnabled { get; set; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// These are defaults for the four categories the settings window edits. A saved TagRules
        /// object replaces them all, so a category absent from the file has no rule; the window
        /// then shows it disabled with strategy ALL.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public Dictionary<string, QcTagRuleSetting> TagRules { get; set; } = new Dictionary<string, QcTagRuleSetting>(StringComparer.OrdinalIgnoreCase)
        {
            ["DUCT"] = new QcTagRuleSetting { Enabled = true, RequireTag = false, Strategy = "SIZE_CHANGE_ONLY" },
            ["PIPE"] = new QcTagRuleSetting { Enabled = false, RequireTag = false, Strategy = "ALL" },
            ["EQUIPMENT"] = new QcTagRuleSetting { Enabled = true, RequireTag = true, Strategy = "ALL" },
            ["TERMINAL"] = new QcTagRuleSetting { Enabled = true, RequireTag = true, Strategy = "ALL" }
        };

        /// <summary>
        /// The settings window rebuilds this list on save from the link rows marked mapped.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> StructuralLinkUniqueIds { get; set; } = new List<string>();

        /// <summary>
        /// Keyed by link UniqueId. On save it holds entries only for mapped links that have a
        /// captured baseline.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public Dictionary<string, QcLinkBaseline> StructuralLinkBaselines { get; set; } = new Dictionary<string, QcLinkBaseline>(StringComparer.OrdinalIgnoreCase);

        // Plan names are matched case-insensitively as substrings, in this order.
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> PressurePlanKeywords { get; set; } = new List<string> { "PRESSURE", "DOMESTIC WATER" };

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> GravityPlanKeywords { get; set; } = new List<string> { "GRAVITY", "SANITARY", "WASTE", "STORM" };

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> DuctworkPlanKeywords { get; set; } = new List<string> { "DUCT" };

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> AirBalancePlanKeywords { get; set; } = new List<string> { "AIR BALANCE", "AIRFLOW" };

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> ZoningPlanKeywords { get; set; } = new List<string> { "ZONING" };

        // System classifications (Revit's display names) are matched the same way.
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> PressureSystemKeywords { get; set; } = new List<string> { "Domestic", "Fire Protection" };

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> GravitySystemKeywords { get; set; } = new List<string> { "Sanitary", "Storm" };

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> VentSystemKeywords { get; set; } = new List<string> { "Vent" };

        /// <summary>
        /// Units are given in each name. The settings window rejects zero, negative and infinite
        /// values for all six tolerances.
        /// </summary>
        public double FittingAngleToleranceDegrees { get; set; } = 1.0;
        public double AnnotationOverlapPercent { get; set; } = 10.0;
        public double GridToleranceInches { get; set; } = 2.0;
        public double DuplicateToleranceInches { get; set; } = 0.0625;
        public double LeaderAngleToleranceDegrees { get; set; } = 1.0;
        public double LinkShiftToleranceInches { get; set; } = 0.5;

        /// <summary>A check runs unless CheckEnabled switches it off.</summary>
        public bool IsCheckEnabled(string checkId)
        {
            // Only an explicit false entry disables a check; a null dictionary, an absent id or a
            // true entry all give enabled. Example: with CheckEnabled { "X": false },
            // IsCheckEnabled("x") is false because the dictionary ignores case.
            return !(CheckEnabled != null
                && CheckEnabled.TryGetValue(checkId ?? string.Empty, out var enabled)
                && !enabled);
        }
    }
}
