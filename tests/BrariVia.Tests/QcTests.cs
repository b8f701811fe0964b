/*
 * Checks the QC engine against one model built with known faults. The run must report exactly
 * those faults and then report none once they are mended. Each test builds its own QcModel, runs a
 * QcEngine over the full model or one sheet, and compares the issues as sorted "checkId:uniqueId"
 * strings. Other tests cover disabled and failing checks, settings persistence through
 * QcSettingsStore and PublicationQcConfiguration, link baseline distance, and navigation from a
 * publication finding to its view and selection in the host or the linked model.
 */
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using BrariVia;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrariVia.Tests
{
    public class QcTests
    {
        /// <summary>
        /// Sheet M-101 holds the ductwork plan with the faults; sheet M-102 holds a plan that shows only the structural link.
        /// Faults: a duct end left open off the AHU, a pipe in the ductwork plan, a lowercase text note, an overridden
        /// dimension, an untagged air terminal, a duplicated generic model, the structural link moved 6 in, a vertical tag
        /// left orphaned by a column deleted in the link, an unplaced plan that shows model elements, the air terminal
        /// a foot above the linked ACT ceiling and 6 in off its grid intersection, and a note leader at 34 degrees.
        /// A horizontal tag of a column that stays in the link is no fault.
        /// </summary>
        private sealed class QcModel
        {
            /// <summary>
            /// Owns the host Document, the categories and the UI application. Every element below
            /// is added through Doc or through the link's own document.
            /// </summary>
            public readonly StandInModel Model = new StandInModel();
            public Document Doc => Model.Document;
            public ViewSheet Sheet1, Sheet2;
            public ViewPlan Ductwork, General;
            public RevitLinkInstance Link;
            public FamilyInstance Ahu, Terminal, Original, Copy;
            public Duct OpenDuct;
            public Pipe Pipe;
            public TextNote Note;
            public Leader Leader;
            public Dimension Dimension;
            public IndependentTag LinkTag;
            public ViewPlan Unplaced;
            public Ceiling Ceiling;
            /// <summary>
            /// These two connectors are kept so Mend can join the duct run's loose start to the
            /// AHU. That one connection clears both the open_ends and systems_connected findings.
            /// </summary>
            public Connector AhuOutlet, OpenEnd;
            /// <summary>
            /// The constructor registers the link as structural and stores its baseline here. Tests
            /// may change these settings before constructing a QcEngine.
            /// </summary>
            public QcSettings Settings = new QcSettings();
            /// <summary>
            /// Sheet fills this list in call order, so Viewports[0] is the M-101 viewport of the
            /// Ductwork plan, which the navigation test relies on.
            /// </summary>
            public List<Viewport> Viewports = new List<Viewport>();

            public QcModel()
            {
                // Ductwork is assigned inside the argument, so the plan exists before Sheet places
                // it on M-101.
                Sheet1 = Sheet("M-101", Ductwork = Plan("LEVEL 1 - DUCTWORK PLAN"));
                Sheet2 = Sheet("M-102", General = Plan("LEVEL 1 - MECHANICAL"));
                Link = Doc.Add(new RevitLinkInstance { Name = "Structure.rvt", Category = Cat(BuiltInCategory.OST_RvtLinks), LinkDocument = new Document { Title = "Structure" } });
                // General shows only the link instance, which is why a run over M-102 finds
                // nothing sheet-specific.
                General.ShownElementIds = new HashSet<ElementId> { Link.Id };
                Settings.StructuralLinkUniqueIds.Add(Link.UniqueId);
                // The baseline is captured before the translation below, so the 0.5 ft move
                // becomes a 6 in shift, the figure the first test looks for in the message.
                Settings.StructuralLinkBaselines[Link.UniqueId] = QcLinkBaseline.Capture(Link.GetTotalTransform());
                Link.Transform = Transform.CreateTranslation(new XYZ(0.5, 0, 0));

                // The AHU's outlet is returned through AhuOutlet but left unconnected here. Its
                // tag keeps it out of the tag findings.
                Ahu = Equipment(BuiltInCategory.OST_MechanicalEquipment, "AHU-1", new XYZ(0, 0, 10), out AhuOutlet);
                IndependentTag.Create(Doc, Ductwork.Id, new Reference(Ahu), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, new XYZ(0, 3, 0));
                // The first duct starts on the AHU's point, yet its connector 0 stays free, so it
                // is both an open end and a disconnected system.
                OpenDuct = Curve(new Duct(), BuiltInCategory.OST_DuctCurves, new XYZ(0, 0, 10), new XYZ(10, 0, 10));
                var next = Curve(new Duct(), BuiltInCategory.OST_DuctCurves, new XYZ(10, 0, 10), new XYZ(20, 0, 10));
                Terminal = Equipment(BuiltInCategory.OST_DuctTerminal, "CD-1", new XYZ(20, 0, 10), out var inlet);
                OpenEnd = OpenDuct.ConnectorManager.Lookup(0);
                // Connector 1 of each curve is its end point (see Curve), so this chains duct to
                // duct and then to the terminal inlet. That leaves OpenEnd as the only loose
                // connector.
                OpenDuct.ConnectorManager.Lookup(1).ConnectTo(next.ConnectorManager.Lookup(0));
                next.ConnectorManager.Lookup(1).ConnectTo(inlet);
                // The pipe is added to the host with no view hiding its category, so it shows in
                // the ductwork plan until Mend hides pipe curves there.
                Pipe = Doc.Add(new Pipe { Category = Cat(BuiltInCategory.OST_PipeCurves), Location = new LocationCurve(Line.CreateBound(new XYZ(0, 8, 9), new XYZ(10, 8, 9))) });

                var type = Doc.Add(new FamilySymbol { Name = "Box", Category = Cat(BuiltInCategory.OST_GenericModel) });
                // Copy sits 0.001 ft from Original with the same type and is the only expected
                // duplicate. The third instance, 0.1 ft away, is not reported.
                Original = Doc.Add(new FamilyInstance { Symbol = type, Category = Cat(BuiltInCategory.OST_GenericModel), Location = new LocationPoint(new XYZ(5, 5, 0)) });
                Copy = Doc.Add(new FamilyInstance { Symbol = type, Category = Cat(BuiltInCategory.OST_GenericModel), Location = new LocationPoint(new XYZ(5.001, 5, 0)) });
                Doc.Add(new FamilyInstance { Symbol = type, Category = Cat(BuiltInCategory.OST_GenericModel), Location = new LocationPoint(new XYZ(5.1, 5, 0)) });

                var linkDoc = Link.LinkDocument;
                var column = linkDoc.Add(new FamilyInstance { Category = linkDoc.Settings.Categories.get_Item(BuiltInCategory.OST_Columns) });
                // The tag is vertical and references a column through the link. Deleting the
                // column afterwards gives this one tag both the orphaned_tags and tags_horizontal
                // findings.
                LinkTag = IndependentTag.Create(Doc, Ductwork.Id, new Reference(column).CreateLinkReference(Link), true, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Vertical, XYZ.Zero);
                // The column lives in the link document, so its deletion runs in a transaction on
                // linkDoc, not on the host.
                using (var t = new Transaction(linkDoc, "Demolish column"))
                {
                    t.Start();
                    linkDoc.Delete(column.Id);
                    t.Commit();
                }
                var kept = linkDoc.Add(new FamilyInstance { Category = linkDoc.Settings.Categories.get_Item(BuiltInCategory.OST_Columns) });
                // This horizontal tag on a column that survives is the control case and must raise
                // no finding.
                IndependentTag.Create(Doc, Ductwork.Id, new Reference(kept).CreateLinkReference(Link), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, new XYZ(40, 40, 0));
                // The plan is created without Sheet, so no viewport refers to it. It is expected
                // as a warning from unreferenced_views.
                Unplaced = Plan("LEVEL 2 - DUCTWORK PLAN");
                var act = linkDoc.Add(new ElementType { Name = "2x2 ACT" });
                Ceiling = linkDoc.Add(new Ceiling { TypeId = act.Id, Category = linkDoc.Settings.Categories.get_Item(BuiltInCategory.OST_Ceilings) });
                // The ceiling box is centred at z 9.0 and spans x 15..25, y -5..5, which covers
                // the terminal at (20, 0, 10). That gives the 1 ft (12 in) elevation difference in
                // the expected message.
                Ceiling.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(15, -5, 8.9), Max = new XYZ(25, 5, 9.1) };

                // The grids cross at (20, 0.5). The terminal at (20, 0) is therefore 0.5 ft, or 6
                // in, from the intersection, over the 2 in limit quoted in the message.
                Grid.Create(Doc, Line.CreateBound(new XYZ(20, -10, 0), new XYZ(20, 10, 0)));
                Grid.Create(Doc, Line.CreateBound(new XYZ(10, 0.5, 0), new XYZ(30, 0.5, 0)));
                Note = Doc.Add(new TextNote { Text = "see note 1", Coord = XYZ.Zero, OwnerViewId = Ductwork.Id, Category = Cat(BuiltInCategory.OST_TextNotes), BoundingBox = Box(0, 0, 4, 1) });
                Leader = Note.AddLeader(TextNoteLeaderTypes.TNLT_STRAIGHT_L);
                // The leader runs straight from the note to (-3, -2). Mend adds an elbow at (-2,
                // -2) so its last leg is horizontal.
                Leader.End = new XYZ(-3, -2, 0);
                // A text override on the dimension is what overridden_dimensions reports. Mend
                // clears it to an empty string.
                Dimension = Doc.Add(new Dimension { ValueOverride = "VARIES", OwnerViewId = Ductwork.Id, Category = Cat(BuiltInCategory.OST_Dimensions), BoundingBox = Box(3, 0.5, 8, 1.5) });
            }

            /// <summary>The same faults mended the way a modeller would.</summary>
            public void Mend()
            {
                // All host edits run in one transaction, which must be committed before the mended
                // run.
                using var t = new Transaction(Doc, "Mend QC findings");
                t.Start();
                OpenEnd.ConnectTo(AhuOutlet);
                Ductwork.SetCategoryHidden(Cat(BuiltInCategory.OST_PipeCurves).Id, true);
                Note.Text = "SEE NOTE 1";
                Leader.Elbow = new XYZ(-2, -2, 0);
                ((LocationPoint)Terminal.Location).Point = new XYZ(20, 0.5, 10);
                Dimension.ValueOverride = "";
                IndependentTag.Create(Doc, Ductwork.Id, new Reference(Terminal), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, new XYZ(20, 3, 0));
                // One delete removes the duplicate, the orphaned vertical tag (both of its
                // findings) and the unplaced view.
                Doc.Delete(new List<ElementId> { Copy.Id, LinkTag.Id, Unplaced.Id });
                // This leaves the link 0.03 ft (0.36 in) off its baseline, a shift the mended run
                // must not report.
                Link.Transform = Transform.CreateTranslation(new XYZ(0.03, 0, 0));
                t.Commit();
                // The ceiling belongs to the link document, so it is changed after the host
                // transaction. The new box is centred at z 10.0, level with the terminal.
                Ceiling.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(15, -5, 9.9), Max = new XYZ(25, 5, 10.1) };
            }

            /// <summary>
            /// Categories come from the model, so the same category object is used for elements,
            /// hidden-category ids and settings alike.
            /// </summary>
            public Category Cat(BuiltInCategory c) => Model.Category(c);

            /// <summary>
            /// Boxes lie flat at z 0 because only their plan extent is set for annotations.
            /// </summary>
            private static BoundingBoxXYZ Box(double x0, double y0, double x1, double y1) =>
                new BoundingBoxXYZ { Min = new XYZ(x0, y0, 0), Max = new XYZ(x1, y1, 0) };

            /// <summary>
            /// Every plan starts with duct and pipe insulation hidden. Mend's pipe-curve hide is
            /// added on top of these.
            /// </summary>
            private ViewPlan Plan(string name)
            {
                var view = Doc.Add(new ViewPlan { Name = name, ViewType = ViewType.FloorPlan });
                view.HiddenCategoryIds.Add(Cat(BuiltInCategory.OST_DuctInsulations).Id);
                view.HiddenCategoryIds.Add(Cat(BuiltInCategory.OST_PipeInsulations).Id);
                return view;
            }

            private ViewSheet Sheet(string number, View view)
            {
                // All sheets share the name "MECHANICAL PLAN", so findings are told apart by sheet
                // number.
                var sheet = Doc.Add(new ViewSheet { Name = "MECHANICAL PLAN", SheetNumber = number });
                Viewports.Add(Doc.Add(new Viewport { SheetId = sheet.Id, ViewId = view.Id, OwnerViewId = sheet.Id, Category = Cat(BuiltInCategory.OST_Viewports) }));
                return sheet;
            }

            private FamilyInstance Equipment(BuiltInCategory category, string mark, XYZ at, out Connector connector)
            {
                var element = Doc.Add(new FamilyInstance { Name = mark, Category = Cat(category), Location = new LocationPoint(at) });
                element.SetParameter("Mark", mark);
                // Each equipment element gets a single connector at its location, handed back
                // through the out parameter.
                element.MEPModel = new MEPModel { ConnectorManager = new ConnectorManager(element) };
                connector = element.MEPModel.ConnectorManager.Add(at);
                return element;
            }

            private T Curve<T>(T curve, BuiltInCategory category, XYZ a, XYZ b) where T : MEPCurve
            {
                curve.Category = Cat(category);
                curve.Location = new LocationCurve(Line.CreateBound(a, b));
                Doc.Add(curve);
                // Connectors are added in the order a then b, so Lookup(0) is the start and
                // Lookup(1) the end, as the constructor assumes.
                curve.ConnectorManager.Add(a);
                curve.ConnectorManager.Add(b);
                return curve;
            }
        }

        /// <summary>
        /// Ordinal sorting makes the comparison independent of issue order while keeping
        /// duplicates. The terminal is expected twice under air_terminals_grid, once per message.
        /// </summary>
        private static List<string> Found(QcRunResult run) =>
            run.Issues.Select(i => i.CheckId + ":" + i.ElementUniqueId).OrderBy(s => s, StringComparer.Ordinal).ToList();

        private static List<string> Expected(params (string check, Element element)[] items) =>
            items.Select(i => i.check + ":" + i.element.UniqueId).OrderBy(s => s, StringComparer.Ordinal).ToList();

        [Fact]
        public void RunFindsExactlyTheFaultsOfTheModelAndPassesOnceTheyAreMended()
        {
            var m = new QcModel();
            var steps = new List<QcProgressUpdate>();
            // Progress updates are collected so the last step number can be checked against the
            // check count.
            var run = new QcEngine(m.Doc, m.Settings).Run("Full model", steps.Add);

            // Fourteen findings are expected, and Assert.Equal on the sorted lists means any extra
            // or missing finding fails the test.
            Assert.Equal(Expected(
                ("ductwork_hide_piping", m.Pipe), ("overridden_dimensions", m.Dimension), ("text_all_caps", m.Note),
                ("systems_connected", m.Ahu), ("open_ends", m.OpenDuct), ("duplicate_elements", m.Copy),
                ("missing_tags_by_rule", m.Terminal), ("link_positioning_shifted", m.Link), ("tags_horizontal", m.LinkTag),
                ("orphaned_tags", m.LinkTag), ("unreferenced_views", m.Unplaced), ("air_terminals_grid", m.Terminal),
                ("air_terminals_grid", m.Terminal), ("leader_consistency", m.Note)), Found(run));
            var terminal = run.Issues.Where(i => i.CheckId == "air_terminals_grid").ToList();
            Assert.Equal(new[] { "Air terminal elevation differs from nearby ceiling by 12 in.", "Air terminal is 6 in from nearest grid intersection (limit 2 in)." }, terminal.Select(i => i.Message));
            Assert.All(terminal, i => Assert.Equal("Structure.rvt", i.Metadata["ceiling_source"]));
            Assert.Equal("warning", run.Issues.Single(i => i.CheckId == "unreferenced_views").Severity);
            // The run lists 27 checks, while the last progress step is 28, one more than the check
            // count.
            Assert.Equal(27, run.Checks.Count);
            Assert.Equal(28, steps.Last().CurrentStep);
            var open = run.Issues.Single(i => i.CheckId == "open_ends");
            // The finding carries the sheet number and view name of the viewport showing the duct,
            // with the element id as a string.
            Assert.Equal(("error", "M-101", "LEVEL 1 - DUCTWORK PLAN", m.OpenDuct.Id.Value.ToString()), (open.Severity, open.SheetNumber, open.ViewName, open.ElementId));
            Assert.Equal(m.Ductwork.UniqueId, open.Metadata["view_unique_id"]);
            Assert.Equal(m.Sheet1.Id.Value, open.Metadata["sheet_id"]);
            Assert.Contains("6 in", run.Issues.Single(i => i.CheckId == "link_positioning_shifted").Message);
            Assert.Equal(m.Original.UniqueId, run.Issues.Single(i => i.CheckId == "duplicate_elements").Metadata["duplicate_of_unique_id"]);
            // Five checks are not configured and are listed alphabetically for comparison.
            Assert.Equal(new[] { "big_main_duct_clashes", "crop_region_alignment", "maintenance_clearances", "structural_clashes", "view_title_consistency" },
                run.Checks.Where(c => c.NotConfigured).Select(c => c.CheckId).OrderBy(c => c));
            Assert.All(run.Checks.Where(c => c.NotConfigured), c => Assert.Equal("Not configured in this build", c.Notes));

            m.Mend();
            var mended = new QcEngine(m.Doc, m.Settings).Run("Mended", null);
            Assert.Empty(Found(mended));
            Assert.True(mended.IsGtg);
            // 27 checks minus the 5 unconfigured ones leaves 22, so every configured check passes
            // on the mended model.
            Assert.Equal(22, mended.Checks.Count(c => c.Passed && !c.NotConfigured));
        }

        [Fact]
        public void PublicationSheetRunCoversOnlyThatSheetAndReusesTheDocumentWideChecks()
        {
            var m = new QcModel();
            var engine = new QcEngine(m.Doc, m.Settings);
            // Every fault is either on M-101 or document-wide, so the M-101 publication run must
            // match a full run on a separate engine.
            var first = engine.RunPublicationSheet("Publication M-101", m.Sheet1.Id.Value, null);
            Assert.Equal(Found(new QcEngine(m.Doc, m.Settings).Run("Full model", null)), Found(first));

            // M-102 shows only the link: what remains are the cached document-wide findings.
            var second = engine.RunPublicationSheet("Publication M-102", m.Sheet2.Id.Value, null);
            Assert.Equal(Expected(("link_positioning_shifted", m.Link), ("unreferenced_views", m.Unplaced)), Found(second));
            // The sheet runs leave the settings as they were: a full run on the same engine scans every sheet.
            Assert.Equal(Found(first), Found(engine.Run("Full model", null)));

            // The cache lives per engine (one publish): a moved-back link is seen by the next publish only.
            m.Link.Transform = Transform.Identity;
            // The same engine still reports the shift because of its cache. A fresh engine, below,
            // sees the link back at its baseline and reports nothing.
            Assert.Contains(engine.RunPublicationSheet("Publication M-102", m.Sheet2.Id.Value, null).Issues, i => i.CheckId == "link_positioning_shifted");
            Assert.DoesNotContain(new QcEngine(m.Doc, m.Settings).RunPublicationSheet("Publication M-102", m.Sheet2.Id.Value, null).Issues, i => i.CheckId == "link_positioning_shifted");
        }

        [Fact]
        public void DisabledChecksAreSkippedAndAFailingCheckIsReportedNotThrown()
        {
            var m = new QcModel();
            // Disabled checks must not report issues, yet they still appear in run.Checks.
            m.Settings.CheckEnabled["duplicate_elements"] = false;
            m.Settings.CheckEnabled["text_all_caps"] = false;
            // With gravity keywords set to null and General renamed to contain PRESSURE, the
            // pressure-plan check fails. The run turns that failure into one "Check failed:" issue
            // and carries on, as the open_ends finding proves.
            m.Settings.GravitySystemKeywords = null;
            m.General.Name = "LEVEL 1 - PRESSURE PLAN";
            var run = new QcEngine(m.Doc, m.Settings).Run("Partial", null);

            Assert.DoesNotContain(run.Issues, i => i.CheckId is "duplicate_elements" or "text_all_caps");
            // A disabled check counts as passed and not configured, with "Disabled in settings" as
            // its note but "Not configured" as its status.
            Assert.All(run.Checks.Where(c => c.CheckId is "duplicate_elements" or "text_all_caps"),
                c => Assert.Equal((true, true, "Disabled in settings", "Not configured"), (c.Passed, c.NotConfigured, c.Notes, c.Status)));
            var failed = run.Checks.Single(c => c.CheckId == "plumbing_pressure_hide_gravity_vents");
            Assert.Equal((false, 1, "Fail"), (failed.Passed, failed.IssueCount, failed.Status));
            Assert.StartsWith("Check failed:", run.Issues.Single(i => i.CheckId == failed.CheckId).Message);
            Assert.Contains(run.Issues, i => i.CheckId == "open_ends");
        }

        [Fact]
        public void SettingsRoundTripThroughTheStoreAndTheProjectConfiguration()
        {
            var settings = new QcSettings { LinkShiftToleranceInches = 2, PressurePlanKeywords = new List<string> { "PRESS" } };
            settings.CheckEnabled["text_all_caps"] = false;
            settings.TagRules["PIPE"] = new QcTagRuleSetting { Enabled = true, RequireTag = true, Strategy = "ALL" };
            settings.StructuralLinkUniqueIds.Add("link-1");
            settings.StructuralLinkBaselines["link-1"] = QcLinkBaseline.Capture(Transform.CreateTranslation(new XYZ(1, 2, 3)));
            // A fresh GUID in the file name keeps parallel runs from sharing a settings file, and
            // the finally block removes it.
            var path = Path.Combine(Path.GetTempPath(), "qc-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                QcSettingsStore.SaveToPath(path, settings);
                var loaded = QcSettingsStore.LoadFromPath(path);
                // ForProject copies the loaded settings and stamps project id, name and API URL.
                // The loop checks that the copy and the loaded settings agree on every field.
                var configured = PublicationQcConfiguration.ForProject(loaded, 12, "Clinic", "http://127.0.0.1:5000");
                foreach (var s in new[] { loaded, configured })
                {
                    Assert.Equal(new[] { "PRESS" }, s.PressurePlanKeywords);
                    // Fields that were never set must load with the defaults of a new QcSettings.
                    Assert.Equal(new QcSettings().GravityPlanKeywords, s.GravityPlanKeywords);
                    // The PIPE rule plus the remaining rules make four in total after the round
                    // trip.
                    Assert.Equal(4, s.TagRules.Count);
                    Assert.True(s.TagRules["PIPE"].RequireTag);
                    Assert.Equal(2, s.LinkShiftToleranceInches);
                    Assert.Equal(new[] { "link-1" }, s.StructuralLinkUniqueIds);
                    // The baseline must survive the round trip with zero distance to the same (1,
                    // 2, 3) translation, checked to nine decimal places.
                    Assert.Equal(0, s.StructuralLinkBaselines["link-1"].DistanceTo(Transform.CreateTranslation(new XYZ(1, 2, 3))), 9);
                    Assert.False(s.IsCheckEnabled("text_all_caps"));
                    Assert.True(s.IsCheckEnabled("open_ends"));
                }
                // The check id lookup is case-insensitive: the upper-case id still finds the
                // disabled entry.
                Assert.False(configured.IsCheckEnabled("TEXT_ALL_CAPS"));
                Assert.Equal((12, "Clinic", "http://127.0.0.1:5000"), (configured.ProjectId, configured.ProjectName, configured.ApiUrl));
                // Settings already configured for project 12 cannot be re-stamped for project 13,
                // and null settings are rejected.
                Assert.Throws<InvalidOperationException>(() => PublicationQcConfiguration.ForProject(configured, 13, "Other", null));
                Assert.Throws<InvalidOperationException>(() => PublicationQcConfiguration.ForProject(null, 0, "None", null));

                // Unparsable JSON loads as default settings, not as an exception.
                File.WriteAllText(path, "{ not json");
                Assert.Equal(new QcSettings().ZoningPlanKeywords, QcSettingsStore.LoadFromPath(path).ZoningPlanKeywords);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void LinkBaselineDistanceIsTheOriginShiftInFeet()
        {
            var baseline = QcLinkBaseline.Capture(Transform.CreateTranslation(new XYZ(10, 20, 0)));
            // The shift is from (10, 20) to (13, 24): a 3-4-5 triangle, so the distance is 5 ft.
            Assert.Equal(5, baseline.DistanceTo(Transform.CreateTranslation(new XYZ(13, 24, 0))), 9);
            Assert.Equal(0, baseline.DistanceTo(Transform.CreateTranslation(new XYZ(10, 20, 0))), 9);
        }

        [Fact]
        public void GoingToAFindingOpensItsViewAndSelectsTheElementInTheHostOrTheLink()
        {
            var m = new QcModel();
            var linked = m.Link.LinkDocument.Add(new FamilyInstance { Name = "Column", Category = m.Link.LinkDocument.Settings.Categories.get_Item(BuiltInCategory.OST_Columns) });
            var viewport = m.Viewports[0];
            var hostPhase = m.Doc.Add(new Phase { Name = "New Construction" });
            var linkPhase = m.Link.LinkDocument.Add(new Phase { Name = "Existing" });
            // The packet maps model 5 to the host's identity and model 9, occurrence "link-a", to
            // the link by its unique id and identity. Resolve matches each issue against these
            // entries.
            var identity = PlumbingScanner.Identity(m.Doc);
            var packet = new JObject
            {
                ["publication_id"] = "pub-1",
                ["request"] = new JObject { ["model_id"] = 5, ["model_identity"] = identity },
                ["navigation"] = new JObject { ["links"] = new JArray(new JObject { ["model_id"] = 9, ["occurrence_key"] = "link-a", ["identity"] = PlumbingScanner.Identity(m.Link.LinkDocument), ["link_unique_id"] = m.Link.UniqueId }) }
            };
            // Builds an issue whose element source names the element, phase, occurrence and model,
            // tied to publication pub-1 and the M-101 viewport.
            PublicationNavigationTarget Target(Element element, int model, string occurrence, Phase phase)
            {
                var issue = new QcIssue();
                issue.Metadata["element_source"] = new JObject { ["element_unique_id"] = element.UniqueId, ["phase_key"] = phase.UniqueId, ["occurrence_key"] = occurrence, ["model_id"] = model };
                issue.Metadata["publication_model_id"] = 5;
                issue.Metadata["publication_model_identity"] = identity;
                issue.Metadata["publication_id"] = "pub-1";
                issue.Metadata["viewport_unique_id"] = viewport.UniqueId;
                return PublicationNavigationTarget.Resolve(issue, packet);
            }
            var app = m.Model.UiApplication;
            var uidoc = app.ActiveUIDocument;

            // A host finding opens the viewport's view, selects the element and records it as
            // shown.
            Assert.Contains("LEVEL 1 - DUCTWORK PLAN", QcIssueNavigationHandler.NavigatePublication(app, m.Doc, Target(m.Terminal, 5, "host", hostPhase)));
            Assert.Equal(m.Ductwork, uidoc.ActiveView);
            Assert.Equal(new[] { m.Terminal.Id }, uidoc.Selection.GetElementIds());
            Assert.Equal(new[] { m.Terminal.Id }, uidoc.Shown.Last());

            // A linked finding is selected through a reference whose ElementId is the link
            // instance and whose LinkedElementId is the column.
            Assert.Equal("Selected Column in Structure.rvt in view LEVEL 1 - DUCTWORK PLAN.", QcIssueNavigationHandler.NavigatePublication(app, m.Doc, Target(linked, 9, "link-a", linkPhase)));
            var reference = uidoc.Selection.GetReferences().Single();
            Assert.Equal((m.Link.Id, linked.Id), (reference.ElementId, reference.LinkedElementId));

            var other = new StandInModel("Other.rvt");
            // A document whose identity differs from the packet's host is refused.
            Assert.Throws<InvalidOperationException>(() => QcIssueNavigationHandler.NavigatePublication(other.UiApplication, other.Document, Target(m.Terminal, 5, "host", hostPhase)));
            // Replacing the link's document breaks the identity match, so navigating to the linked
            // column must throw.
            m.Link.LinkDocument = new Document();
            Assert.Throws<InvalidOperationException>(() => QcIssueNavigationHandler.NavigatePublication(app, m.Doc, Target(linked, 9, "link-a", linkPhase)));
        }
    }
}
