/*
 * Runs a fixed list of model-quality checks against a Revit document and gathers their findings
 * into one QcRunResult. Each run first collects the floor, ceiling and area plan views placed on
 * printable sheets, optionally narrowed to selected sheet ids, and gives each a plan type based on
 * its name. It then executes every check in list order against that shared view list. Checks share
 * per-run caches of the elements visible in each view and of tagged element ids, plus a lazily
 * built list of host and linked ceilings. An exception from one check becomes a failed result and
 * an issue, and the remaining checks still run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using RevitDimension = Autodesk.Revit.DB.Dimension;

namespace BrariVia
{
    public partial class QcEngine
    {
        /// <summary>
        /// Every collector, GetElement call and category lookup in the engine reads from this
        /// document, so all checks see the same model.
        /// </summary>
        private readonly Document _doc;
        private readonly QcSettings _settings;
        /// <summary>
        /// Plan views found on sheets for the current run, each paired with its sheet and plan
        /// type. RunCore clears and refills this list before any check runs, and every sheet-scoped
        /// check iterates it.
        /// </summary>
        private readonly List<QcSheetViewContext> _sheetViews;
        /// <summary>
        /// Per-view cache of the elements a view-scoped collector returns, filled on first request
        /// by GetVisibleElements. It is cleared at the start of each run, so within one run every
        /// check sees the same list for a given view.
        /// </summary>
        private readonly Dictionary<ElementId, IList<Element>> _visibleCache;
        /// <summary>
        /// Per-view cache of element ids referenced by tags in that view, built by
        /// GetTaggedElementIdsForView and cleared together with the visible-element cache at the
        /// start of each run.
        /// </summary>
        private readonly Dictionary<ElementId, HashSet<ElementId>> _taggedCache;
        /// <summary>
        /// Ceiling candidates from the host and every loaded link, built on first use by the
        /// air-terminal check. Run resets it to null, so a full run rebuilds it.
        /// RunPublicationSheet leaves it untouched, so repeated single-sheet runs reuse the list
        /// built by the first one.
        /// </summary>
        private List<CeilingCandidate> _ceilingCache;
        /// <summary>
        /// Matches any ASCII lowercase letter. HasLowercase relies on it, so accented lowercase
        /// letters do not count as lowercase.
        /// </summary>
        private readonly Regex _lowerRegex;
        /// <summary>
        /// Matches text made of two whole numbers joined by x or X, with optional spaces and at
        /// most one trailing token of letters, digits, slashes or hyphens. For example "12x8", "24
        /// X 12" and "12x8 SA" match, but "12x8 supply air" does not because of the second word.
        /// </summary>
        private readonly Regex _ductSizeTagRegex;
        /// <summary>
        /// Passed to RunCore only by RunPublicationSheet; full runs pass null and call each check
        /// delegate directly. It is created once with the engine and reused by every
        /// publication-sheet run.
        /// </summary>
        private readonly PublicationQcCache _publicationChecks = new PublicationQcCache();

        /// <summary>
        /// A null settings object is replaced by defaults, so later code can read _settings without
        /// a null check. The document is stored as given.
        /// </summary>
        public QcEngine(Document doc, QcSettings settings)
        {
            _doc = doc;
            _settings = settings ?? new QcSettings();
            _sheetViews = new List<QcSheetViewContext>();
            _visibleCache = new Dictionary<ElementId, IList<Element>>();
            _taggedCache = new Dictionary<ElementId, HashSet<ElementId>>();
            _lowerRegex = new Regex("[a-z]", RegexOptions.Compiled);
            _ductSizeTagRegex = new Regex(@"^\s*\d+\s*[xX]\s*\d+(\s*[A-Za-z0-9/\-]+)?\s*$", RegexOptions.Compiled);
        }

        /// <summary>
        /// Runs the checks over the selected sheets, or over all printable sheets when none are
        /// selected. Clearing the ceiling cache first makes each full run rebuild the ceiling list
        /// from the current host and links.
        /// </summary>
        public QcRunResult Run(string runLabel, Action<QcProgressUpdate> progress)
        {
            _ceilingCache = null;
            return RunCore(runLabel, progress, null);
        }

        /// <summary>
        /// Runs all checks for one sheet by temporarily replacing the selected-sheet list with that
        /// single id. The finally block puts the caller's list back even when RunCore throws, so
        /// the shared settings object is left as it was found.
        /// </summary>
        internal QcRunResult RunPublicationSheet(string runLabel, long sheetId, Action<QcProgressUpdate> progress)
        {
            var selectedSheetIds = _settings.SelectedSheetIds;
            _settings.SelectedSheetIds = new List<long> { sheetId };
            try
            {
                return RunCore(runLabel, progress, _publicationChecks);
            }
            finally
            {
                _settings.SelectedSheetIds = selectedSheetIds;
            }
        }

        /// <summary>
        /// Builds the run result, gathers sheet views, then executes each check and records one
        /// QcCheckResult per definition plus the issues it returned. Progress counts one step for
        /// the view scan and one per check. With the 27 definitions below, totalSteps is 28: the
        /// scan is reported as step 1 of 28, the first check as 2 of 28 and the last as 28 of 28.
        /// </summary>
        private QcRunResult RunCore(string runLabel, Action<QcProgressUpdate> progress, PublicationQcCache publicationChecks)
        {
            // Both caches are emptied before views are collected, so elements and tags from an
            // earlier run, or from a different sheet selection, are never reused.
            _visibleCache.Clear();
            _taggedCache.Clear();
            var result = new QcRunResult
            {
                Label = runLabel ?? string.Empty,
                StartedAtUtc = DateTime.UtcNow,
                ModelName = ResolveModelName(),
                ModelGuid = ResolveModelGuid()
            };

            // _sheetViews must be filled before any check delegate runs, because nearly every
            // check iterates it.
            _sheetViews.Clear();
            _sheetViews.AddRange(CollectSheetPlanViews());

            var checks = BuildChecks();
            var totalSteps = checks.Count + 1;
            Report(progress, 1, totalSteps, string.Format(CultureInfo.InvariantCulture, "Scanned {0} printable plan views.", _sheetViews.Count));

            for (var i = 0; i < checks.Count; i++)
            {
                var check = checks[i];
                Report(progress, i + 2, totalSteps, string.Format(CultureInfo.InvariantCulture, "Running {0}", check.Name));

                // A disabled check is still reported, as passed and not configured, so the result
                // lists every definition. Its delegate is never invoked.
                if (!_settings.IsCheckEnabled(check.Id))
                {
                    result.Checks.Add(new QcCheckResult
                    {
                        CheckId = check.Id,
                        CheckName = check.Name,
                        Phase = check.Phase,
                        Passed = true,
                        NotConfigured = true,
                        IssueCount = 0,
                        Notes = "Disabled in settings"
                    });
                    continue;
                }

                // A definition flagged as not implemented, or one with no delegate, gets the same
                // passed, not-configured record but with a different note.
                if (!check.Implemented || check.Execute == null)
                {
                    result.Checks.Add(new QcCheckResult
                    {
                        CheckId = check.Id,
                        CheckName = check.Name,
                        Phase = check.Phase,
                        Passed = true,
                        NotConfigured = true,
                        IssueCount = 0,
                        Notes = "Not configured in this build"
                    });
                    continue;
                }

                try
                {
                    // In publication mode the delegate is handed to the publication cache together
                    // with the check id instead of being called directly. Either path may return
                    // null, which is treated as an empty list.
                    var issues = publicationChecks == null ? check.Execute() : publicationChecks.Run(check.Id, check.Execute);
                    if (issues == null)
                    {
                        issues = new List<QcIssue>();
                    }
                    // Each returned issue gets the check's id, name and phase wherever those are
                    // blank, and severity "error" when none was set. Issues that already carry
                    // values, such as warning severities, keep them. Null entries are dropped.
                    foreach (var issue in issues)
                    {
                        if (issue == null)
                        {
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(issue.CheckId))
                        {
                            issue.CheckId = check.Id;
                        }
                        if (string.IsNullOrWhiteSpace(issue.CheckName))
                        {
                            issue.CheckName = check.Name;
                        }
                        if (string.IsNullOrWhiteSpace(issue.Phase))
                        {
                            issue.Phase = check.Phase;
                        }
                        if (string.IsNullOrWhiteSpace(issue.Severity))
                        {
                            issue.Severity = "error";
                        }
                        result.Issues.Add(issue);
                    }

                    // The check passes only when its returned list is empty.
                    result.Checks.Add(new QcCheckResult
                    {
                        CheckId = check.Id,
                        CheckName = check.Name,
                        Phase = check.Phase,
                        Passed = issues.Count == 0,
                        NotConfigured = false,
                        IssueCount = issues.Count,
                        Notes = string.Empty
                    });
                }
                catch (Exception ex)
                {
                    // An exception ends only this check. It is recorded as one error issue
                    // carrying the exception message, plus a failed check result with IssueCount
                    // 1, and the loop moves on. Issues from earlier checks remain in the result.
                    result.Issues.Add(new QcIssue
                    {
                        CheckId = check.Id,
                        CheckName = check.Name,
                        Phase = check.Phase,
                        Severity = "error",
                        Message = string.Format(CultureInfo.InvariantCulture, "Check failed: {0}", ex.Message),
                        Recommendation = "Review add-in logs and rerun."
                    });
                    result.Checks.Add(new QcCheckResult
                    {
                        CheckId = check.Id,
                        CheckName = check.Name,
                        Phase = check.Phase,
                        Passed = false,
                        NotConfigured = false,
                        IssueCount = 1,
                        Notes = ex.Message
                    });
                }
            }

            result.CompletedAtUtc = DateTime.UtcNow;
            // Duration is rounded to whole milliseconds, with halves rounded away from zero, so
            // 1234.5 ms becomes 1235. A negative difference, which can occur if the system clock
            // is adjusted between the two readings, is clamped to 0.
            result.DurationMs = Math.Max(0, (int)Math.Round((result.CompletedAtUtc - result.StartedAtUtc).TotalMilliseconds, MidpointRounding.AwayFromZero));
            return result;
        }

        /// <summary>
        /// Builds the check definitions in the order they run and are reported, as a fresh list on
        /// each run. Each entry holds an id, used by IsCheckEnabled and as the default CheckId on
        /// issues, a display name, a phase label, an implemented flag and a delegate. The delegates
        /// are bound to this instance, so they read the current _sheetViews and settings when
        /// invoked. Ids and display names are independent strings, so changing one does not change
        /// the other.
        /// </summary>
        private List<QcCheckDefinition> BuildChecks()
        {
            return new List<QcCheckDefinition>
            {
                new QcCheckDefinition("structural_model_loaded_shown", "Structural model loaded + shown", "easy", true, CheckStructuralModelLoadedShown),
                new QcCheckDefinition("insulation_hidden", "Insulation hidden", "easy", true, CheckInsulationHidden),
                new QcCheckDefinition("footings_hidden", "Footings shown", "easy", true, CheckFootingsShown),
                new QcCheckDefinition("plumbing_pressure_hide_gravity_vents", "Pressure plans hide gravity and vents", "easy", true, CheckPressurePlansHideGravityAndVents),
                new QcCheckDefinition("plumbing_gravity_hide_pressure", "Gravity plans hide pressure systems", "easy", true, CheckGravityPlansHidePressureSystems),
                new QcCheckDefinition("ductwork_hide_piping", "Ductwork plans hide piping", "easy", true, CheckDuctworkPlansHidePiping),
                new QcCheckDefinition("air_balance_zoning_hide_duct_and_piping", "Air balance/zoning hide duct and piping", "easy", true, CheckAirBalanceAndZoningHideDuctAndPiping),
                new QcCheckDefinition("tags_horizontal", "Tags horizontal", "easy", true, CheckTagsHorizontal),
                new QcCheckDefinition("orphaned_tags", "Orphaned tags", "easy", true, CheckOrphanedTags),
                new QcCheckDefinition("overridden_dimensions", "Overridden dimensions", "easy", true, CheckOverriddenDimensions),
                new QcCheckDefinition("text_all_caps", "Text and tags ALL CAPS", "easy", true, CheckTextAllCaps),
                new QcCheckDefinition("unreferenced_views", "Unreferenced views", "easy", true, CheckUnreferencedViews),
                new QcCheckDefinition("systems_connected", "Systems connected", "medium", true, CheckSystemsConnected),
                new QcCheckDefinition("open_ends", "Open ends", "medium", true, CheckOpenEnds),
                new QcCheckDefinition("system_classification_conflicts", "System classification conflicts", "medium", true, CheckSystemClassificationConflicts),
                new QcCheckDefinition("odd_angle_fittings", "Odd-angle fittings", "medium", true, CheckOddAngleFittings),
                new QcCheckDefinition("annotation_overlaps", "Annotation overlaps", "medium", true, CheckAnnotationOverlaps),
                new QcCheckDefinition("air_terminals_grid", "Air terminals match grid", "medium", true, CheckAirTerminalGridAlignment),
                new QcCheckDefinition("duplicate_elements", "Duplicate elements", "medium", true, CheckDuplicateElements),
                new QcCheckDefinition("leader_consistency", "Leader consistency", "medium", true, CheckLeaderConsistency),
                new QcCheckDefinition("missing_tags_by_rule", "Missing tags by rule", "medium", true, CheckMissingTagsByRule),
                new QcCheckDefinition("link_positioning_shifted", "Link shifted from baseline", "medium", true, CheckLinkPositioningShifted),
                new QcCheckDefinition("structural_clashes", "Structural clashes", "difficult", false, null),
                new QcCheckDefinition("big_main_duct_clashes", "Big main duct clashes", "difficult", false, null),
                new QcCheckDefinition("maintenance_clearances", "Maintenance clearances", "difficult", false, null),
                new QcCheckDefinition("view_title_consistency", "View title consistency", "difficult", false, null),
                new QcCheckDefinition("crop_region_alignment", "Crop region alignment", "difficult", false, null)
            };
        }

        /// <summary>
        /// Reads the mapped link unique ids from settings, dropping blank entries and merging
        /// duplicates case-insensitively; an empty mapping is itself reported as an error. For each
        /// id it reports three separate conditions: no matching link instance, a link that is not
        /// loaded, and a link that no scanned plan view shows. An unloaded link still goes on to
        /// the visibility test, so it can produce two issues.
        /// </summary>
        private List<QcIssue> CheckStructuralModelLoadedShown()
        {
            var issues = new List<QcIssue>();
            var uniqueIds = (_settings.StructuralLinkUniqueIds ?? new List<string>())
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (uniqueIds.Count == 0)
            {
                issues.Add(new QcIssue
                {
                    Severity = "error",
                    Message = "No structural links are mapped in QC settings.",
                    Recommendation = "Open Publish Sheets → Model QC settings and review the structural link mapping before publishing again."
                });
                return issues;
            }

            var links = new FilteredElementCollector(_doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .ToList();

            foreach (var uid in uniqueIds)
            {
                var link = links.FirstOrDefault(x => string.Equals(x.UniqueId, uid, StringComparison.OrdinalIgnoreCase));
                if (link == null)
                {
                    issues.Add(new QcIssue
                    {
                        Severity = "error",
                        Message = string.Format(CultureInfo.InvariantCulture, "Mapped structural link '{0}' is missing.", uid),
                        Recommendation = "Update structural link mapping."
                    });
                    continue;
                }

                if (link.GetLinkDocument() == null)
                {
                    issues.Add(new QcIssue
                    {
                        Severity = "error",
                        Message = string.Format(CultureInfo.InvariantCulture, "Structural link '{0}' is not loaded.", link.Name),
                        Recommendation = "Load the linked structural model.",
                        ElementId = ToElementIdString(link.Id),
                        ElementUniqueId = link.UniqueId
                    });
                }

                // Visibility is read from the cached view element lists, so a link counts as shown
                // if its instance id appears in any scanned view. With no scanned views, Any
                // returns false and every mapped link is reported.
                var visibleAnywhere = _sheetViews.Any(v => IsElementVisibleInView(v.View, link.Id));
                if (!visibleAnywhere)
                {
                    issues.Add(new QcIssue
                    {
                        Severity = "error",
                        Message = string.Format(CultureInfo.InvariantCulture, "Structural link '{0}' is not visible in scanned plan views.", link.Name),
                        Recommendation = "Turn on structural link visibility in plan views.",
                        ElementId = ToElementIdString(link.Id),
                        ElementUniqueId = link.UniqueId
                    });
                }
            }

            return issues;
        }

        /// <summary>
        /// Reports each scanned view where the duct or pipe insulation category is not hidden, one
        /// issue per visible category per view. A category the document does not have, or a view
        /// whose GetCategoryHidden call throws, is skipped silently.
        /// </summary>
        private List<QcIssue> CheckInsulationHidden()
        {
            var issues = new List<QcIssue>();
            var categories = new[] { BuiltInCategory.OST_DuctInsulations, BuiltInCategory.OST_PipeInsulations };
            foreach (var context in _sheetViews)
            {
                foreach (var builtIn in categories)
                {
                    var category = TryGetCategory(builtIn);
                    if (category == null)
                    {
                        continue;
                    }

                    bool hidden;
                    try
                    {
                        hidden = context.View.GetCategoryHidden(category.Id);
                    }
                    catch
                    {
                        continue;
                    }

                    if (!hidden)
                    {
                        issues.Add(BuildIssue(context, null, string.Format(CultureInfo.InvariantCulture, "{0} category is visible.", category.Name), "Hide insulation category in this view."));
                    }
                }
            }
            return issues;
        }

        /// <summary>
        /// Applies the reverse test to structural foundations: a view is reported when that
        /// category is hidden. If the document has no such category, the check returns no issues.
        /// </summary>
        private List<QcIssue> CheckFootingsShown()
        {
            var issues = new List<QcIssue>();
            var footingCategory = TryGetCategory(BuiltInCategory.OST_StructuralFoundation);
            if (footingCategory == null)
            {
                return issues;
            }

            foreach (var context in _sheetViews)
            {
                bool hidden;
                try
                {
                    hidden = context.View.GetCategoryHidden(footingCategory.Id);
                }
                catch
                {
                    continue;
                }

                if (hidden)
                {
                    issues.Add(BuildIssue(context, null, "Structural foundation category is hidden.", "Show structural foundations (footings) in this view."));
                }
            }
            return issues;
        }

        /// <summary>
        /// In pressure plans, reports any pipe-related element whose system classification contains
        /// a gravity keyword or a vent keyword.
        /// </summary>
        private List<QcIssue> CheckPressurePlansHideGravityAndVents()
        {
            var blocked = _settings.GravitySystemKeywords.Concat(_settings.VentSystemKeywords);
            return CheckPlumbingSystemVisibility("PLUMBING_PRESSURE", blocked, "Pressure plan includes gravity or vent systems.", "Hide gravity and vent systems in pressure plans.");
        }

        /// <summary>
        /// In gravity plans, reports any pipe-related element whose system classification contains
        /// a pressure keyword.
        /// </summary>
        private List<QcIssue> CheckGravityPlansHidePressureSystems()
        {
            return CheckPlumbingSystemVisibility("PLUMBING_GRAVITY", _settings.PressureSystemKeywords, "Gravity plan includes pressure systems.", "Hide pressure systems in gravity plans.");
        }

        /// <summary>
        /// Shared body for both plumbing checks. Only views whose plan type equals planType,
        /// ignoring case, are scanned. The element's classification text is appended to the message
        /// so the report shows which system matched. An element with no classification never
        /// matches, because ContainsAny rejects a blank source.
        /// </summary>
        private List<QcIssue> CheckPlumbingSystemVisibility(string planType, IEnumerable<string> blockedKeywords, string message, string recommendation)
        {
            var issues = new List<QcIssue>();
            foreach (var context in _sheetViews.Where(v => string.Equals(v.PlanType, planType, StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var element in GetVisibleElements(context.View))
                {
                    if (!IsPipeRelatedElement(element))
                    {
                        continue;
                    }

                    var classification = GetSystemClassification(element);
                    if (!ContainsAny(classification, blockedKeywords))
                    {
                        continue;
                    }

                    issues.Add(BuildIssue(context, element, message + " " + classification, recommendation));
                }
            }
            return issues;
        }

        /// <summary>
        /// In ductwork views, reports every visible element that IsPipeRelatedElement accepts, one
        /// issue per element per view.
        /// </summary>
        private List<QcIssue> CheckDuctworkPlansHidePiping()
        {
            return CheckVisibilityByPlanType(
                "DUCTWORK",
                IsPipeRelatedElement,
                "Ductwork plan shows piping/plumbing element.",
                "Hide piping categories in ductwork plans.");
        }

        /// <summary>
        /// Scans air balance and zoning views together. Each visible element accepted by
        /// IsPipeRelatedElement or IsDuctRelatedElement yields one issue. The plan-type comparison
        /// here is exact, which matches the upper-case constants ClassifyPlanType returns.
        /// </summary>
        private List<QcIssue> CheckAirBalanceAndZoningHideDuctAndPiping()
        {
            var issues = new List<QcIssue>();
            foreach (var context in _sheetViews.Where(v => v.PlanType == "AIR_BALANCE" || v.PlanType == "ZONING"))
            {
                foreach (var element in GetVisibleElements(context.View))
                {
                    if (!IsPipeRelatedElement(element) && !IsDuctRelatedElement(element))
                    {
                        continue;
                    }

                    issues.Add(BuildIssue(context, element, "Air balance/zoning plan shows duct or piping element.", "Hide duct and piping categories in these views."));
                }
            }
            return issues;
        }

        /// <summary>
        /// General form of the plan-type checks: one issue for every visible element, in views of
        /// the given plan type, that the predicate accepts.
        /// </summary>
        private List<QcIssue> CheckVisibilityByPlanType(string planType, Func<Element, bool> predicate, string message, string recommendation)
        {
            var issues = new List<QcIssue>();
            foreach (var context in _sheetViews.Where(v => string.Equals(v.PlanType, planType, StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var element in GetVisibleElements(context.View))
                {
                    if (!predicate(element))
                    {
                        continue;
                    }

                    issues.Add(BuildIssue(context, element, message, recommendation));
                }
            }
            return issues;
        }

        /// <summary>
        /// Reads each tag's orientation through reflection and reports any tag whose orientation
        /// name is not "Horizontal", ignoring case. A blank name, including the case where the
        /// property cannot be found, skips the tag instead of reporting it.
        /// </summary>
        private List<QcIssue> CheckTagsHorizontal()
        {
            var issues = new List<QcIssue>();
            foreach (var context in _sheetViews)
            {
                var tags = new FilteredElementCollector(_doc, context.View.Id)
                    .OfClass(typeof(IndependentTag))
                    .WhereElementIsNotElementType()
                    .ToElements();

                foreach (var element in tags)
                {
                    var tag = element as IndependentTag;
                    if (tag == null)
                    {
                        continue;
                    }

                    var orientation = GetTagOrientationName(tag);
                    if (string.IsNullOrWhiteSpace(orientation))
                    {
                        continue;
                    }

                    if (!orientation.Equals("Horizontal", StringComparison.OrdinalIgnoreCase))
                    {
                        issues.Add(BuildIssue(context, tag, string.Format(CultureInfo.InvariantCulture, "Tag orientation is '{0}'.", orientation), "Set tag orientation to Horizontal."));
                    }
                }
            }
            return issues;
        }

        /// <summary>
        /// A tag is reported when the reflected IsOrphaned flag is true or when its tagged-element
        /// id collection is empty; either condition is enough on its own.
        /// </summary>
        private List<QcIssue> CheckOrphanedTags()
        {
            var issues = new List<QcIssue>();
            foreach (var context in _sheetViews)
            {
                var tags = new FilteredElementCollector(_doc, context.View.Id)
                    .OfClass(typeof(IndependentTag))
                    .WhereElementIsNotElementType()
                    .ToElements();

                foreach (var element in tags)
                {
                    var tag = element as IndependentTag;
                    if (tag == null)
                    {
                        continue;
                    }

                    if (IsTagOrphaned(tag) || tag.GetTaggedElementIds().Count == 0)
                    {
                        issues.Add(BuildIssue(context, tag, "Tag appears orphaned/disconnected.", "Retag host element or remove orphan tag."));
                    }
                }
            }
            return issues;
        }

        /// <summary>
        /// Reports every dimension in a scanned view whose ValueOverride holds non-blank text, so
        /// the dimension displays typed text in place of its measured value.
        /// </summary>
        private List<QcIssue> CheckOverriddenDimensions()
        {
            var issues = new List<QcIssue>();
            foreach (var context in _sheetViews)
            {
                var dims = new FilteredElementCollector(_doc, context.View.Id)
                    .OfClass(typeof(RevitDimension))
                    .WhereElementIsNotElementType()
                    .ToElements();
                foreach (var element in dims)
                {
                    var dim = element as RevitDimension;
                    if (dim == null)
                    {
                        continue;
                    }
                    if (!string.IsNullOrWhiteSpace(dim.ValueOverride))
                    {
                        issues.Add(BuildIssue(context, dim, "Dimension has Value Override text.", "Remove override and dimension modeled geometry."));
                    }
                }
            }
            return issues;
        }

        /// <summary>
        /// Text notes are reported when their text contains any ASCII lowercase letter. Tags follow
        /// the same rule after two kinds of tag are set aside: those ShouldSkipTagAllCapsCheck
        /// exempts (size-style text or tags on duct-related elements) and those with blank text.
        /// </summary>
        private List<QcIssue> CheckTextAllCaps()
        {
            var issues = new List<QcIssue>();
            foreach (var context in _sheetViews)
            {
                var textNotes = new FilteredElementCollector(_doc, context.View.Id)
                    .OfClass(typeof(TextNote))
                    .WhereElementIsNotElementType()
                    .ToElements();

                foreach (var element in textNotes)
                {
                    var note = element as TextNote;
                    if (note == null)
                    {
                        continue;
                    }
                    if (HasLowercase(note.Text))
                    {
                        issues.Add(BuildIssue(context, note, "Text note contains lowercase letters.", "Convert text note to ALL CAPS."));
                    }
                }

                var tags = new FilteredElementCollector(_doc, context.View.Id)
                    .OfClass(typeof(IndependentTag))
                    .WhereElementIsNotElementType()
                    .ToElements();
                foreach (var element in tags)
                {
                    var tag = element as IndependentTag;
                    if (tag == null)
                    {
                        continue;
                    }

                    if (ShouldSkipTagAllCapsCheck(tag))
                    {
                        continue;
                    }

                    var text = GetTagText(tag);
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }
                    if (HasLowercase(text))
                    {
                        issues.Add(BuildIssue(context, tag, "Tag text contains lowercase letters.", "Convert tag text to ALL CAPS."));
                    }
                }
            }
            return issues;
        }

        /// <summary>
        /// Unlike the other checks, this one ignores the sheet selection. It reads every sheet in
        /// the document to learn which views are placed, then examines every non-template floor,
        /// ceiling or area plan. A plan placed on no sheet is reported as a warning only when its
        /// view collector returns at least one element in a model category, so views holding only
        /// annotation are not reported.
        /// </summary>
        private List<QcIssue> CheckUnreferencedViews()
        {
            var issues = new List<QcIssue>();
            var allSheets = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .ToList();

            var placed = new HashSet<ElementId>();
            foreach (var sheet in allSheets)
            {
                foreach (var vid in sheet.GetAllPlacedViews())
                {
                    placed.Add(vid);
                }
            }

            var candidates = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>()
                .Where(v => !v.IsTemplate)
                .Where(v => v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan || v.ViewType == ViewType.AreaPlan);

            foreach (var view in candidates)
            {
                if (placed.Contains(view.Id))
                {
                    continue;
                }

                var hasModelElements = new FilteredElementCollector(_doc, view.Id)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Any(e => e.Category != null && e.Category.CategoryType == CategoryType.Model);
                if (!hasModelElements)
                {
                    continue;
                }

                issues.Add(new QcIssue
                {
                    Severity = "warning",
                    Message = string.Format(CultureInfo.InvariantCulture, "Unreferenced view '{0}' contains model elements.", view.Name),
                    Recommendation = "Place the view on a sheet or remove active design geometry.",
                    ViewName = view.Name,
                    ElementId = ToElementIdString(view.Id),
                    ElementUniqueId = view.UniqueId
                });
            }

            return issues;
        }

        /// <summary>
        /// An MEP network element is flagged when it has at least one End connector and none of its
        /// End connectors is connected. An element with one end connected and another open passes
        /// this check; CheckOpenEnds reports that case. Connectors of other types are ignored, and
        /// elements without a connector set are skipped.
        /// </summary>
        private List<QcIssue> CheckSystemsConnected()
        {
            var issues = new List<QcIssue>();
            var flagged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var context in _sheetViews)
            {
                foreach (var element in GetVisibleElements(context.View))
                {
                    if (!IsMepNetworkElement(element))
                    {
                        continue;
                    }

                    var connectors = GetConnectors(element);
                    if (connectors == null || connectors.Size == 0)
                    {
                        continue;
                    }

                    int connectorCount = 0;
                    int connectedCount = 0;
                    foreach (Connector connector in connectors)
                    {
                        if (connector == null)
                        {
                            continue;
                        }
                        if (connector.ConnectorType != ConnectorType.End)
                        {
                            continue;
                        }

                        connectorCount++;
                        if (connector.IsConnected)
                        {
                            connectedCount++;
                        }
                    }

                    if (connectorCount > 0 && connectedCount == 0)
                    {
                        // The view-and-element key limits each element to one issue per view. The
                        // same element shown in two scanned views produces two issues.
                        var key = string.Format(CultureInfo.InvariantCulture, "{0}:{1}", context.View.Id.Value, element.Id.Value);
                        if (flagged.Add(key))
                        {
                            issues.Add(BuildIssue(context, element, "MEP element appears disconnected from network.", "Connect this element to its intended system."));
                        }
                    }
                }
            }
            return issues;
        }

        /// <summary>
        /// Limited to ducts and pipes. Each unconnected End connector yields its own issue, so a
        /// segment open at both ends produces two issues in each view that shows it.
        /// </summary>
        private List<QcIssue> CheckOpenEnds()
        {
            var issues = new List<QcIssue>();
            foreach (var context in _sheetViews)
            {
                foreach (var element in GetVisibleElements(context.View))
                {
                    if (!(element is Duct) && !(element is Pipe))
                    {
                        continue;
                    }

                    var connectors = GetConnectors(element);
                    if (connectors == null)
                    {
                        continue;
                    }

                    foreach (Connector connector in connectors)
                    {
                        if (connector == null)
                        {
                            continue;
                        }
                        if (connector.ConnectorType != ConnectorType.End)
                        {
                            continue;
                        }
                        if (connector.IsConnected)
                        {
                            continue;
                        }

                        issues.Add(BuildIssue(context, element, "Open end found on duct/pipe segment.", "Connect endpoint or terminate with cap/terminal/equipment."));
                    }
                }
            }
            return issues;
        }

        /// <summary>
        /// For every connected connector on a visible element, each referenced connector owned by a
        /// different element forms a pair. A pair is keyed by view plus the smaller and larger id,
        /// so A-B and B-A are examined once per view. The key is recorded before the comparison, so
        /// pairs that match are not revisited either. An issue is raised only when both
        /// classifications are non-blank and differ ignoring case, and it is attached to whichever
        /// element was reached first.
        /// </summary>
        private List<QcIssue> CheckSystemClassificationConflicts()
        {
            var issues = new List<QcIssue>();
            var flagged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var context in _sheetViews)
            {
                foreach (var element in GetVisibleElements(context.View))
                {
                    var connectors = GetConnectors(element);
                    if (connectors == null)
                    {
                        continue;
                    }

                    foreach (Connector connector in connectors)
                    {
                        if (connector == null || !connector.IsConnected || connector.AllRefs == null)
                        {
                            continue;
                        }
                        foreach (Connector refConnector in connector.AllRefs)
                        {
                            if (refConnector == null || refConnector.Owner == null || refConnector.Owner.Id == element.Id)
                            {
                                continue;
                            }

                            var a = element;
                            var b = refConnector.Owner;
                            var idA = Math.Min(a.Id.Value, b.Id.Value);
                            var idB = Math.Max(a.Id.Value, b.Id.Value);
                            var pairKey = string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}", context.View.Id.Value, idA, idB);
                            if (!flagged.Add(pairKey))
                            {
                                continue;
                            }

                            var sysA = GetSystemClassification(a);
                            var sysB = GetSystemClassification(b);
                            if (!string.IsNullOrWhiteSpace(sysA) && !string.IsNullOrWhiteSpace(sysB) && !string.Equals(sysA, sysB, StringComparison.OrdinalIgnoreCase))
                            {
                                issues.Add(BuildIssue(
                                    context,
                                    a,
                                    string.Format(CultureInfo.InvariantCulture, "Connected elements have conflicting system classifications '{0}' vs '{1}'.", sysA, sysB),
                                    "Reconnect to matching system type."));
                            }
                        }
                    }
                }
            }
            return issues;
        }

        /// <summary>
        /// Duct and pipe fittings whose angle is neither within tol of 45 nor within tol of 90
        /// degrees are reported; a negative tolerance is treated as zero. Example with tol 5: an
        /// angle of 60 is 15 from 45 and 30 from 90, so it is reported, while 88 is within 2 of 90
        /// and passes.
        /// </summary>
        private List<QcIssue> CheckOddAngleFittings()
        {
            var issues = new List<QcIssue>();
            var tol = Math.Max(0d, _settings.FittingAngleToleranceDegrees);

            foreach (var context in _sheetViews)
            {
                foreach (var element in GetVisibleElements(context.View))
                {
                    if (!IsBuiltInCategory(element.Category, BuiltInCategory.OST_DuctFitting) && !IsBuiltInCategory(element.Category, BuiltInCategory.OST_PipeFitting))
                    {
                        continue;
                    }

                    var angle = TryGetFittingAngleDegrees(element);
                    if (!angle.HasValue)
                    {
                        continue;
                    }

                    var value = angle.Value;
                    // Angles below 0.01 degrees, including zero and negative readings, are skipped
                    // rather than reported.
                    if (value < 0.01)
                    {
                        continue;
                    }

                    if (Math.Abs(value - 45d) > tol && Math.Abs(value - 90d) > tol)
                    {
                        issues.Add(BuildIssue(context, element, string.Format(CultureInfo.InvariantCulture, "Fitting angle is {0:0.##} deg (expected 45/90).", value), "Use standard 45/90 fittings."));
                    }
                }
            }
            return issues;
        }

        /// <summary>
        /// Compares every pair of text notes and dimensions visible in a view, using bounding boxes
        /// shrunk by 8 percent on each axis so that overlap confined to a thin outer band of each
        /// box is ignored. Overlap is measured against the smaller box, and a pair is reported when
        /// that ratio exceeds the threshold. Every pair is compared, so the work grows with the
        /// square of the annotation count.
        /// </summary>
        private List<QcIssue> CheckAnnotationOverlaps()
        {
            var issues = new List<QcIssue>();
            var defaultOverlapThreshold = 0.10; // 10%
            // The setting is a percentage, so 15 becomes 0.15. Zero or a negative value falls back
            // to 10 percent.
            var overlapThreshold = Math.Max(0d, _settings.AnnotationOverlapPercent) / 100d;
            if (overlapThreshold <= 0d)
            {
                overlapThreshold = defaultOverlapThreshold;
            }

            foreach (var context in _sheetViews)
            {
                var annotations = GetVisibleElements(context.View)
                    .Where(e => e != null)
                    .Where(e => e is TextNote || e is RevitDimension)
                    .ToList();

                for (var i = 0; i < annotations.Count; i++)
                {
                    var first = annotations[i];
                    // If the first box is missing or has no positive area, every pair starting
                    // from this element is skipped. The element can still take part as the second
                    // member of pairs with earlier elements, where its box is then rejected the
                    // same way.
                    var firstBox = ShrinkBoundingBox2d(first.get_BoundingBox(context.View), 0.08);
                    double firstArea;
                    if (!TryGetBoundingBoxArea2d(firstBox, out firstArea) || firstArea <= 0d)
                    {
                        continue;
                    }

                    for (var j = i + 1; j < annotations.Count; j++)
                    {
                        var second = annotations[j];
                        var secondBox = ShrinkBoundingBox2d(second.get_BoundingBox(context.View), 0.08);
                        double secondArea;
                        if (!TryGetBoundingBoxArea2d(secondBox, out secondArea) || secondArea <= 0d)
                        {
                            continue;
                        }

                        // Worked example: shrunk box A spans (0,0) to (4,2), area 8, and shrunk
                        // box B spans (3,1) to (5,3), area 4. They overlap by 1 by 1, an area of
                        // 1, giving a ratio of 1/4 = 0.25. That is above 0.10, so the pair is
                        // reported as 25 percent.
                        var overlapRatio = ComputeBoundingBoxOverlapRatio2d(firstBox, secondBox, firstArea, secondArea);
                        if (overlapRatio <= overlapThreshold)
                        {
                            continue;
                        }

                        // The issue is attached to the earlier element in the list; the other
                        // element's id and unique id are stored in metadata.
                        var issue = BuildIssue(
                            context,
                            first,
                            string.Format(CultureInfo.InvariantCulture, "Annotation overlap detected ({0:0.#}% overlap of smaller element).", overlapRatio * 100d),
                            "Move or space annotations to avoid overlap.");
                        issue.Metadata["overlap_percent"] = Math.Round(overlapRatio * 100d, 2);
                        issue.Metadata["other_element_id"] = ToElementIdString(second.Id);
                        issue.Metadata["other_element_unique_id"] = second.UniqueId ?? string.Empty;
                        issues.Add(issue);
                    }
                }
            }

            return issues;
        }

        /// <summary>
        /// For each duct terminal in a scanned view, finds the ceiling whose plan extent, widened
        /// by 1 foot, contains the terminal and whose mid-height is nearest. It then runs two
        /// independent tests. The first reports an elevation more than 6 inches (0.5 ft) from that
        /// ceiling. The second applies only to ACT ceiling types and reports a plan distance to the
        /// nearest grid intersection above the grid tolerance. A terminal can produce both issues.
        /// Terminals with no location point, or with no matching ceiling, are skipped.
        /// </summary>
        private List<QcIssue> CheckAirTerminalGridAlignment()
        {
            var issues = new List<QcIssue>();
            // The setting is in inches and converted to feet. Zero or a negative value falls back
            // to 2 inches, about 0.1667 ft.
            var gridTolerance = InchesToFeet(Math.Max(0d, _settings.GridToleranceInches));
            if (gridTolerance <= 0d)
            {
                gridTolerance = InchesToFeet(2d);
            }
            var elevationTolerance = InchesToFeet(6d);

            foreach (var context in _sheetViews)
            {
                var terminals = new FilteredElementCollector(_doc, context.View.Id)
                    .OfCategory(BuiltInCategory.OST_DuctTerminal)
                    .WhereElementIsNotElementType()
                    .ToElements();
                if (terminals.Count == 0)
                {
                    continue;
                }

                // The ceiling list is built only when the first view containing terminals is
                // reached, and is then reused for every later view.
                var ceilings = _ceilingCache ?? (_ceilingCache = GetCeilingCandidates());

                // Intersections depend on the grids visible in this view, so they are recomputed
                // per view. With no intersections the grid test is skipped, but the elevation test
                // still runs.
                var intersections = GetGridIntersections(context.View);
                foreach (var terminal in terminals)
                {
                    var point = GetElementPoint(terminal, context.View);
                    if (point == null)
                    {
                        continue;
                    }

                    var ceiling = FindNearestCeilingAtPoint(point, ceilings);
                    if (ceiling == null)
                    {
                        continue;
                    }

                    var zDiff = Math.Abs(point.Z - ceiling.ElevationZ);
                    if (zDiff > elevationTolerance)
                    {
                        var issue = BuildIssue(
                            context,
                            terminal,
                            string.Format(CultureInfo.InvariantCulture, "Air terminal elevation differs from nearby ceiling by {0:0.##} in.", zDiff * 12d),
                            "Adjust terminal elevation to match ceiling elevation in this room.");
                        issue.Metadata["ceiling_type"] = ceiling.TypeName ?? string.Empty;
                        issue.Metadata["ceiling_source"] = ceiling.Source ?? string.Empty;
                        issue.Metadata["ceiling_elevation_ft"] = Math.Round(ceiling.ElevationZ, 4);
                        issues.Add(issue);
                    }

                    if (!ceiling.IsAct)
                    {
                        continue;
                    }

                    if (intersections.Count == 0)
                    {
                        continue;
                    }

                    var nearest = double.MaxValue;
                    for (var i = 0; i < intersections.Count; i++)
                    {
                        var dist = Distance2d(point, intersections[i]);
                        if (dist < nearest)
                        {
                            nearest = dist;
                        }
                    }

                    // Distances are in feet and multiplied by 12 for the message. Example: a
                    // nearest intersection 0.25 ft away with the 2-inch default is reported as 3
                    // in from the grid against a 2 in limit.
                    if (nearest > gridTolerance)
                    {
                        var issue = BuildIssue(
                            context,
                            terminal,
                            string.Format(CultureInfo.InvariantCulture, "Air terminal is {0:0.##} in from nearest grid intersection (limit {1:0.##} in).", nearest * 12d, gridTolerance * 12d),
                            "Align terminal to ACT ceiling grid or increase tolerance if intentional.");
                        issue.Metadata["ceiling_type"] = ceiling.TypeName ?? string.Empty;
                        issue.Metadata["ceiling_source"] = ceiling.Source ?? string.Empty;
                        issues.Add(issue);
                    }
                }
            }

            return issues;
        }

        /// <summary>
        /// Looks for elements within each view that share category, type and rounded position.
        /// Coordinates are divided by the tolerance and rounded to whole cells, so elements whose
        /// coordinates round to the same cell collide. The first element seen in a cell is kept in
        /// the map, and every later one in that cell is reported as its duplicate.
        /// </summary>
        private List<QcIssue> CheckDuplicateElements()
        {
            var issues = new List<QcIssue>();
            // The setting is in inches. Zero or a negative value falls back to 1/16 inch, which is
            // 0.0625 / 12, about 0.0052 ft.
            var tol = InchesToFeet(Math.Max(0d, _settings.DuplicateToleranceInches));
            if (tol <= 0d)
            {
                tol = InchesToFeet(0.0625);
            }

            foreach (var context in _sheetViews)
            {
                var map = new Dictionary<string, Element>(StringComparer.OrdinalIgnoreCase);
                var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var element in GetVisibleElements(context.View))
                {
                    if (!IsDuplicateCandidate(element))
                    {
                        continue;
                    }

                    var point = GetElementPoint(element, context.View);
                    if (point == null)
                    {
                        continue;
                    }

                    // Example with that default tolerance: X = 10.0 ft gives 10.0 / 0.005208 =
                    // 1920 as the X cell. A second element at X = 10.001 ft gives about 1920.2,
                    // which also rounds to 1920.
                    var bucket = BuildDuplicateBucket(element, point, tol);
                    if (string.IsNullOrWhiteSpace(bucket))
                    {
                        continue;
                    }

                    if (!map.TryGetValue(bucket, out var first))
                    {
                        map[bucket] = element;
                        continue;
                    }

                    // The pair key orders the two ids, so a given pair is reported once per view.
                    // A third element in the same cell is paired with the first element, not with
                    // the second.
                    var key = BuildPairKey(context.View.Id, first.Id, element.Id);
                    if (!reported.Add(key))
                    {
                        continue;
                    }

                    var issue = BuildIssue(
                        context,
                        element,
                        "Potential duplicate element at same XYZ within tolerance.",
                        "Delete duplicate element or move it to the intended location.");
                    issue.Metadata["duplicate_of_element_id"] = ToElementIdString(first.Id);
                    issue.Metadata["duplicate_of_unique_id"] = first.UniqueId ?? string.Empty;
                    issues.Add(issue);
                }
            }

            return issues;
        }

        /// <summary>
        /// Checks the leaders on text notes and tags for segments at 0, 45 or 90 degrees within the
        /// tolerance; a negative tolerance becomes zero, which demands exact angles. A note is
        /// reported once if any of its leaders has a bad end-to-elbow or elbow-to-anchor segment,
        /// and the scan of its leaders stops at the first bad one. Notes whose GetLeaders call
        /// throws are skipped.
        /// </summary>
        private List<QcIssue> CheckLeaderConsistency()
        {
            var issues = new List<QcIssue>();
            var tolerance = Math.Max(0d, _settings.LeaderAngleToleranceDegrees);

            foreach (var context in _sheetViews)
            {
                var notes = new FilteredElementCollector(_doc, context.View.Id)
                    .OfClass(typeof(TextNote))
                    .WhereElementIsNotElementType()
                    .ToElements();

                foreach (var element in notes)
                {
                    var note = element as TextNote;
                    if (note == null)
                    {
                        continue;
                    }

                    IList<Leader> leaders;
                    try
                    {
                        leaders = note.GetLeaders();
                    }
                    catch
                    {
                        continue;
                    }

                    if (leaders == null || leaders.Count == 0)
                    {
                        continue;
                    }

                    var anyInvalid = false;
                    foreach (var leader in leaders)
                    {
                        if (leader == null)
                        {
                            continue;
                        }

                        if (!IsLeaderSegmentAngleAllowed(leader.End, leader.Elbow, tolerance)
                            || !IsLeaderSegmentAngleAllowed(leader.Elbow, leader.Anchor, tolerance))
                        {
                            anyInvalid = true;
                            break;
                        }
                    }

                    if (anyInvalid)
                    {
                        issues.Add(BuildIssue(
                            context,
                            note,
                            "Leader line angle is not 45 or 90 degrees.",
                            "Set leader segments to 45/90 degrees."));
                    }
                }

                var tags = new FilteredElementCollector(_doc, context.View.Id)
                    .OfClass(typeof(IndependentTag))
                    .WhereElementIsNotElementType()
                    .ToElements();
                foreach (var element in tags)
                {
                    var tag = element as IndependentTag;
                    if (tag == null || !tag.HasLeader)
                    {
                        continue;
                    }

                    var head = tag.TagHeadPosition;
                    // The elbow and end positions are read by property name through reflection.
                    // When either property is absent, or its getter fails, the tag is skipped
                    // rather than reported.
                    var elbow = TryReadXyzProperty(tag, "LeaderElbow");
                    var end = TryReadXyzProperty(tag, "LeaderEnd");
                    if (head == null || elbow == null || end == null)
                    {
                        continue;
                    }

                    if (!IsLeaderSegmentAngleAllowed(head, elbow, tolerance)
                        || !IsLeaderSegmentAngleAllowed(elbow, end, tolerance))
                    {
                        issues.Add(BuildIssue(
                            context,
                            tag,
                            "Tag leader line angle is not 45 or 90 degrees.",
                            "Set leader segments to 45/90 degrees."));
                    }
                }
            }

            return issues;
        }

        /// <summary>
        /// For each visible element, the category determines a rule key. An element is reported
        /// when a rule exists for that key and is enabled, ShouldRequireTag says a tag is needed,
        /// and no tag in the same view references the element's id. Tags in other views do not
        /// count. A null TagRules setting means no rules apply, so the check returns no issues.
        /// </summary>
        private List<QcIssue> CheckMissingTagsByRule()
        {
            var issues = new List<QcIssue>();
            var rules = _settings.TagRules ?? new Dictionary<string, QcTagRuleSetting>(StringComparer.OrdinalIgnoreCase);

            foreach (var context in _sheetViews)
            {
                var tagged = GetTaggedElementIdsForView(context.View);
                var elements = GetVisibleElements(context.View);
                foreach (var element in elements)
                {
                    var ruleKey = ResolveTagRuleKey(element);
                    if (string.IsNullOrWhiteSpace(ruleKey) || !rules.TryGetValue(ruleKey, out var rule) || rule == null || !rule.Enabled)
                    {
                        continue;
                    }

                    if (!ShouldRequireTag(element, ruleKey, rule))
                    {
                        continue;
                    }

                    if (tagged.Contains(element.Id))
                    {
                        continue;
                    }

                    issues.Add(BuildIssue(
                        context,
                        element,
                        string.Format(CultureInfo.InvariantCulture, "{0} element is missing required tag.", ruleKey),
                        "Add a tag or update the QC tag rule for this category."));
                }
            }

            return issues;
        }

        /// <summary>
        /// Compares each mapped structural link's current total transform with the baseline stored
        /// under its unique id. Link instances with a blank unique id are left out of the lookup,
        /// and mapped ids with no matching link are skipped here; CheckStructuralModelLoadedShown
        /// reports those. A link with no baseline yields a warning. The distance returned by
        /// QcLinkBaseline.DistanceTo is compared in feet against the inch setting after conversion,
        /// and is reported in inches.
        /// </summary>
        private List<QcIssue> CheckLinkPositioningShifted()
        {
            var issues = new List<QcIssue>();
            var uniqueIds = (_settings.StructuralLinkUniqueIds ?? new List<string>())
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (uniqueIds.Count == 0)
            {
                return issues;
            }

            var tolerance = InchesToFeet(_settings.LinkShiftToleranceInches);
            var links = new FilteredElementCollector(_doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .Where(x => !string.IsNullOrWhiteSpace(x.UniqueId))
                .ToDictionary(x => x.UniqueId, x => x, StringComparer.OrdinalIgnoreCase);

            foreach (var uid in uniqueIds)
            {
                if (!links.TryGetValue(uid, out var link))
                {
                    continue;
                }

                QcLinkBaseline baseline = null;
                var hasBaseline = _settings.StructuralLinkBaselines != null
                    && _settings.StructuralLinkBaselines.TryGetValue(uid, out baseline)
                    && baseline != null;

                if (!hasBaseline)
                {
                    issues.Add(new QcIssue
                    {
                        Severity = "warning",
                        Message = string.Format(CultureInfo.InvariantCulture, "No baseline transform captured for '{0}'.", link.Name),
                        Recommendation = "Capture baseline transform in QC settings.",
                        ElementId = ToElementIdString(link.Id),
                        ElementUniqueId = link.UniqueId
                    });
                    continue;
                }

                // Example: with a 1 inch tolerance (0.0833 ft), a distance of 0.25 ft exceeds the
                // limit and is reported as a shift of 3 in.
                var distance = baseline.DistanceTo(link.GetTotalTransform());
                if (distance <= tolerance)
                {
                    continue;
                }

                issues.Add(new QcIssue
                {
                    Severity = "error",
                    Message = string.Format(CultureInfo.InvariantCulture, "Link '{0}' shifted by {1:0.##} in from baseline.", link.Name, distance * 12d),
                    Recommendation = "Relocate link to baseline location.",
                    ElementId = ToElementIdString(link.Id),
                    ElementUniqueId = link.UniqueId
                });
            }

            return issues;
        }

        /// <summary>
        /// A null callback turns progress reporting off entirely. A null message is sent as an
        /// empty string.
        /// </summary>
        private static void Report(Action<QcProgressUpdate> cb, int current, int total, string message)
        {
            if (cb == null)
            {
                return;
            }

            cb(new QcProgressUpdate
            {
                CurrentStep = current,
                TotalSteps = total,
                Message = message ?? string.Empty
            });
        }

        /// <summary>
        /// Creates the standard issue for an element in a sheet view: severity "error", the sheet
        /// number and name, the view name, and the element ids as strings. Each of these is an
        /// empty string when the context, sheet, view or element is null. The numeric and unique
        /// ids of the sheet and view go into metadata only when present, so an issue with no
        /// element still records where it was found. Callers add their own metadata afterwards.
        /// </summary>
        private QcIssue BuildIssue(QcSheetViewContext context, Element element, string message, string recommendation)
        {
            var issue = new QcIssue
            {
                Severity = "error",
                Message = message,
                Recommendation = recommendation,
                SheetNumber = context != null && context.Sheet != null ? context.Sheet.SheetNumber : string.Empty,
                SheetName = context != null && context.Sheet != null ? context.Sheet.Name : string.Empty,
                ViewName = context != null && context.View != null ? context.View.Name : string.Empty,
                ElementId = element != null ? ToElementIdString(element.Id) : string.Empty,
                ElementUniqueId = element != null ? (element.UniqueId ?? string.Empty) : string.Empty
            };

            if (context != null && context.Sheet != null)
            {
                issue.Metadata["sheet_id"] = context.Sheet.Id.Value;
                issue.Metadata["sheet_unique_id"] = context.Sheet.UniqueId ?? string.Empty;
            }
            if (context != null && context.View != null)
            {
                issue.Metadata["view_id"] = context.View.Id.Value;
                issue.Metadata["view_unique_id"] = context.View.UniqueId ?? string.Empty;
            }

            return issue;
        }

        /// <summary>
        /// A ceiling reduced to its axis-aligned plan extent and mid-height elevation in host
        /// coordinates. It also records whether its type name reads as ACT and which model it came
        /// from, either "HOST" or the link name.
        /// </summary>
        private sealed class CeilingCandidate
        {
            public double MinX { get; set; }
            public double MinY { get; set; }
            public double MaxX { get; set; }
            public double MaxY { get; set; }
            public double ElevationZ { get; set; }
            public bool IsAct { get; set; }
            public string Source { get; set; }
            public string TypeName { get; set; }
        }

        /// <summary>
        /// Settings give tolerances in inches, while model coordinates are in feet, so for example
        /// 6 inches becomes 0.5.
        /// </summary>
        private static double InchesToFeet(double inches)
        {
            return inches / 12.0;
        }

        /// <summary>
        /// Null or invalid ids become empty strings in reports. Any other id becomes its numeric
        /// value formatted in the invariant culture.
        /// </summary>
        private static string ToElementIdString(ElementId id)
        {
            return id != null && id != ElementId.InvalidElementId
                ? id.Value.ToString(CultureInfo.InvariantCulture)
                : string.Empty;
        }

        /// <summary>
        /// An unsaved document has an empty PathName, so its title is used. Otherwise only the file
        /// name is kept, without the directory.
        /// </summary>
        private string ResolveModelName()
        {
            return string.IsNullOrWhiteSpace(_doc.PathName)
                ? (_doc.Title ?? string.Empty)
                : Path.GetFileName(_doc.PathName);
        }

        /// <summary>
        /// Any exception while reading project information yields an empty identifier instead of
        /// failing the run.
        /// </summary>
        private string ResolveModelGuid()
        {
            try
            {
                return _doc.ProjectInformation != null
                    ? (_doc.ProjectInformation.UniqueId ?? string.Empty)
                    : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Collects the plan views to check. A null or empty selection means every sheet; otherwise
        /// only sheets whose id is listed are used. Placeholder and non-printable sheets are
        /// dropped. From each remaining sheet, only non-template floor, ceiling and area plans are
        /// kept, and each gets a plan type derived from its view name.
        /// </summary>
        private List<QcSheetViewContext> CollectSheetPlanViews()
        {
            var output = new List<QcSheetViewContext>();
            var selectedSheetIds = new HashSet<long>((_settings.SelectedSheetIds ?? new List<long>()).Distinct());
            bool filterBySelection = selectedSheetIds.Count > 0;
            var sheets = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder)
                .Where(s => s.CanBePrinted)
                .Where(s => !filterBySelection || selectedSheetIds.Contains(s.Id.Value));

            foreach (var sheet in sheets)
            {
                foreach (var viewId in sheet.GetAllPlacedViews())
                {
                    var view = _doc.GetElement(viewId) as ViewPlan;
                    if (view == null || view.IsTemplate)
                    {
                        continue;
                    }
                    if (view.ViewType != ViewType.FloorPlan && view.ViewType != ViewType.CeilingPlan && view.ViewType != ViewType.AreaPlan)
                    {
                        continue;
                    }

                    output.Add(new QcSheetViewContext
                    {
                        Sheet = sheet,
                        View = view,
                        PlanType = ClassifyPlanType(view.Name)
                    });
                }
            }

            return output;
        }

        /// <summary>
        /// Tests the view name against the keyword lists in a fixed priority: pressure, gravity,
        /// ductwork, air balance, then zoning. The first list with a substring match wins, and
        /// anything unmatched is GENERAL. For example, a name containing both a pressure keyword
        /// and a ductwork keyword is classified PLUMBING_PRESSURE. An empty name is GENERAL.
        /// </summary>
        private string ClassifyPlanType(string name)
        {
            var value = (name ?? string.Empty).Trim().ToLowerInvariant();

            if (ContainsAny(value, _settings.PressurePlanKeywords))
            {
                return "PLUMBING_PRESSURE";
            }
            if (ContainsAny(value, _settings.GravityPlanKeywords))
            {
                return "PLUMBING_GRAVITY";
            }
            if (ContainsAny(value, _settings.DuctworkPlanKeywords))
            {
                return "DUCTWORK";
            }
            if (ContainsAny(value, _settings.AirBalancePlanKeywords))
            {
                return "AIR_BALANCE";
            }
            if (ContainsAny(value, _settings.ZoningPlanKeywords))
            {
                return "ZONING";
            }

            return "GENERAL";
        }

        /// <summary>
        /// Case-insensitive substring test against each keyword. Blank keywords are skipped and the
        /// rest are trimmed, so " vent " matches "VENT RISER". A blank source or a null keyword
        /// list never matches.
        /// </summary>
        private static bool ContainsAny(string source, IEnumerable<string> keywords)
        {
            if (string.IsNullOrWhiteSpace(source) || keywords == null)
            {
                return false;
            }

            foreach (var keyword in keywords)
            {
                if (string.IsNullOrWhiteSpace(keyword))
                {
                    continue;
                }
                if (source.IndexOf(keyword.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the cached list instance itself, so every check that asks for the same view
        /// shares one list and none may change it. A null view gets a new empty list that is not
        /// cached.
        /// </summary>
        private IList<Element> GetVisibleElements(View view)
        {
            if (view == null)
            {
                return new List<Element>();
            }

            IList<Element> cached;
            if (_visibleCache.TryGetValue(view.Id, out cached))
            {
                return cached;
            }

            var elements = new FilteredElementCollector(_doc, view.Id)
                .WhereElementIsNotElementType()
                .ToElements();
            _visibleCache[view.Id] = elements;
            return elements;
        }

        /// <summary>
        /// Looks up the id in the cached element list for the view. A null view, a null or invalid
        /// id, or any exception while collecting all count as not visible.
        /// </summary>
        private bool IsElementVisibleInView(View view, ElementId elementId)
        {
            if (view == null || elementId == null || elementId == ElementId.InvalidElementId)
            {
                return false;
            }

            try
            {
                return GetVisibleElements(view).Any(e => e != null && e.Id == elementId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prefers a parameter named exactly "Angle"; otherwise it takes the first double parameter
        /// whose name contains "angle" in any case. Values within 2π + 0.01 are read as radians and
        /// converted, and larger values are taken as degrees already. For example 0.7854 becomes
        /// 45.0 and 1.5708 becomes 90.0, while a raw 90 passes through unchanged. A NaN or infinite
        /// value yields null.
        /// </summary>
        private static double? TryGetFittingAngleDegrees(Element element)
        {
            if (element == null)
            {
                return null;
            }

            var parameter = element.LookupParameter("Angle");
            if (parameter == null || !parameter.HasValue)
            {
                if (element.Parameters != null)
                {
                    foreach (Parameter candidate in element.Parameters)
                    {
                        if (candidate == null || !candidate.HasValue || candidate.StorageType != StorageType.Double || candidate.Definition == null)
                        {
                            continue;
                        }
                        var name = candidate.Definition.Name;
                        if (string.IsNullOrWhiteSpace(name) || name.IndexOf("angle", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        parameter = candidate;
                        break;
                    }
                }
            }

            if (parameter == null || !parameter.HasValue || parameter.StorageType != StorageType.Double)
            {
                return null;
            }

            var raw = parameter.AsDouble();
            if (double.IsNaN(raw) || double.IsInfinity(raw))
            {
                return null;
            }

            if (Math.Abs(raw) <= (2d * Math.PI + 0.01))
            {
                return raw * (180d / Math.PI);
            }
            return raw;
        }

        /// <summary>
        /// Tag text that matches the duct-size regex is exempt from the caps check, and so is any
        /// tag whose tagged local elements include a duct-related element. A null tag is treated as
        /// skipped.
        /// </summary>
        private bool ShouldSkipTagAllCapsCheck(IndependentTag tag)
        {
            if (tag == null)
            {
                return true;
            }

            var tagText = GetTagText(tag);
            if (_ductSizeTagRegex.IsMatch(tagText ?? string.Empty))
            {
                return true;
            }

            foreach (var elementId in GetTaggedElementIds(tag))
            {
                var element = _doc.GetElement(elementId);
                if (element != null && IsDuctRelatedElement(element))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Moves each side of the box inward by half the fraction of that axis's extent, so each
        /// axis shrinks by the full fraction. Example: a width of 10 with 0.08 gives insetX 0.4, a
        /// new X range from Min + 0.4 to Max - 0.4, and a width of 9.2. Z is left unchanged. A null
        /// or degenerate box, or a non-positive fraction, returns the original box as it is.
        /// </summary>
        private static BoundingBoxXYZ ShrinkBoundingBox2d(BoundingBoxXYZ box, double insetFraction)
        {
            if (box == null || box.Min == null || box.Max == null)
            {
                return box;
            }

            if (insetFraction <= 0d)
            {
                return box;
            }

            var width = box.Max.X - box.Min.X;
            var height = box.Max.Y - box.Min.Y;
            if (width <= 0d || height <= 0d)
            {
                return box;
            }

            var insetX = width * insetFraction * 0.5;
            var insetY = height * insetFraction * 0.5;
            if (insetX <= 0d || insetY <= 0d)
            {
                return box;
            }

            if ((insetX * 2d) >= width || (insetY * 2d) >= height)
            {
                return box;
            }

            return new BoundingBoxXYZ
            {
                Min = new XYZ(box.Min.X + insetX, box.Min.Y + insetY, box.Min.Z),
                Max = new XYZ(box.Max.X - insetX, box.Max.Y - insetY, box.Max.Z)
            };
        }

        /// <summary>
        /// Collects ceilings from the host document and from each loaded link, moving linked boxes
        /// into host coordinates with the link's total transform. Links that are not loaded, or
        /// that have no transform, are skipped. Host ceilings are labelled "HOST" and linked ones
        /// with the link instance name.
        /// </summary>
        private List<CeilingCandidate> GetCeilingCandidates()
        {
            var candidates = new List<CeilingCandidate>();

            var hostCeilings = new FilteredElementCollector(_doc)
                .OfClass(typeof(Ceiling))
                .Cast<Ceiling>();

            foreach (var ceiling in hostCeilings)
            {
                AddCeilingCandidate(candidates, ceiling, null, "HOST");
            }

            var links = new FilteredElementCollector(_doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>();

            foreach (var link in links)
            {
                var linkDoc = link.GetLinkDocument();
                if (linkDoc == null)
                {
                    continue;
                }

                var transform = link.GetTotalTransform();
                if (transform == null)
                {
                    continue;
                }

                var linkCeilings = new FilteredElementCollector(linkDoc)
                    .OfClass(typeof(Ceiling))
                    .Cast<Ceiling>();

                foreach (var ceiling in linkCeilings)
                {
                    AddCeilingCandidate(candidates, ceiling, transform, link.Name ?? "LINK");
                }
            }

            return candidates;
        }

        /// <summary>
        /// Uses the ceiling's model bounding box rather than a view box; ceilings without one are
        /// dropped, as are linked ceilings whose box cannot be transformed. The elevation is the
        /// midpoint of the box's Z range, so for a ceiling with thickness it lies halfway through
        /// it.
        /// </summary>
        private void AddCeilingCandidate(List<CeilingCandidate> candidates, Ceiling ceiling, Transform transform, string source)
        {
            if (candidates == null || ceiling == null)
            {
                return;
            }

            var box = ceiling.get_BoundingBox(null);
            if (box == null || box.Min == null || box.Max == null)
            {
                return;
            }

            BoundingBoxXYZ hostBox = box;
            if (transform != null)
            {
                if (!TryTransformBoundingBox(box, transform, out hostBox))
                {
                    return;
                }
            }

            var typeName = GetElementTypeName(ceiling);
            candidates.Add(new CeilingCandidate
            {
                MinX = hostBox.Min.X,
                MinY = hostBox.Min.Y,
                MaxX = hostBox.Max.X,
                MaxY = hostBox.Max.Y,
                ElevationZ = (hostBox.Min.Z + hostBox.Max.Z) * 0.5,
                IsAct = IsActCeilingType(typeName),
                Source = source ?? string.Empty,
                TypeName = typeName ?? string.Empty
            });
        }

        /// <summary>
        /// Transforms all eight corners and takes their axis-aligned minimum and maximum, so a
        /// rotated link still yields a box that encloses the whole transformed ceiling. Under
        /// rotation that box is generally larger than the ceiling's own footprint.
        /// </summary>
        private static bool TryTransformBoundingBox(BoundingBoxXYZ box, Transform transform, out BoundingBoxXYZ hostBox)
        {
            hostBox = null;
            if (box == null || box.Min == null || box.Max == null || transform == null)
            {
                return false;
            }

            var corners = new[]
            {
                new XYZ(box.Min.X, box.Min.Y, box.Min.Z),
                new XYZ(box.Min.X, box.Min.Y, box.Max.Z),
                new XYZ(box.Min.X, box.Max.Y, box.Min.Z),
                new XYZ(box.Min.X, box.Max.Y, box.Max.Z),
                new XYZ(box.Max.X, box.Min.Y, box.Min.Z),
                new XYZ(box.Max.X, box.Min.Y, box.Max.Z),
                new XYZ(box.Max.X, box.Max.Y, box.Min.Z),
                new XYZ(box.Max.X, box.Max.Y, box.Max.Z),
            };

            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var minZ = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            var maxZ = double.MinValue;

            for (var i = 0; i < corners.Length; i++)
            {
                var p = transform.OfPoint(corners[i]);
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                minZ = Math.Min(minZ, p.Z);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
                maxZ = Math.Max(maxZ, p.Z);
            }

            hostBox = new BoundingBoxXYZ
            {
                Min = new XYZ(minX, minY, minZ),
                Max = new XYZ(maxX, maxY, maxZ)
            };
            return true;
        }

        /// <summary>
        /// Resolves the type through element.Document rather than _doc, so linked ceilings get
        /// their type name from their own link document. A missing or invalid type yields an empty
        /// name.
        /// </summary>
        private string GetElementTypeName(Element element)
        {
            if (element == null)
            {
                return string.Empty;
            }

            var typeId = element.GetTypeId();
            if (typeId == null || typeId == ElementId.InvalidElementId)
            {
                return string.Empty;
            }

            var type = element.Document.GetElement(typeId);
            if (type == null)
            {
                return string.Empty;
            }

            return type.Name ?? string.Empty;
        }

        /// <summary>
        /// Upper-cases the name, then rejects it if any gypsum-style keyword appears before the ACT
        /// keywords are tested, so the exclusion always wins. Example: "2X2 ACT" is treated as ACT,
        /// while "GYP BD ON GRID" contains GYP and is not. All tests are substring matches anywhere
        /// in the name.
        /// </summary>
        private static bool IsActCeilingType(string typeName)
        {
            var value = (typeName ?? string.Empty).ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var nonAct = new[] { "GYPS", "GYP", "SHEETROCK", "SOFFIT", "PLASTER", "DRYWALL" };
            if (nonAct.Any(value.Contains))
            {
                return false;
            }

            var actKeywords = new[] { "ACT", "ACOUST", "GRID", "T-BAR", "T BAR", "LAY-IN", "LAYIN", "CEILING TILE" };
            return actKeywords.Any(value.Contains);
        }

        /// <summary>
        /// Accepts only ceilings whose plan box, widened by 1 foot on every side, contains the
        /// point's X and Y. Among those it picks the one with the smallest vertical gap to its
        /// mid-height. Example: a terminal at Z 9.0 under ceilings at 9.5 and 12.0 picks 9.5.
        /// Returns null when no ceiling contains the point.
        /// </summary>
        private static CeilingCandidate FindNearestCeilingAtPoint(XYZ point, List<CeilingCandidate> ceilings)
        {
            if (point == null || ceilings == null || ceilings.Count == 0)
            {
                return null;
            }

            CeilingCandidate best = null;
            var bestDistance = double.MaxValue;
            for (var i = 0; i < ceilings.Count; i++)
            {
                var c = ceilings[i];
                if (c == null)
                {
                    continue;
                }
                if (point.X < (c.MinX - 1.0) || point.X > (c.MaxX + 1.0) || point.Y < (c.MinY - 1.0) || point.Y > (c.MaxY + 1.0))
                {
                    continue;
                }

                var distance = Math.Abs(point.Z - c.ElevationZ);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = c;
                }
            }

            return best;
        }

        /// <summary>
        /// Plan area of a box. Returns false for a missing box or for zero or negative width or
        /// height, and callers treat that as unusable.
        /// </summary>
        private static bool TryGetBoundingBoxArea2d(BoundingBoxXYZ box, out double area)
        {
            area = 0d;
            if (box == null || box.Min == null || box.Max == null)
            {
                return false;
            }

            var width = box.Max.X - box.Min.X;
            var height = box.Max.Y - box.Min.Y;
            if (width <= 0d || height <= 0d)
            {
                return false;
            }

            area = width * height;
            return true;
        }

        /// <summary>
        /// The overlap on each axis is the smaller of the two maxima minus the larger of the two
        /// minima, and a non-positive value on either axis means no overlap. Dividing by the
        /// smaller area means a small note lying fully inside a larger one gives 1.0.
        /// </summary>
        private static double ComputeBoundingBoxOverlapRatio2d(BoundingBoxXYZ first, BoundingBoxXYZ second, double areaA, double areaB)
        {
            if (first == null || second == null || areaA <= 0d || areaB <= 0d)
            {
                return 0d;
            }

            var overlapX = Math.Min(first.Max.X, second.Max.X) - Math.Max(first.Min.X, second.Min.X);
            var overlapY = Math.Min(first.Max.Y, second.Max.Y) - Math.Max(first.Min.Y, second.Min.Y);
            if (overlapX <= 0d || overlapY <= 0d)
            {
                return 0d;
            }

            var overlapArea = overlapX * overlapY;
            var smallerArea = Math.Min(areaA, areaB);
            if (smallerArea <= 0d)
            {
                return 0d;
            }

            return overlapArea / smallerArea;
        }

        /// <summary>
        /// Tests each pair of grids visible in the view once, skipping pairs whose Intersect result
        /// is not Overlap, Subset or Superset. A point within 0.01 ft in plan of one already found
        /// is discarded, so several grids crossing at one spot yield a single intersection. The
        /// work grows with the square of the grid count.
        /// </summary>
        private List<XYZ> GetGridIntersections(View view)
        {
            var output = new List<XYZ>();

            var grids = new FilteredElementCollector(_doc, view.Id)
                .OfClass(typeof(Grid))
                .Cast<Grid>()
                .ToList();

            for (var i = 0; i < grids.Count; i++)
            {
                var curve = grids[i].Curve;
                if (curve == null)
                {
                    continue;
                }

                for (var j = i + 1; j < grids.Count; j++)
                {
                    var other = grids[j].Curve;
                    if (other == null)
                    {
                        continue;
                    }

                    IntersectionResultArray results;
                    var resultType = curve.Intersect(other, out results);
                    if (resultType != SetComparisonResult.Overlap
                        && resultType != SetComparisonResult.Subset
                        && resultType != SetComparisonResult.Superset)
                    {
                        continue;
                    }

                    if (results == null || results.Size <= 0)
                    {
                        continue;
                    }

                    for (var k = 0; k < results.Size; k++)
                    {
                        var item = results.get_Item(k);
                        if (item == null || item.XYZPoint == null)
                        {
                            continue;
                        }

                        var point = item.XYZPoint;
                        var exists = output.Any(x => Distance2d(x, point) < 0.01);
                        if (!exists)
                        {
                            output.Add(point);
                        }
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Point-based elements use their location point, and curve-based elements use the
        /// parameter midpoint of their curve. Other elements use the centre of their bounding box
        /// in the view, or of their model bounding box when the view box is null. Returns null when
        /// none of these is available.
        /// </summary>
        private static XYZ GetElementPoint(Element element, View view)
        {
            if (element == null)
            {
                return null;
            }

            var point = element.Location as LocationPoint;
            if (point != null)
            {
                return point.Point;
            }

            var curve = element.Location as LocationCurve;
            if (curve != null && curve.Curve != null)
            {
                return curve.Curve.Evaluate(0.5, true);
            }

            var box = element.get_BoundingBox(view) ?? element.get_BoundingBox(null);
            if (box == null)
            {
                return null;
            }

            return new XYZ(
                (box.Min.X + box.Max.X) * 0.5,
                (box.Min.Y + box.Max.Y) * 0.5,
                (box.Min.Z + box.Max.Z) * 0.5);
        }

        /// <summary>
        /// Distance in plan only, ignoring Z. A null point gives MaxValue, so it never wins a
        /// nearest-distance search.
        /// </summary>
        private static double Distance2d(XYZ a, XYZ b)
        {
            if (a == null || b == null)
            {
                return double.MaxValue;
            }

            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return Math.Sqrt((dx * dx) + (dy * dy));
        }

        /// <summary>
        /// The key combines category id, type id and the three rounded cell indices. Z is included,
        /// so copies stacked at different heights land in different cells. Null input or a
        /// non-positive tolerance gives an empty key, which CheckDuplicateElements skips.
        /// </summary>
        private static string BuildDuplicateBucket(Element element, XYZ point, double toleranceFt)
        {
            if (element == null || point == null || toleranceFt <= 0d)
            {
                return string.Empty;
            }

            var x = (long)Math.Round(point.X / toleranceFt, MidpointRounding.AwayFromZero);
            var y = (long)Math.Round(point.Y / toleranceFt, MidpointRounding.AwayFromZero);
            var z = (long)Math.Round(point.Z / toleranceFt, MidpointRounding.AwayFromZero);
            var categoryId = element.Category != null && element.Category.Id != null ? element.Category.Id.Value : -1L;
            var typeId = element.GetTypeId() != null ? element.GetTypeId().Value : -1L;
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}:{3}:{4}", categoryId, typeId, x, y, z);
        }

        /// <summary>
        /// Orders the two ids so the key is the same whichever element comes first. Null ids count
        /// as -1.
        /// </summary>
        private static string BuildPairKey(ElementId viewId, ElementId left, ElementId right)
        {
            var a = left != null ? left.Value : -1L;
            var b = right != null ? right.Value : -1L;
            var first = Math.Min(a, b);
            var second = Math.Max(a, b);
            var viewValue = viewId != null ? viewId.Value : -1L;
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}", viewValue, first, second);
        }

        /// <summary>
        /// Computes the segment's plan angle with Atan2 and folds it into 0 to 90 degrees: the
        /// absolute value gives 0 to 180, and values over 90 become 180 minus the angle. Example:
        /// dx = -1 and dy = 1 give 135, which folds to 45 and is allowed. Zero-length segments and
        /// missing points are treated as allowed.
        /// </summary>
        private static bool IsLeaderSegmentAngleAllowed(XYZ first, XYZ second, double toleranceDegrees)
        {
            if (first == null || second == null)
            {
                return true;
            }

            var dx = second.X - first.X;
            var dy = second.Y - first.Y;
            if (Math.Abs(dx) < 0.000000001 && Math.Abs(dy) < 0.000000001)
            {
                return true;
            }

            var angle = Math.Abs(Math.Atan2(dy, dx) * (180.0 / Math.PI));
            while (angle > 180d)
            {
                angle -= 180d;
            }
            if (angle > 90d)
            {
                angle = 180d - angle;
            }

            return Math.Abs(angle - 45d) <= toleranceDegrees
                || Math.Abs(angle - 90d) <= toleranceDegrees
                || Math.Abs(angle - 0d) <= toleranceDegrees;
        }

        /// <summary>
        /// Looks up a public instance property by name at runtime and returns its value when it is
        /// an XYZ. An absent property, an exception from the getter, or a value of another type all
        /// give null.
        /// </summary>
        private static XYZ TryReadXyzProperty(object instance, string propertyName)
        {
            if (instance == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            var property = instance.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (property == null)
            {
                return null;
            }

            object value;
            try
            {
                value = property.GetValue(instance, null);
            }
            catch
            {
                return null;
            }

            return value as XYZ;
        }

        /// <summary>
        /// Union of the tagged local element ids of every tag in the view, cached for the rest of
        /// the run. A null view gets a new empty set that is not cached.
        /// </summary>
        private HashSet<ElementId> GetTaggedElementIdsForView(View view)
        {
            if (view == null)
            {
                return new HashSet<ElementId>();
            }

            HashSet<ElementId> cached;
            if (_taggedCache.TryGetValue(view.Id, out cached))
            {
                return cached;
            }

            var output = new HashSet<ElementId>();
            var tags = new FilteredElementCollector(_doc, view.Id)
                .OfClass(typeof(IndependentTag))
                .WhereElementIsNotElementType()
                .ToElements();

            foreach (var item in tags)
            {
                var tag = item as IndependentTag;
                if (tag == null)
                {
                    continue;
                }

                foreach (var taggedId in GetTaggedElementIds(tag))
                {
                    output.Add(taggedId);
                }
            }

            _taggedCache[view.Id] = output;
            return output;
        }

        /// <summary>
        /// Maps the category to a rule key: duct curves, fittings and accessories give DUCT; pipe
        /// curves, fittings and accessories give PIPE; mechanical equipment gives EQUIPMENT; duct
        /// terminals give TERMINAL. Any other category gives an empty key, so no rule applies.
        /// </summary>
        private static string ResolveTagRuleKey(Element element)
        {
            if (element == null || element.Category == null)
            {
                return string.Empty;
            }

            var category = element.Category;
            if (IsBuiltInCategory(category, BuiltInCategory.OST_DuctCurves)
                || IsBuiltInCategory(category, BuiltInCategory.OST_DuctFitting)
                || IsBuiltInCategory(category, BuiltInCategory.OST_DuctAccessory))
            {
                return "DUCT";
            }

            if (IsBuiltInCategory(category, BuiltInCategory.OST_PipeCurves)
                || IsBuiltInCategory(category, BuiltInCategory.OST_PipeFitting)
                || IsBuiltInCategory(category, BuiltInCategory.OST_PipeAccessory))
            {
                return "PIPE";
            }

            if (IsBuiltInCategory(category, BuiltInCategory.OST_MechanicalEquipment))
            {
                return "EQUIPMENT";
            }

            if (IsBuiltInCategory(category, BuiltInCategory.OST_DuctTerminal))
            {
                return "TERMINAL";
            }

            return string.Empty;
        }

        /// <summary>
        /// Only the DUCT key with strategy SIZE_CHANGE_ONLY (trimmed, any case) changes the
        /// outcome: a tag is then required only for a duct that IsDuctSizeChangeElement accepts.
        /// Every other key or strategy returns the rule's RequireTag flag.
        /// </summary>
        private static bool ShouldRequireTag(Element element, string ruleKey, QcTagRuleSetting rule)
        {
            if (rule == null || !rule.Enabled)
            {
                return false;
            }

            var strategy = (rule.Strategy ?? string.Empty).Trim();
            if (string.Equals(ruleKey, "DUCT", StringComparison.OrdinalIgnoreCase)
                && string.Equals(strategy, "SIZE_CHANGE_ONLY", StringComparison.OrdinalIgnoreCase))
            {
                return IsDuctSizeChangeElement(element);
            }

            return rule.RequireTag;
        }

        /// <summary>
        /// Returns true when any connector references another Duct whose size differs from this
        /// one. References to the duct itself, and to fittings or other elements that are not
        /// ducts, are ignored. Elements that are not ducts return false.
        /// </summary>
        private static bool IsDuctSizeChangeElement(Element element)
        {
            var duct = element as Duct;
            if (duct == null)
            {
                return false;
            }

            var connectors = GetConnectors(duct);
            if (connectors == null)
            {
                return false;
            }

            foreach (Connector connector in connectors)
            {
                if (connector == null || connector.AllRefs == null)
                {
                    continue;
                }

                foreach (Connector refConnector in connector.AllRefs)
                {
                    if (refConnector == null || refConnector.Owner == null || refConnector.Owner.Id == duct.Id)
                    {
                        continue;
                    }

                    var other = refConnector.Owner as Duct;
                    if (other == null)
                    {
                        continue;
                    }

                    if (!AreDuctSizesEqual(duct, other))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// When either duct has a diameter value, only the diameters are compared, and a diameter
        /// on one side only counts as unequal. Otherwise width and height must each match within
        /// 0.0001. If neither duct has any of these size parameters, all values are null and the
        /// ducts count as equal.
        /// </summary>
        private static bool AreDuctSizesEqual(Duct left, Duct right)
        {
            if (left == null || right == null)
            {
                return true;
            }

            var leftDiameter = GetDoubleParameter(left, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            var rightDiameter = GetDoubleParameter(right, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            if (leftDiameter.HasValue || rightDiameter.HasValue)
            {
                return AreNearlyEqual(leftDiameter, rightDiameter, 0.0001);
            }

            var leftW = GetDoubleParameter(left, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            var leftH = GetDoubleParameter(left, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            var rightW = GetDoubleParameter(right, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            var rightH = GetDoubleParameter(right, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            return AreNearlyEqual(leftW, rightW, 0.0001) && AreNearlyEqual(leftH, rightH, 0.0001);
        }

        /// <summary>
        /// Two nulls are equal, a single null is unequal, and otherwise the absolute difference
        /// must be within the tolerance.
        /// </summary>
        private static bool AreNearlyEqual(double? left, double? right, double tolerance)
        {
            if (!left.HasValue && !right.HasValue)
            {
                return true;
            }
            if (!left.HasValue || !right.HasValue)
            {
                return false;
            }

            return Math.Abs(left.Value - right.Value) <= tolerance;
        }

        /// <summary>
        /// Returns null unless the parameter exists, has a value, is stored as a double, and is
        /// finite.
        /// </summary>
        private static double? GetDoubleParameter(Element element, BuiltInParameter parameter)
        {
            if (element == null)
            {
                return null;
            }

            var p = element.get_Parameter(parameter);
            if (p == null || !p.HasValue || p.StorageType != StorageType.Double)
            {
                return null;
            }

            var value = p.AsDouble();
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Compares the category's numeric id with the enum value cast to long. A null category
        /// never matches.
        /// </summary>
        private static bool IsBuiltInCategory(Category category, BuiltInCategory builtIn)
        {
            return category != null
                && category.Id != null
                && category.Id.Value == (long)builtIn;
        }

        /// <summary>
        /// Accepts MEP curves, family instances that have an MEP model, and anything
        /// IsPipeRelatedElement or IsDuctRelatedElement accepts. Elements accepted only by those
        /// last two may have no connectors, in which case CheckSystemsConnected skips them.
        /// </summary>
        private bool IsMepNetworkElement(Element element)
        {
            if (element == null)
            {
                return false;
            }

            if (element is MEPCurve)
            {
                return true;
            }

            var family = element as FamilyInstance;
            if (family != null && family.MEPModel != null)
            {
                return true;
            }

            return IsPipeRelatedElement(element) || IsDuctRelatedElement(element);
        }

        /// <summary>
        /// Only MEP curves and family instances with an MEP model and connector manager yield
        /// connectors. Everything else returns null, which every caller treats as "skip".
        /// </summary>
        private static ConnectorSet GetConnectors(Element element)
        {
            var curve = element as MEPCurve;
            if (curve != null)
            {
                return curve.ConnectorManager == null ? null : curve.ConnectorManager.Connectors;
            }

            var family = element as FamilyInstance;
            if (family != null && family.MEPModel != null && family.MEPModel.ConnectorManager != null)
            {
                return family.MEPModel.ConnectorManager.Connectors;
            }

            return null;
        }

        /// <summary>
        /// Prefers the trimmed display string, falling back to the raw integer as text for integer
        /// storage. Otherwise it returns empty, which the conflict check ignores and the plumbing
        /// checks never match.
        /// </summary>
        private string GetSystemClassification(Element element)
        {
            if (element == null)
            {
                return string.Empty;
            }

            var p = element.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
            if (p != null && p.HasValue)
            {
                var asString = p.AsValueString();
                if (!string.IsNullOrWhiteSpace(asString))
                {
                    return asString.Trim();
                }
                if (p.StorageType == StorageType.Integer)
                {
                    return p.AsInteger().ToString(CultureInfo.InvariantCulture);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// The property is looked up by name at runtime. When it cannot be found, or its value is
        /// null, the result is empty and CheckTagsHorizontal skips the tag. Otherwise the value's
        /// ToString text is returned.
        /// </summary>
        private string GetTagOrientationName(IndependentTag tag)
        {
            var property = typeof(IndependentTag).GetProperty("TagOrientation", BindingFlags.Public | BindingFlags.Instance);
            if (property == null)
            {
                return string.Empty;
            }

            var value = property.GetValue(tag, null);
            if (value == null)
            {
                return string.Empty;
            }

            return value.ToString();
        }

        /// <summary>
        /// Returns true only when the property exists and its value is the boolean true. Any other
        /// result leaves the decision to the empty tagged-id test in CheckOrphanedTags.
        /// </summary>
        private bool IsTagOrphaned(IndependentTag tag)
        {
            var property = typeof(IndependentTag).GetProperty("IsOrphaned", BindingFlags.Public | BindingFlags.Instance);
            if (property == null)
            {
                return false;
            }

            var value = property.GetValue(tag, null);
            return value is bool && (bool)value;
        }

        /// <summary>
        /// Reads the tag's displayed text by property name. An absent property or null value gives
        /// an empty string, which the caps check skips.
        /// </summary>
        private string GetTagText(IndependentTag tag)
        {
            var property = typeof(IndependentTag).GetProperty("TagText", BindingFlags.Public | BindingFlags.Instance);
            if (property == null)
            {
                return string.Empty;
            }

            var value = property.GetValue(tag, null);
            if (value == null)
            {
                return string.Empty;
            }

            return value.ToString();
        }

        /// <summary>
        /// Invokes the tagged-id method by name and keeps only valid ElementIds. When the method is
        /// absent, or returns something that is not enumerable, the set is empty:
        /// ShouldSkipTagAllCapsCheck then exempts no tag on duct grounds, and
        /// GetTaggedElementIdsForView sees no tagged elements.
        /// </summary>
        private HashSet<ElementId> GetTaggedElementIds(IndependentTag tag)
        {
            var output = new HashSet<ElementId>();
            var method = typeof(IndependentTag).GetMethod("GetTaggedLocalElementIds", BindingFlags.Public | BindingFlags.Instance);
            if (method == null)
            {
                return output;
            }

            var raw = method.Invoke(tag, null) as System.Collections.IEnumerable;
            if (raw == null)
            {
                return output;
            }

            foreach (var item in raw)
            {
                var id = item as ElementId;
                if (id != null && id != ElementId.InvalidElementId)
                {
                    output.Add(id);
                }
            }

            return output;
        }

        /// <summary>
        /// Blank or whitespace text never counts as lowercase.
        /// </summary>
        private bool HasLowercase(string text)
        {
            return !string.IsNullOrWhiteSpace(text) && _lowerRegex.IsMatch(text);
        }

        /// <summary>
        /// Any exception from the category lookup yields null, and callers skip the category.
        /// </summary>
        private Category TryGetCategory(BuiltInCategory category)
        {
            try
            {
                return _doc.Settings.Categories.get_Item(category);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Immutable description of one check. Execute takes no arguments and works through the
        /// engine method it is bound to, which reads the engine's current view list, caches and
        /// settings.
        /// </summary>
        private sealed class QcCheckDefinition
        {
            public string Id { get; private set; }
            public string Name { get; private set; }
            public string Phase { get; private set; }
            public bool Implemented { get; private set; }
            public Func<List<QcIssue>> Execute { get; private set; }

            public QcCheckDefinition(string id, string name, string phase, bool implemented, Func<List<QcIssue>> execute)
            {
                Id = id;
                Name = name;
                Phase = phase;
                Implemented = implemented;
                Execute = execute;
            }
        }
    }
}
