/*
 * Runs the sheet publisher's steps end to end against a StandInModel document and the server
 * fixture shared by ServerCollection. SheetModel builds one printable sheet with a 1:48 plan
 * viewport, a duct feeding an air terminal and a linked plumbing model, and its Capture helper
 * chains capture, normalization, the gzipped model file and the hashed files entry. The tests
 * check catalog and preflight rows, the model-to-page arithmetic, refusals and warnings during
 * capture, packet sealing, and upload, finalize, findings and navigation through the server. The
 * last tests cover change detection around the PDF export and the CLI transport's timeouts and
 * reservation retry gate.
 */
using System.Net;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using BrariVia;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using Xunit;

namespace BrariVia.Tests
{
    /// <summary>
    /// The publisher's steps as PublishSheetsWindow joins them (its orchestration is WPF, checked by reading):
    /// Catalog, Preflight, Capture + Normalize + packet, then Upload's server calls through ApiService.
    /// </summary>
    [Collection(ServerCollection.Name)]
    public class PublishTests
    {
        /// <summary>
        /// Shared across the collection; gives signed-in API clients and the server areas the
        /// upload test seeds.
        /// </summary>
        readonly ServerFixture fixture;
        public PublishTests(ServerFixture fixture) { this.fixture = fixture; }

        /// <summary>Sheet M-101 (3 x 2 ft) with one 1:48 plan viewport centred at (1.5, 1) over the crop (0,0)-(40,30):
        /// a duct from (10,10) to (30,10) carrying 600 cfm into an air terminal boxed (29,9)-(31,11), and a linked
        /// plumbing model placed 100 ft west whose pipe (110,20)-(120,20) shows at (10,20)-(20,20) in its mapped phase.</summary>
        sealed class SheetModel
        {
            public readonly StandInModel Model = new StandInModel();
            public Document Doc => Model.Document;
            public readonly ViewSheet Sheet, Placeholder;
            public readonly ViewPlan View;
            public readonly Duct Duct;
            public readonly FamilyInstance Terminal;
            public readonly Element Pipe;
            public readonly Phase LinkedPhase;
            /// <summary>
            /// Holds the single binding for the plumbing link, with model id 9 and occurrence key
            /// plumbing-1. Capture passes it on, and the pipe's captured element carries those
            /// values.
            /// </summary>
            public readonly List<PublicationModelBinding> Links = new List<PublicationModelBinding>();

            public SheetModel()
            {
                // This phase is the view's phase and is mapped to LinkedPhase further down, so
                // linked elements report the linked phase's unique id as phase_key.
                var phase = Doc.Add(new Phase { Name = "New Construction" });
                var level = Model.Level("Level 1", 0);
                // The 40 x 30 ft crop at scale 48 sets the viewport's paper size that the bounds
                // assertions work from.
                View = Doc.Add(new ViewPlan { Name = "Level 1 HVAC", Scale = 48, GenLevel = level, CropBoxActive = true, Discipline = ViewDiscipline.Mechanical,
                    CropBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, -10), Max = new XYZ(40, 30, 10) } });
                View.SetParameter(BuiltInParameter.VIEW_PHASE, phase.Id);
                Sheet = Doc.Add(new ViewSheet { Name = "HVAC Plan", SheetNumber = "M-101", Outline = new BoundingBoxUV(0, 0, 3, 2) });
                // A placeholder sheet has no printable content; the catalog test expects it to be
                // left out and only M-101 listed.
                Placeholder = Doc.Add(new ViewSheet { Name = "Future", SheetNumber = "M-900", IsPlaceholder = true });
                using (var place = new Transaction(Doc, "Place view"))
                {
                    // Viewport creation runs inside a transaction. The centre (1.5, 1) is the
                    // middle of the 3 x 2 ft outline, so the crop centre (20, 15) lands there.
                    place.Start(); Viewport.Create(Doc, Sheet.Id, View.Id, new XYZ(1.5, 1, 0)); place.Commit();
                }
                var set = Doc.Add(new ViewSheetSet { Name = "Issue" });
                set.Views.Insert(Sheet);
                // Revision A is attached to the sheet and comes back as the captured sheet
                // revision.
                var revision = Doc.Add(new Revision { SequenceNumber = 1, RevisionNumber = "A", Description = "For review", RevisionDate = "2026-12-01" });
                Sheet.Revisions.Add(revision.Id);
                // A title block owned by the sheet gives the captured title_block_type "Titleblock
                // : 36 x 24", family name then type name.
                Doc.Add(new FamilyInstance { Category = Model.Category(BuiltInCategory.OST_TitleBlocks), OwnerViewId = Sheet.Id,
                    Symbol = Doc.Add(new FamilySymbol { Name = "36 x 24", FamilyName = "Titleblock" }) });

                Duct = Doc.Add(new Duct { Category = Model.Category(BuiltInCategory.OST_DuctCurves), LevelId = level.Id,
                    Location = new LocationCurve(Line.CreateBound(new XYZ(10, 10, 9), new XYZ(30, 10, 9))) });
                // Revit stores duct flow in cubic feet per second, so 10.0 becomes 10 x 60 = 600
                // cfm in the normalized properties.
                Duct.SetParameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM, 10.0);
                // This inlet is never connected, and QC later reports it as the duct's open end.
                Duct.ConnectorManager.Add(new XYZ(10, 10, 9)).Direction = FlowDirectionType.In;
                var outlet = Duct.ConnectorManager.Add(new XYZ(30, 10, 9));
                outlet.Direction = FlowDirectionType.Out;
                Terminal = Doc.Add(new FamilyInstance { Category = Model.Category(BuiltInCategory.OST_DuctTerminal), LevelId = level.Id,
                    Location = new LocationPoint(new XYZ(30, 10, 9)), BoundingBox = new BoundingBoxXYZ { Min = new XYZ(29, 9, 8), Max = new XYZ(31, 11, 9) } });
                Terminal.MEPModel = new MEPModel { ConnectorManager = new ConnectorManager(Terminal) };
                var inlet = Terminal.MEPModel.ConnectorManager.Add(new XYZ(30, 10, 9));
                inlet.Direction = FlowDirectionType.In; inlet.Flow = 10.0;
                // Joining the duct outlet to the terminal inlet yields the single hvac from_to
                // connection, running from the duct to the terminal.
                outlet.ConnectTo(inlet);

                // The linked document sits 100 ft east in its own coordinates. The link instance's
                // translation of -100 brings the pipe (110,20)-(120,20) onto host (10,20)-(20,20).
                var linked = new Document(Model.Application) { Title = "Plumbing.rvt", PathName = "/models/Plumbing.rvt" };
                LinkedPhase = linked.Add(new Phase { Name = "Linked New Construction" });
                Pipe = linked.Add(new Autodesk.Revit.DB.Plumbing.Pipe { Category = linked.Settings.Categories.get_Item(BuiltInCategory.OST_PipeCurves),
                    Location = new LocationCurve(Line.CreateBound(new XYZ(110, 20, 9), new XYZ(120, 20, 9))) });
                var type = Doc.Add(new RevitLinkType { Name = "Plumbing.rvt" });
                // The link type's phase map sends the host view phase to the linked phase, which
                // lets capture find the pipe in the phase it shows.
                type.PhaseMap[phase.Id] = LinkedPhase.Id;
                var link = Doc.Add(new RevitLinkInstance { Name = "Plumbing.rvt : 1", LinkDocument = linked, TypeId = type.Id,
                    Category = Model.Category(BuiltInCategory.OST_RvtLinks), Transform = Transform.CreateTranslation(new XYZ(-100, 0, 0)) });
                // The binding identity is computed from the linked document itself, so capture's
                // identity check passes. One test swaps it to trigger the refusal.
                Links.Add(new PublicationModelBinding { LinkUniqueId = link.UniqueId, Identity = PlumbingScanner.Identity(linked), ModelId = 9, OccurrenceKey = "plumbing-1" });
            }

            /// <summary>
            /// Adds a mechanical equipment unit with the given mark, for preflight to match against
            /// the server's tag lists. Each call adds a new symbol.
            /// </summary>
            public FamilyInstance Equipment(string mark)
            {
                var unit = Doc.Add(new FamilyInstance { Category = Model.Category(BuiltInCategory.OST_MechanicalEquipment),
                    Symbol = Doc.Add(new FamilySymbol { Name = "Size 8", FamilyName = "VAV Box" }) });
                unit.SetParameter(BuiltInParameter.ALL_MODEL_MARK, mark);
                return unit;
            }

            /// <summary>Publish's per-sheet steps: Capture (PDF, model data, QC), Normalize, the model file and the files entry.</summary>
            public (JObject Sheet, JObject File, JObject Captured, JObject Normalized, string Pdf) Capture(string folder, bool model = true, int source = 7)
            {
                // A GUID file name keeps two captures in one folder from overwriting each other,
                // which the upload test relies on.
                string pdf = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".pdf");
                var stages = new List<string>();
                // The same flag switches both model data and QC. The stages.Add callback records
                // the progress stage names the capture reports.
                var captured = SheetPublicationCapture.Capture(Doc, Sheet.UniqueId, source, PlumbingScanner.Identity(Doc), Links,
                    pdf, model, model, 1, CancellationToken.None, null, stages.Add, PublicationPdfSettings.Defaults());
                Assert.Contains("Exporting PDF", stages);
                var normalized = SheetPublicationPacket.Normalize(captured, pdf, PublicationPdfSettings.Defaults());
                string modelPath = null;
                // The model file is written only when model data was captured, and modelPath is
                // assigned inside the call. Otherwise the files entry records null for the model
                // and its hash.
                if (model) SheetPublicationPacket.WriteModel(modelPath = Path.ChangeExtension(pdf, ".json.gz"), normalized);
                // The files entry names files relative to the packet folder and records their
                // SHA-256. Opening the packet later rehashes them and refuses a changed PDF.
                var file = new JObject { ["unique_id"] = Sheet.UniqueId, ["pdf"] = Path.GetFileName(pdf), ["pdf_sha256"] = SheetPublicationPacket.Sha256(pdf),
                    ["model"] = modelPath == null ? null : Path.GetFileName(modelPath), ["model_sha256"] = modelPath == null ? null : SheetPublicationPacket.Sha256(modelPath) };
                // The clone lets the discipline be added for the request without altering the
                // normalized payload also returned.
                var sheet = (JObject)normalized["sheet"].DeepClone();
                sheet["discipline"] = "mechanical";
                return (sheet, file, captured, normalized, pdf);
            }
        }

        /// <summary>
        /// Each call makes a fresh temporary folder, so captures and packets from different tests
        /// never share files.
        /// </summary>
        static string Folder() => Directory.CreateTempSubdirectory("brarivia-publish-").FullName;

        [Fact]
        public void CatalogListsPrintableSheetsAndPreflightReportsOnlyUnmatchedMarks()
        {
            var m = new SheetModel();
            // Only M-101 is listed, with element id and discipline. Sheet sets map a set name to
            // its sheets' unique ids.
            var catalog = SheetPublicationCapture.Catalog(m.Doc);
            var sheet = Assert.Single((JArray)catalog["sheets"]);
            Assert.Equal(("M-101", "HVAC Plan", "Mechanical", m.Sheet.Id.Value), ((string)sheet["number"], (string)sheet["title"], (string)sheet["discipline"], (long)sheet["element_id"]));
            Assert.Equal(m.Sheet.UniqueId, (string)catalog["sets"]["Issue"].Single());
            Assert.Equal("2025", (string)catalog["revit_version"]);

            var matched = m.Equipment("VAV-2");
            var unmatched = m.Equipment("AHU-1");
            var blank = m.Equipment("");
            // VAV-2 matches "vav 2" despite the case and separator difference. AHU-1 matches no
            // entry, and the blank mark is reported with its own note instead of being matched.
            var result = SheetPublicationCapture.Preflight(m.Doc, new[] { "vav 2" }, new[] { "AHU-3" });
            var rows = ((JArray)result["unmatched"]).ToDictionary(r => (string)r["uid"]);
            Assert.Equal(new[] { unmatched.UniqueId, blank.UniqueId }.OrderBy(x => x), rows.Keys.OrderBy(x => x));
            Assert.DoesNotContain(matched.UniqueId, rows.Keys);
            Assert.Equal(("AHU-1", "VAV Box", "Size 8", "No matching terminal unit or AHU tag in this project"),
                ((string)rows[unmatched.UniqueId]["mark"], (string)rows[unmatched.UniqueId]["family"], (string)rows[unmatched.UniqueId]["type"], (string)rows[unmatched.UniqueId]["note"]));
            Assert.Equal("Mark is blank", (string)rows[blank.UniqueId]["note"]);
        }

        [Fact]
        public void CaptureGivesTheSheetPdfPositionsOnThePageConnectionsAndQc()
        {
            var m = new SheetModel();
            var (sheet, file, captured, normalized, pdfPath) = m.Capture(Folder());

            Assert.Equal(new[] { "A", "Titleblock : 36 x 24" }, new[] { (string)captured["sheet"]["revision"], (string)captured["sheet"]["title_block_type"] });
            var viewport = (JObject)Assert.Single((JArray)captured["viewports"]);
            // Box: the 40 x 30 ft crop at 1:48 is 0.8333 x 0.625 ft of paper around (1.5, 1).
            AssertNear(new[] { 1.5 - 20 / 48.0, 1 - 15 / 48.0, 1.5 + 20 / 48.0, 1 + 15 / 48.0 }, viewport["bounds"]);
            // The first four values checked are the 1/48 scale, two zero terms and the x offset
            // 1.0833, which puts crop X = 0 on the viewport's left edge.
            AssertNear(new[] { 1 / 48.0, 0, 0, 1.5 - 20 / 48.0 }, new JArray(viewport["model_to_sheet"].Take(4)));

            // The PDF Revit exported is one page of the sheet's size, 864 points per foot.
            using (var pdf = PdfDocument.Open(pdfPath))
            {
                Assert.Equal(1, pdf.NumberOfPages);
                // 72 points per inch times 12 gives 864 per foot: 3 ft is 2592 points and 2 ft is
                // 1728.
                Assert.Equal((2592.0, 1728.0), (pdf.GetPage(1).Width, pdf.GetPage(1).Height));
            }
            Assert.Equal((2592.0, 1728.0), ((double)sheet["width_points"], (double)sheet["height_points"]));

            // Page coordinates by hand: x = ((X - 20) / 48 + 1.5) / 3, y down = (2 - ((Y - 15) / 48 + 1)) / 2.
            static double U(double x) => ((x - 20) / 48 + 1.5) / 3;
            // The results are fractions of the page with y measured from the top. For example, X =
            // 10 gives ((10 - 20) / 48 + 1.5) / 3 = 0.4306, and Y = 10 gives (2 - (-0.1042 + 1)) /
            // 2 = 0.5521.
            static double V(double y) => (2 - ((y - 15) / 48 + 1)) / 2;
            // Because y is flipped, the top edge comes from model Y = 30 and the bottom from Y =
            // 0.
            AssertNear(new[] { U(0), V(30), U(40), V(0) }, normalized["viewports"][0]["bounds"]);
            var occurrences = ((JArray)normalized["occurrences"]).ToDictionary(o => (string)o["element"]["element_unique_id"]);
            var segment = occurrences[m.Duct.UniqueId]["geometry"]["fragments"][0]["segments"][0];
            AssertNear(new[] { U(10), V(10), U(30), V(10) }, new JArray(segment.SelectMany(p => p)));
            // The terminal box's larger model Y of 11 becomes the smaller page v, so the Y values
            // swap in the expected order.
            AssertNear(new[] { U(29), V(11), U(31), V(9) }, occurrences[m.Terminal.UniqueId]["bbox"]);
            var pipe = occurrences[m.Pipe.UniqueId];
            // The linked pipe's element takes model id 9 and occurrence key plumbing-1 from the
            // binding. Its phase_key comes from the linked phase the map points to.
            Assert.Equal((9, "plumbing-1", m.LinkedPhase.UniqueId), ((int)pipe["element"]["model_id"], (string)pipe["element"]["occurrence_key"], (string)pipe["element"]["phase_key"]));
            // After the link's -100 ft translation the pipe maps exactly as host coordinates 10 to
            // 20 would.
            AssertNear(new[] { U(10), V(20), U(20), V(20) }, new JArray(pipe["geometry"]["fragments"][0]["segments"][0].SelectMany(p => p)));

            var elements = ((JArray)normalized["elements"]).ToDictionary(e => (string)e["source"]["element_unique_id"]);
            // The duct reports 600 cfm, and off_sheet is false because it lies inside the viewport
            // crop.
            Assert.Equal(("duct", 600.0, false), ((string)elements[m.Duct.UniqueId]["category"], (double)elements[m.Duct.UniqueId]["properties"]["flow_cfm"], (bool)elements[m.Duct.UniqueId]["off_sheet"]));
            // The terminal's 600 cfm matches its inlet connector's flow of 10 cubic feet per
            // second.
            Assert.Equal(("air_terminal", 600.0), ((string)elements[m.Terminal.UniqueId]["category"], (double)elements[m.Terminal.UniqueId]["properties"]["flow_cfm"]));
            var edge = Assert.Single((JArray)normalized["connections"]);
            Assert.Equal((m.Duct.UniqueId, m.Terminal.UniqueId, "hvac", "from_to"),
                ((string)edge["from"]["element_unique_id"], (string)edge["to"]["element_unique_id"], (string)edge["domain"], (string)edge["direction"]));
            // QC ran on the sheet: the duct's unconnected inlet is an open end, pointing at the duct's captured source.
            Assert.Contains((string)normalized["qc"]["status"], new[] { "complete", "partial" });
            var openEnd = normalized["qc"]["issues"].Single(i => (string)i["check_id"] == "open_ends");
            // The issue's element must equal the duct's captured source object exactly, so a
            // finding can be traced back to the element row.
            Assert.True(JToken.DeepEquals(elements[m.Duct.UniqueId]["source"], openEnd["element"]));

            // Without model data and QC the payload keeps the sheet and viewports only.
            var (_, bare, plain, _, _) = m.Capture(Folder(), model: false);
            Assert.Empty((JArray)plain["elements"]);
            Assert.Null(plain["qc"]);
            Assert.Null((string)bare["model"]);
        }

        [Fact]
        public void CaptureRefusesAnotherSourceOrRemovedSheetAndWarnsOfAnUnloadedLink()
        {
            var m = new SheetModel();
            string pdf = Path.Combine(Folder(), "s.pdf"), identity = PlumbingScanner.Identity(m.Doc);
            // Run captures with model data on but QC off, into one shared PDF path.
            JObject Run(string uid, string source, List<PublicationModelBinding> links) => SheetPublicationCapture.Capture(m.Doc, uid, 7, source, links, pdf, true, false, 1, CancellationToken.None);
            Assert.StartsWith("The source identity changed", Assert.Throws<InvalidOperationException>(() => Run(m.Sheet.UniqueId, "local:another", m.Links)).Message);
            Assert.StartsWith("The selected sheet was removed", Assert.Throws<InvalidOperationException>(() => Run("no-such-sheet", identity, m.Links)).Message);
            var moved = new List<PublicationModelBinding> { new PublicationModelBinding { LinkUniqueId = m.Links[0].LinkUniqueId, Identity = "local:another", ModelId = 9, OccurrenceKey = "plumbing-1" } };
            Assert.StartsWith("A linked model identity changed", Assert.Throws<InvalidOperationException>(() => Run(m.Sheet.UniqueId, identity, moved)).Message);
            // A binding whose link unique id is not in the document counts as an unloaded link.
            // Capture warns and goes on, and the pipe is not among the captured elements.
            var gone = new List<PublicationModelBinding> { new PublicationModelBinding { LinkUniqueId = "removed-link", Identity = m.Links[0].Identity, ModelId = 9, OccurrenceKey = "plumbing-1" } };
            var captured = Run(m.Sheet.UniqueId, identity, gone);
            Assert.Equal("A mapped linked model is unloaded: removed-link", (string)Assert.Single((JArray)captured["warnings"]));
            Assert.DoesNotContain(captured["elements"], e => (string)e["source"]["element_unique_id"] == m.Pipe.UniqueId);
        }

        [Fact]
        public void PacketSealDetectsChangedFilesAndMetadata()
        {
            var m = new SheetModel();
            string folder = Folder();
            var (sheet, file, _, _, _) = m.Capture(folder);
            var packet = Packet(sheet, file, 1, 7, "local:x");
            // Sealing records content_sha256 over the request and files. publication_id stays
            // outside the seal, so setting it after upload still opens.
            SheetPublicationPacket.Seal(packet);
            SheetPublicationPacket.WriteJson(Path.Combine(folder, "packet.json"), packet);
            var opened = SheetPublicationPacket.Open(folder);
            opened["publication_id"] = "after-upload";
            SheetPublicationPacket.WriteJson(Path.Combine(folder, "packet.json"), opened);
            Assert.Equal(packet["content_sha256"], SheetPublicationPacket.Open(folder)["content_sha256"]);

            // An edited sheet title inside the request breaks the seal and Open refuses with
            // "metadata changed".
            opened["request"]["sheets"][0]["title"] = "Edited";
            SheetPublicationPacket.WriteJson(Path.Combine(folder, "packet.json"), opened);
            Assert.Contains("metadata changed", Assert.Throws<InvalidOperationException>(() => SheetPublicationPacket.Open(folder)).Message);

            // The original JSON is restored first, so the only change left is one byte appended to
            // the saved PDF, which its recorded hash catches.
            SheetPublicationPacket.WriteJson(Path.Combine(folder, "packet.json"), packet);
            File.AppendAllText(Path.Combine(folder, (string)file["pdf"]), "%");
            Assert.Contains("saved PDF changed", Assert.Throws<InvalidOperationException>(() => SheetPublicationPacket.Open(folder)).Message);
        }

        /// <summary>
        /// Builds the packet the publisher saves: version, project, server origin, and the request
        /// with a new GUID key, schema, model id and identity, options, sheets and
        /// change_request_id "new". The files entries go alongside the request, outside it.
        /// </summary>
        static JObject Packet(JObject sheet, JObject file, int project, int model, string identity) => new JObject
        {
            ["packet_version"] = 1, ["project_id"] = project, ["server_origin"] = ApiService.DrawingPublisherApiUrl,
            ["request"] = new JObject
            {
                ["key"] = Guid.NewGuid().ToString("D"), ["schema_version"] = 1, ["model_id"] = model, ["model_identity"] = identity,
                ["options"] = new JObject { ["include_model_data"] = true, ["run_model_qc"] = true, ["pdf"] = PublicationPdfSettings.Defaults() },
                ["sheets"] = new JArray(sheet), ["change_request_id"] = "new"
            },
            ["files"] = new JArray(file)
        };

        [Fact]
        public async Task UploadThroughTheServerGivesReceiptsStatusAndFindings()
        {
            var m = new SheetModel();
            // The signed-in client has drawing publisher rights, which the drawing routes below
            // need.
            var api = await fixture.SignedInAsync(drawingPublisher: true);
            int project = (int)((JArray)await api.DrawingRequestAsync("GET", "projects/", null, CancellationToken.None))[0]["id"];
            string identity = PlumbingScanner.Identity(m.Doc);
            // Registers the host identity as a mechanical model in the project. The returned id is
            // both the request's model_id and the capture source.
            int model = (int)(await api.PlumbingRequestAsync("POST", "revit-models/", new JObject { ["project"] = project, ["identity"] = identity, ["discipline"] = "mechanical", ["display_name"] = "Clinic MEP" }))["id"];
            var routes = fixture.Server.Area<BrariViaServer.PublishRoutes>();
            // Seeds one AHU target and two packages; no terminal units are added, so that target
            // list stays empty.
            routes.AddEquipmentTarget(project, "ahu", "AHU-1");
            int mechanical = routes.AddPackage(project, "M", "Mechanical");
            routes.AddPackage(project, "P", "Plumbing");
            string targetsPath = $"projects/{project}/drawings/publication-targets/?model_id={model}";
            var packages = new PublicationPackages();
            packages.Load(project, (JObject)await api.DrawingRequestAsync("GET", targetsPath, null, CancellationToken.None));
            // "No package" is listed first, then each package as number · name.
            Assert.Equal(new[] { "No package", "M · Mechanical", "P · Plumbing" }, packages.Choices.Select(c => c.Name));
            var ahu = await api.DrawingTargetsAsync(project, "ahu", CancellationToken.None);
            Assert.Equal("AHU-1", (string)Assert.Single(ahu)["label"]);
            Assert.Empty(await api.DrawingTargetsAsync(project, "terminal_unit", CancellationToken.None));

            // Two sheets: M-101 with its model file, M-102 captured without one although the request asks for model data.
            string folder = Folder();
            var first = m.Capture(folder, source: model);
            var second = m.Capture(folder, false, model);
            // The second capture reuses M-101, so its unique id is changed in both the sheet and
            // its files entry. Upload and status then treat it as a separate sheet, matched by
            // that id.
            second.Sheet["unique_id"] = second.File["unique_id"] = "sheet-102";
            second.Sheet["number"] = "M-102";
            // The first sheet goes into the Mechanical package and the second into none, which
            // ForSheet checks at the end.
            packages.WriteSheet(first.Sheet, mechanical);
            packages.WriteSheet(second.Sheet, null);
            var packet = Packet(first.Sheet, first.File, project, model, identity);
            ((JArray)packet["request"]["sheets"]).Add(second.Sheet);
            ((JArray)packet["files"]).Add(second.File);
            SheetPublicationPacket.Seal(packet);
            SheetPublicationPacket.WriteJson(Path.Combine(folder, "packet.json"), packet);
            // The sealed packet is reopened and that copy is used from here, as the uploader would
            // read it from disk.
            packet = SheetPublicationPacket.Open(folder);

            string path = $"projects/{project}/drawings/publications/";
            var created = await api.DrawingRequestAsync("POST", path, (JObject)packet["request"], CancellationToken.None);
            // Posting the same request again returns the same publication id instead of creating a
            // second one.
            Assert.Equal((string)created["id"], (string)(await api.DrawingRequestAsync("POST", path, (JObject)packet["request"], CancellationToken.None))["id"]);
            packet["publication_id"] = created["id"];
            var stray = (JObject)packet["request"].DeepClone();
            stray["key"] = Guid.NewGuid().ToString("D");
            // A copy with a new key pointing a sheet at an unknown package id is rejected with
            // status 400.
            stray["sheets"][0]["package_id"] = 999;
            var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => api.DrawingRequestAsync("POST", path, stray, CancellationToken.None));
            Assert.StartsWith("Drawing API 400", unknown.Message);
            var status = await api.DrawingRequestAsync("GET", path + created["id"] + "/", null, CancellationToken.None);
            // Before any file upload, the status already lists both sheets, yet none counts as
            // received.
            Assert.Empty(PublicationUploadPlan.ReceivedSheets(packet, status));
            Assert.Equal(2, ((JArray)status["sheets"]).Count);
            // Finalizing before the files arrive is refused with 409.
            var early = await Assert.ThrowsAsync<InvalidOperationException>(() => api.DrawingRequestAsync("POST", path + created["id"] + "/finalize/", new JObject(), CancellationToken.None));
            Assert.StartsWith("Drawing API 409", early.Message);

            // Each files entry is uploaded with its hashes. A model path is passed only when the
            // entry names a model, so M-102 goes up with its PDF alone.
            foreach (JObject file in packet["files"])
                await api.DrawingUploadSheetAsync(project, (string)created["id"], (string)file["unique_id"], Path.Combine(folder, (string)file["pdf"]),
                    file["model"].Type == JTokenType.String ? Path.Combine(folder, (string)file["model"]) : null, CancellationToken.None, (string)file["pdf_sha256"], (string)file["model_sha256"]);
            status = await api.DrawingRequestAsync("GET", path + created["id"] + "/", null, CancellationToken.None);
            Assert.Equal(new[] { m.Sheet.UniqueId, "sheet-102" }.OrderBy(x => x), PublicationUploadPlan.ReceivedSheets(packet, status).OrderBy(x => x));

            var done = await api.DrawingRequestAsync("POST", path + created["id"] + "/finalize/", new JObject(), CancellationToken.None);
            // Finalize completes and reports the first sheet as aligned.
            Assert.Equal(("complete", "aligned"), ((string)done["status"], (string)done["sheets"][0]["alignment"]));
            var checks = await api.DrawingRequestAsync("GET", $"projects/{project}/drawings/change-requests/{done["change_request_id"]}/status/", null, CancellationToken.None);
            var feedback = PublicationFeedback.Read(checks);
            // The checks fail because M-102 was uploaded without model data, even though the
            // request asked for it.
            Assert.StartsWith($"Change request #{done["change_request_number"]} · open · Checks: failed", feedback.Summary);
            var missing = Assert.Single(feedback.Result.Issues, i => i.CheckId == "model-data");
            Assert.Equal(("Sheet M-102 has no model data", "M-102", "error"), (missing.Message, missing.SheetNumber, missing.Severity));
            // The server found the QC open end in the uploaded model data; the finding leads back to the duct in its viewport.
            var openEnd = Assert.Single(feedback.Result.Issues, i => i.CheckId == "model-qc" && i.ElementUniqueId == m.Duct.UniqueId);
            // The target comes from the packet's normalized data: the duct in the host model, so
            // no link, plus its viewport and that viewport's phase.
            var target = PublicationNavigationTarget.Resolve(openEnd, packet);
            Assert.Equal((m.Duct.UniqueId, null, (string)first.Normalized["viewports"][0]["unique_id"], (string)first.Normalized["viewports"][0]["phase_key"]),
                (target.ElementUniqueId, target.LinkUniqueId, target.ViewportUniqueId, target.PhaseKey));
            // Navigating selects the duct and makes the plan view in that viewport the active
            // view.
            QcIssueNavigationHandler.NavigatePublication(m.Model.UiApplication, m.Doc, target);
            Assert.Equal((m.Duct.Id, m.View.Id), (m.Model.UiApplication.ActiveUIDocument.Selection.GetElementIds().Single(), m.Doc.ActiveView.Id));

            // The change request is open for this model, and the sheets now have histories bound to their unique ids.
            var open = await api.DrawingRequestAsync("GET", $"projects/{project}/drawings/change-requests/?state=open&model_id={model}&offset=0", null, CancellationToken.None);
            Assert.Equal((model, (int)done["change_request_number"]), ((int)open["model_id"], (int)open["change_requests"].Single()["number"]));
            var targets = (JObject)await api.DrawingRequestAsync("GET", targetsPath, null, CancellationToken.None);
            // Once published, the sheet's history is no longer "new".
            string history = PublicationPlanning.History(targets, m.Sheet.UniqueId, "M-101");
            Assert.NotEqual("new", history);
            // Each sheet keeps the package it was published in: by its binding, and by its history for a sheet not bound.
            Assert.Equal(new int?[] { mechanical, null, mechanical },
                new[] { packages.ForSheet(targets, m.Sheet.UniqueId, null), packages.ForSheet(targets, "sheet-102", null), packages.ForSheet(targets, "unbound", history) });
        }

        [Fact]
        public void AModelChangeDuringCaptureIsRefusedButTheRolledBackExportIsNot()
        {
            var m = new SheetModel();
            // Routing DocumentChanged into the session lets it record committed transactions
            // between Stamp and AssertUnchanged.
            m.Model.Application.DocumentChanged += (_, e) => SheetPublicationSession.Changed(e);
            var none = new List<PublicationModelBinding>();
            var stamp = SheetPublicationSession.Stamp(m.Doc, none);
            // A transaction committed inside the export callback is rolled back afterward: the
            // flow is back at 10 and the stamp still holds.
            Assert.True(SheetPublicationSession.ExportWithoutModelChanges(m.Doc, () =>
            {
                using var t = new Transaction(m.Doc, "Temporary view change");
                t.Start(); m.Duct.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM).Set(1.0); t.Commit();
                return true;
            }, null));
            Assert.Equal(10.0, m.Duct.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM).AsDouble(), 9);
            SheetPublicationSession.AssertUnchanged(m.Doc, none, stamp);

            using (var t = new Transaction(m.Doc, "Resize duct"))
            {
                t.Start(); m.Duct.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM).Set(2.0); t.Commit();
            }
            // A change committed outside the export is refused. The message names the transaction
            // and counts the added, modified and deleted elements.
            var refused = Assert.Throws<InvalidOperationException>(() => SheetPublicationSession.AssertUnchanged(m.Doc, none, stamp));
            Assert.StartsWith("The Revit model changed during capture. Resize duct (added 0, modified 1, deleted 0)", refused.Message);
        }

        [Fact]
        public async Task TheUploadTimeoutCoversPublicationPostsAndTheRequestTimeoutTheRest()
        {
            var slow = new SlowHandler();
            // The handler takes 400 ms, over the 100 ms request timeout but under the 20 s upload
            // timeout. A POST to a publication's sheets path gets the upload timeout and succeeds;
            // the status GET times out with PublicationUploadException.
            using var transport = new PublicationCliTransport("http://127.0.0.1:9/", _ => Task.FromResult(new PublicationCliSession { Token = "t", ExpiresAt = DateTimeOffset.MaxValue }),
                slow, requestTimeout: TimeSpan.FromMilliseconds(100), uploadTimeout: TimeSpan.FromSeconds(20));
            Assert.Equal("ok", (string)(await transport.SendAsync("POST", "projects/1/drawings/publications/p/sheets/", null))["result"]);
            await Assert.ThrowsAsync<PublicationUploadException>(() => transport.SendAsync("GET", "projects/1/drawings/publications/p/", null));
        }

        [Fact]
        public async Task AVersionReservationRetryWaitsForTheGateAnotherRequestHolds()
        {
            var handler = new GateHandler();
            var retry = new TaskCompletionSource();
            // The delay hook returns retry.Task, so the test decides when the transport retries
            // the reservation.
            using var transport = new PublicationCliTransport("http://127.0.0.1:9/", _ => Task.FromResult(new PublicationCliSession { Token = "t", ExpiresAt = DateTimeOffset.MaxValue }),
                handler, delay: (_, _) => retry.Task);
            var reservation = transport.SendAsync("POST", "sheet-publications/projects/drafting/versions", null);
            // Waits until the first reservation has been answered 503 and the transport is waiting
            // on the delay.
            await handler.Reservations.WaitAsync(TimeSpan.FromSeconds(10));
            var other = transport.SendAsync("GET", "projects/1/", null);
            // Another request is now in flight and held by the handler.
            await handler.Held.Task.WaitAsync(TimeSpan.FromSeconds(10));
            retry.SetResult();
            // Releasing the delay gives the retry up to 500 ms to slip past the held request; it
            // must not.
            await Task.WhenAny(handler.Retried.Task, Task.Delay(500));
            handler.Release.SetResult();
            await Task.WhenAll(reservation, other).WaitAsync(TimeSpan.FromSeconds(10));
            // A peak of one request in flight shows the retry waited for the held request instead
            // of overlapping it.
            Assert.Equal(1, handler.MostInFlight);
        }

        /// <summary>Answers the first version reservation 503 and holds any other request until released.</summary>
        sealed class GateHandler : HttpMessageHandler
        {
            /// <summary>
            /// Released once the first reservation has been answered.
            /// </summary>
            public readonly SemaphoreSlim Reservations = new SemaphoreSlim(0);
            public readonly TaskCompletionSource Held = new(), Release = new(), Retried = new();
            int inFlight, reservations;
            public int MostInFlight;
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
            {
                // Records the highest number of requests in flight at once, the value the gate
                // test asserts.
                MostInFlight = Math.Max(MostInFlight, Interlocked.Increment(ref inFlight));
                try
                {
                    if (request.RequestUri.AbsolutePath.EndsWith("/versions"))
                    {
                        // Only the first call to a versions path gets 503. Later calls mark the
                        // retry and answer OK.
                        if (Interlocked.Increment(ref reservations) == 1) { Reservations.Release(); return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable); }
                        Retried.TrySetResult();
                    }
                    else { Held.SetResult(); await Release.Task; }
                    return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{}") };
                }
                finally { Interlocked.Decrement(ref inFlight); }
            }
        }

        sealed class SlowHandler : HttpMessageHandler
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
            {
                // The 400 ms wait honours the cancellation token, so the transport's timeout can
                // cut it short.
                await Task.Delay(400, cancellation);
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"result\":\"ok\"}") };
            }
        }

        static void AssertNear(IEnumerable<double> expected, JToken actual)
        {
            // Flattens the token's numbers, checks their count and compares each pair to 6 decimal
            // places.
            var values = actual.Values<double>().ToArray();
            Assert.Equal(expected.Count(), values.Length);
            foreach (var (e, a) in expected.Zip(values)) Assert.Equal(e, a, 6);
        }
    }
}
