/*
 * Exercises the plumbing export end to end. PlumbingScanner turns fixtures into a payload and
 * resolves each fixture's room from host rooms, rooms in an enabled architectural link, or host
 * spaces. PlumbingNetworkScanner turns fixtures and pipes into nodes, edges and pipe inputs. The
 * server test walks the workflow: model registration and catalogue gating through
 * PlumbingWorkflowState, preview, idempotent staging, review, token-checked commit, and a rescan
 * that reports added, updated and missing fixtures.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using BrariViaServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrariVia.Tests
{
    /// <summary>
    /// The collection shares one ServerFixture across its tests, and xUnit injects it through the
    /// constructor.
    /// </summary>
    [Collection(ServerCollection.Name)]
    public class PlumbingTests
    {
        readonly ServerFixture fixture;
        public PlumbingTests(ServerFixture fixture) { this.fixture = fixture; }

        /// <summary>A plumbing model: toilets A and B (host rooms), F3 outside every room but in a host space, F4 in the
        /// architectural link's room (the link sits 100 ft east), F5 on the line between two linked rooms, F6 demolished.</summary>
        sealed class Model
        {
            public readonly StandInModel Revit = new StandInModel();
            public Document Doc => Revit.Document;
            /// <summary>
            /// LinkPhase belongs to the linked architectural document, not the host, so linked
            /// references carry its UniqueId.
            /// </summary>
            public Phase Existing, New, LinkPhase;
            public Room RoomA, RoomB, LinkRoom;
            public FamilyInstance F1, F2, F3, F4, F5;
            public RevitLinkInstance Link;

            public Model()
            {
                // Phases are added first because every room and fixture below stores one of their
                // ids.
                Existing = Doc.Add(new Phase { Name = "Existing" });
                New = Doc.Add(new Phase { Name = "New Construction" });
                var level = Revit.Level("L1", 0);
                // RoomA spans x 0 to 10 and RoomB spans x 10 to 20, so the two rooms share the
                // edge at x = 10.
                RoomA = Spatial(Doc, new Room(), level, New, 0, 0, 10, 10);
                RoomB = Spatial(Doc, new Room(), level, New, 10, 0, 20, 10);
                // This host space covers 40 to 60 on both axes and contains F3 at (50, 50), but no
                // room does.
                Spatial(Doc, new Space(), level, New, 40, 40, 60, 60);
                var arch = new Document(Revit.Application) { Title = "Arch.rvt", IsLinked = true };
                LinkPhase = arch.Add(new Phase { Name = "Phase 1" });
                // Linked rooms have no level and use the link's own coordinates, so with the 100
                // ft translation LinkRoom covers host x 100 to 110.
                LinkRoom = Spatial(arch, new Room(), null, LinkPhase, 0, 0, 10, 10);
                // This second linked room covers host x 110 to 120 and meets LinkRoom at host x =
                // 110, which is where F5 sits.
                Spatial(arch, new Room(), null, LinkPhase, 10, 0, 20, 10);
                Link = Doc.Add(new RevitLinkInstance { Name = "Arch.rvt : 1", LinkDocument = arch, Transform = Transform.CreateTranslation(new XYZ(100, 0, 0)), Category = Revit.Category(BuiltInCategory.OST_RvtLinks) });
                var type = Doc.Add(new FamilySymbol { Name = "WC 1", FamilyName = "Water Closet", Category = Revit.Category(BuiltInCategory.OST_PlumbingFixtures) });
                // F1 sits at (5, 5) inside RoomA, is created in Existing and has three connectors:
                // cold water 0.5 in, sanitary 3 in and vent 2 in.
                F1 = Fixture(type, level, new XYZ(5, 5, 1), Existing, "P-1", (PipeSystemType.DomesticColdWater, 0.5), (PipeSystemType.Sanitary, 3), (PipeSystemType.Vent, 2));
                F2 = Fixture(type, level, new XYZ(9.9, 20, 1), New, "P-2", (PipeSystemType.DomesticHotWater, 0.5));
                // F2's location at y = 20 lies outside both rooms, while this calculation point
                // lies in RoomB; the scan test expects RoomB, so the calculation point decides the
                // room.
                F2.SpatialElementCalculationPoint = new XYZ(15, 5, 1);
                F3 = Fixture(type, level, new XYZ(50, 50, 1), New, "P-3");
                // Host x 105 maps to link x 5, which lies inside LinkRoom.
                F4 = Fixture(type, level, new XYZ(105, 5, 1), New, "P-4");
                F5 = Fixture(type, level, new XYZ(110, 5, 1), New, "P-5");
                // P-6 shares F1's spot but is demolished in Existing, so a scan at New
                // Construction leaves it out and yields five fixtures, not six.
                Fixture(type, level, new XYZ(5, 5, 1), Existing, "P-6").DemolishedPhaseId = Existing.Id;
            }

            static T Spatial<T>(Document doc, T room, Level level, Phase phase, double x0, double y0, double x1, double y1) where T : SpatialElement
            {
                // Number copies the area, so RoomA and RoomB both get the same number: each is 10
                // × 10 = 100.
                room.Area = (x1 - x0) * (y1 - y0); room.Number = room.Area.ToString(); room.LevelId = level?.Id ?? ElementId.InvalidElementId;
                room.Category = doc.Settings.Categories.get_Item(room is Room ? BuiltInCategory.OST_Rooms : BuiltInCategory.OST_MEPSpaces);
                XYZ[] c = { new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), new XYZ(x1, y1, 0), new XYZ(x0, y1, 0) };
                // The (i + 1) % 4 index makes the last edge run from the fourth corner back to the
                // first, closing the loop.
                room.BoundaryLoops.Add(CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(c[i], c[(i + 1) % 4])).ToList()));
                // The phase is stored through the ROOM_PHASE parameter, not as a field on the
                // element.
                room.SetParameter(BuiltInParameter.ROOM_PHASE, phase.Id);
                return doc.Add(room);
            }

            FamilyInstance Fixture(FamilySymbol type, Level level, XYZ at, Phase created, string mark, params (PipeSystemType System, double DiameterIn)[] connectors)
            {
                var f = new FamilyInstance { Symbol = type, Category = type.Category, LevelId = level.Id, Location = new LocationPoint(at), CreatedPhaseId = created.Id };
                f.MEPModel = new MEPModel { ConnectorManager = new ConnectorManager(f) };
                foreach (var (system, diameter) in connectors)
                {
                    var c = f.MEPModel.ConnectorManager.Add(at);
                    // The tuple gives diameter in inches and Radius is in feet, so dividing by 24
                    // halves it and converts it; 3 in gives 0.125 ft, which the scan reads back as
                    // 3.
                    c.Domain = Domain.DomainPiping; c.PipeSystemType = system; c.Radius = diameter / 24;
                }
                // The mark shows up as the payload's "tag" field, for example "P-1".
                f.SetParameter(BuiltInParameter.ALL_MODEL_MARK, mark);
                return Doc.Add(f);
            }

            /// <summary>The window's context with the link chosen and mapped as the user does after registering it.</summary>
            public PlumbingDocumentContext Context(int? linkSource, bool enabled = true)
            {
                var context = PlumbingScanner.Context(Doc);
                // Single requires the host to hold exactly one link.
                var link = context.Links.Single();
                // A null SourceModelId leaves the link unmapped, which makes Scan throw while the
                // link is enabled; the occurrence key and phase end up in linked room references.
                link.Enabled = enabled; link.SourceModelId = linkSource; link.OccurrenceKey = "arch-east"; link.PhaseKey = LinkPhase.UniqueId;
                return context;
            }
        }

        /// <summary>
        /// Single throws when a fixture's UniqueId is missing from the payload or appears more than
        /// once.
        /// </summary>
        static JObject Row(JObject payload, Element fixture) => (JObject)((JArray)payload["fixtures"]).Single(f => (string)f["element_unique_id"] == fixture.UniqueId);

        [Fact]
        public void ScanFindsHostRoomsLinkedRoomsAndSpacesAndReadsServicesAndSizes()
        {
            var m = new Model();
            string phase = m.New.UniqueId;
            // Project 1, source model 5 and catalogue revision "rooms-1"; the link is mapped to
            // source model 7.
            JObject payload = PlumbingScanner.Scan(m.Doc, 1, 5, phase, "host", "rooms-1", m.Context(7).Links);

            // F1 to F5 only; the demolished P-6 is not exported.
            Assert.Equal(5, ((JArray)payload["fixtures"]).Count);
            Assert.True((bool)payload["snapshot_complete"]);
            // A host room reference holds the host source model 5, occurrence key "host" and the
            // scanned phase.
            Assert.True(JToken.DeepEquals(PlumbingScanner.Reference(5, "room", m.RoomA.UniqueId, "host", phase), Row(payload, m.F1)["detected_room"]));
            Assert.Equal(m.RoomB.UniqueId, (string)Row(payload, m.F2)["detected_room"]["element_unique_id"]);
            // A linked room reference instead holds the link's source model, its occurrence key
            // and the link document's phase.
            Assert.True(JToken.DeepEquals(PlumbingScanner.Reference(7, "room", m.LinkRoom.UniqueId, "arch-east", m.LinkPhase.UniqueId), Row(payload, m.F4)["detected_room"]));
            // F3 stays unresolved even though a host space contains it, because spaces are used
            // only when no architectural occurrence is enabled, as the second scan shows.
            Assert.Equal("no_containing_room", (string)Row(payload, m.F3)["unresolved_reason"]);
            // F5 lies on the boundary shared by the two linked rooms, so neither room is chosen.
            Assert.Equal("ambiguous", (string)Row(payload, m.F5)["unresolved_reason"]);
            var f1 = Row(payload, m.F1);
            Assert.Equal(("Existing", "P-1", "Water Closet", "L1"), ((string)f1["phase_status"], (string)f1["tag"], (string)f1["family"], (string)f1["level_name"]));
            Assert.Equal("New", (string)Row(payload, m.F2)["phase_status"]);
            // A service is true when a connector of that system exists and null rather than false
            // when none does; the sanitary connector reports as "waste".
            Assert.Equal(new bool?[] { true, null, true, true }, new[] { "cold_water", "hot_water", "waste", "vent" }.Select(k => (bool?)f1["services"][k]));
            // Rounding absorbs floating-point error from the radius-to-diameter conversion.
            Assert.Equal(new[] { 0.5, 3, 2 }, f1["connector_sizes_in"].Values<double>().Select(d => Math.Round(d, 6)));

            // Without an architectural occurrence the host's spaces are the fallback; the linked room is not seen.
            payload = PlumbingScanner.Scan(m.Doc, 1, 5, phase, "host", "rooms-1", m.Context(7, enabled: false).Links);
            // With the link disabled, F3 falls back to the host space that contains it.
            Assert.Equal("space", (string)Row(payload, m.F3)["detected_room"]["source_kind"]);
            Assert.Equal("no_containing_room", (string)Row(payload, m.F4)["unresolved_reason"]);

            // An enabled link with no mapped source model makes Scan throw rather than return a
            // payload.
            var unmapped = Assert.Throws<InvalidOperationException>(() => PlumbingScanner.Scan(m.Doc, 1, 5, phase, "host", "rooms-1", m.Context(null).Links));
            Assert.StartsWith("Every selected architectural occurrence requires", unmapped.Message);
        }

        [Fact]
        public void NetworkScanGivesNodesEdgesPipeInputsAndUncapturedConnections()
        {
            var m = new Model();
            // The pipe type's name is reported as the pipe's material.
            var pipeType = m.Doc.Add(new ElementType { Name = "PVC - DWV" });
            Pipe Run(XYZ a, XYZ b)
            {
                // Diameter 2/12 ft reports as a 2 in nominal diameter, and the inner parameter of
                // 1.9/12 ft gives a 1.9 in inside diameter.
                var p = new Pipe { Diameter = 2.0 / 12, TypeId = pipeType.Id, Location = new LocationCurve(Line.CreateBound(a, b)), Category = m.Revit.Category(BuiltInCategory.OST_PipeCurves) };
                foreach (var end in new[] { a, b }) { var c = p.ConnectorManager.Add(end); c.Domain = Domain.DomainPiping; c.PipeSystemType = PipeSystemType.Sanitary; }
                p.SetParameter(BuiltInParameter.RBS_PIPE_INNER_DIAM_PARAM, 1.9 / 12);
                return m.Doc.Add(p);
            }
            // This run falls 0.25 ft (3 in) over 10 ft of plan length, giving the 0.3 in/ft slope
            // asserted below.
            var horizontal = Run(new XYZ(5, 5, 1), new XYZ(15, 5, 0.75));
            // The riser changes only in z, so it is classed as vertical.
            var riser = Run(new XYZ(15, 5, 0.75), new XYZ(15, 5, -9));
            var waste = m.F1.MEPModel.ConnectorManager.Connectors.Single(c => c.PipeSystemType == PipeSystemType.Sanitary);
            // Joining F1's waste connector to the horizontal run gives the fixture-to-pipe edge.
            waste.ConnectTo(horizontal.ConnectorManager.Lookup(0));
            horizontal.ConnectorManager.Lookup(1).ConnectTo(riser.ConnectorManager.Lookup(0));
            // The sewer element is never exported as a node, so its connection to the riser is
            // reported as an uncaptured connection, not as an edge.
            var sewer = m.Doc.Add(new FamilyInstance { Category = m.Revit.Category(BuiltInCategory.OST_GenericModel) });
            sewer.MEPModel = new MEPModel { ConnectorManager = new ConnectorManager(sewer) };
            var outlet = sewer.MEPModel.ConnectorManager.Add(new XYZ(15, 5, -9)); outlet.Domain = Domain.DomainPiping;
            riser.ConnectorManager.Lookup(1).ConnectTo(outlet);
            // An inside diameter of zero removes the riser's inside_diameter_in and adds a scan
            // error.
            riser.SetParameter(BuiltInParameter.RBS_PIPE_INNER_DIAM_PARAM, 0.0);

            JObject network = PlumbingNetworkScanner.Scan(m.Doc, 5, m.New.UniqueId);
            var nodes = ((JArray)network["nodes"]).ToDictionary(n => (string)n["uid"]);
            Assert.Equal(7, nodes.Count); // five fixtures that are not demolished, two pipes
            var h = nodes[horizontal.UniqueId];
            Assert.Equal(("pipe", "waste", "horizontal", "PVC - DWV"), ((string)h["kind"], (string)h["service"], (string)h["inputs"]["orientation"], (string)h["inputs"]["material"]));
            Assert.Equal(2.0, (double)h["inputs"]["nominal_diameter_in"], 6);
            Assert.Equal(0.3, (double)h["inputs"]["slope_in_per_ft"], 6);
            Assert.Equal("vertical", (string)nodes[riser.UniqueId]["inputs"]["orientation"]);
            Assert.Null(nodes[riser.UniqueId]["inputs"]["inside_diameter_in"]);
            // A fixture carrying several services reports "unknown" as its single service.
            Assert.Equal("unknown", (string)nodes[m.F1.UniqueId]["service"]); // cold water, waste and vent
            var edges = ((JArray)network["edges"]).Select(e => ((string)e["a"], (string)e["b"])).ToList();
            Assert.Equal(2, edges.Count);
            // Each edge stores its two UIDs in ordinal order, so every connection has one
            // canonical form.
            Assert.All(edges, e => Assert.True(string.CompareOrdinal(e.Item1, e.Item2) < 0));
            Assert.Contains(string.CompareOrdinal(horizontal.UniqueId, riser.UniqueId) < 0 ? (horizontal.UniqueId, riser.UniqueId) : (riser.UniqueId, horizontal.UniqueId), edges);
            // The riser's diameter error comes before the uncaptured connection message.
            Assert.Equal(new[] { riser.Id.Value + ": inside_diameter_in is unavailable or below 0.01 in; verify the Revit pipe product before adoption.", "Connection to an uncaptured element: " + sewer.Id.Value },
                network["scan_errors"].Values<string>());
        }

        [Fact]
        public async Task RegisterRefreshScanPreviewStageReviewAndCommitAgainstTheServer()
        {
            var m = new Model();
            var api = await fixture.SignedInAsync();
            // The test works in the first project the signed-in user can list.
            int project = (int)(await api.PlumbingListAsync("projects/")).First()["id"];
            // The links start unmapped, and Load maps each one to the registered model whose
            // identity matches, or to null if none does.
            var context = m.Context(null);
            string phase = m.New.UniqueId;
            async Task<(JArray Models, JObject Catalog)> Load()
            {
                var models = await api.PlumbingListAsync($"revit-models/?project={project}");
                foreach (var link in context.Links) link.SourceModelId = (int?)models.FirstOrDefault(r => (string)r["identity"] == link.Identity)?["id"];
                return (models, await api.PlumbingRoomCatalogAsync(project));
            }
            async Task<int> Register(string identity, string discipline) =>
                (int)(await api.PlumbingRequestAsync("POST", "revit-models/", new JObject { ["project"] = project, ["identity"] = identity, ["discipline"] = discipline, ["display_name"] = discipline }))["id"];

            var (models, catalog) = await Load();
            // ScanBlocked checks in this order: plumbing model registration, architectural link
            // registration, then the catalogue; it returns null once nothing blocks.
            Assert.Equal("Register this plumbing model in the selected project.", PlumbingWorkflowState.ScanBlocked(context, project, null, phase, models, catalog));
            int source = await Register(context.Identity, "plumbing");
            (models, catalog) = await Load();
            Assert.Equal("Register the selected architectural model: Arch.rvt : 1", PlumbingWorkflowState.ScanBlocked(context, project, source, phase, models, catalog));
            int arch = await Register(context.Links[0].Identity, "architectural");
            var rooms = fixture.Server.Area<PlumbingRoutes>();
            JsonObject Ref(JObject reference) => JsonNode.Parse(reference.ToString()).AsObject();
            // Rooms are added on the server with source references; scanned fixtures resolve only
            // through these references.
            int roomA = rooms.AddRoom(project, "101", "Toilet A", Ref(PlumbingScanner.Reference(source, "room", m.RoomA.UniqueId, "host", phase)));
            // RoomB holds both a host reference and a linked reference, so F4, found in LinkRoom,
            // resolves to roomB.
            int roomB = rooms.AddRoom(project, "102", "Toilet B", Ref(PlumbingScanner.Reference(source, "room", m.RoomB.UniqueId, "host", phase)),
                Ref(PlumbingScanner.Reference(arch, "room", m.LinkRoom.UniqueId, "arch-east", m.LinkPhase.UniqueId)));
            // A missing catalogue blocks the scan; the catalogue loaded before the rooms were
            // added is also out of date, so Load fetches it again.
            Assert.Equal("Refresh the shared-room catalogue.", PlumbingWorkflowState.ScanBlocked(context, project, source, phase, models, null));
            (models, catalog) = await Load();
            Assert.Null(PlumbingWorkflowState.ScanBlocked(context, project, source, phase, models, catalog));

            // Scan and preview: each fixture's room comes from the catalogue's source references.
            JObject payload = PlumbingScanner.Scan(m.Doc, project, source, phase, "host", (string)catalog["revision"], context.Links);
            JObject preview = await api.PlumbingRequestAsync("POST", $"projects/{project}/plumbing/payload-preview/", payload);
            var resolved = ((JArray)preview["fixtures"]).ToDictionary(f => (string)f["element_unique_id"], f => (int?)f["room_id"]);
            // F3 has no room while the link is enabled, and F5 is ambiguous, so both come back
            // unassigned.
            Assert.Equal(new int?[] { roomA, roomB, null, roomB, null }, new[] { m.F1, m.F2, m.F3, m.F4, m.F5 }.Select(f => resolved[f.UniqueId]));

            // Stage once per key, review the user's changes as the window sends them, then commit.
            var rows = resolved.Select(r => { var row = new PlumbingReviewRow { UniqueId = r.Key }; row.Initialize(r.Value, false); return row; }).ToList();
            string key = Guid.NewGuid().ToString("D");
            JObject staged = await api.PlumbingRequestAsync("POST", $"projects/{project}/plumbing/imports/", new JObject { ["payload"] = payload.DeepClone(), ["idempotency_key"] = key });
            Assert.Equal("pending", (string)staged["status"]);
            // Posting the same idempotency key again returns the import that was already staged
            // instead of a new one.
            JObject again = await api.PlumbingRequestAsync("POST", $"projects/{project}/plumbing/imports/", new JObject { ["payload"] = payload.DeepClone(), ["idempotency_key"] = key });
            Assert.Equal((int)staged["id"], (int)again["id"]);
            rows.Single(r => r.UniqueId == m.F3.UniqueId).RoomId = roomA;
            rows.Single(r => r.UniqueId == m.F5.UniqueId).Excluded = true;
            var changes = new JObject();
            // Only rows the user changed are sent: F3's manual room and F5's exclusion, giving two
            // entries.
            foreach (var row in rows.Where(r => r.ManualAssignment || r.ExclusionChanged))
                changes[row.UniqueId] = row.ManualAssignment ? new JObject { ["room_id"] = row.RoomId, ["assignment_provenance"] = "Reviewed in Revit" } : new JObject { ["excluded"] = row.Excluded };
            Assert.Equal(2, changes.Count);
            JObject reviewed = await api.PlumbingRequestAsync("POST", $"projects/{project}/plumbing/review/{staged["id"]}/", new JObject { ["fixtures"] = changes });
            var actions = ((JArray)reviewed["fixtures"]).ToDictionary(f => (string)f["element_unique_id"]);
            Assert.Equal(new[] { "add", "exclude" }, new[] { m.F3, m.F5 }.Select(f => (string)actions[f.UniqueId]["action"]));
            Assert.Equal(roomA, (int)actions[m.F3.UniqueId]["room_id"]);
            Assert.Empty((JArray)actions[m.F3.UniqueId]["conflicts"]);
            // Review issues a new review_token, so committing with the token from staging is
            // refused with a 409.
            var stale = await Assert.ThrowsAsync<InvalidOperationException>(() => api.PlumbingRequestAsync("POST", $"projects/{project}/plumbing/commit/{staged["id"]}/", new JObject { ["review_token"] = staged["review_token"] }));
            Assert.Contains("409", stale.Message);
            JObject committed = await api.PlumbingRequestAsync("POST", $"projects/{project}/plumbing/commit/{staged["id"]}/", new JObject { ["review_token"] = reviewed["review_token"] });
            // Four fixtures are added: the five scanned minus the excluded F5.
            Assert.Equal((4, 0, 0), ((int)committed["added"], (int)committed["updated"], (int)committed["missing"]));

            // Rescan after F2 is deleted and F1 re-tagged, committed unreviewed: F5 (not excluded now) is added, F1 and F3
            // (its room unresolved again) updated, F2 missing; then a changed catalogue makes the scan stale.
            using (var t = new Transaction(m.Doc, "Edit fixtures")) { t.Start(); m.Doc.Delete(m.F2.Id); m.F1.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("P-1A"); t.Commit(); }
            payload = PlumbingScanner.Scan(m.Doc, project, source, phase, "host", (string)catalog["revision"], context.Links);
            staged = await api.PlumbingRequestAsync("POST", $"projects/{project}/plumbing/imports/", new JObject { ["payload"] = payload, ["idempotency_key"] = Guid.NewGuid().ToString("D") });
            // F2, deleted in the edit above, is the one fixture reported as missing.
            Assert.Single((JArray)staged["missing_fixture_ids"]);
            committed = await api.PlumbingRequestAsync("POST", $"projects/{project}/plumbing/commit/{staged["id"]}/", new JObject { ["review_token"] = staged["review_token"] });
            Assert.Equal((1, 2, 1), ((int)committed["added"], (int)committed["updated"], (int)committed["missing"]));
            // A room with no references still changes the catalogue, so the earlier payload's
            // revision is rejected as stale.
            rooms.AddRoom(project, "103", "Janitor");
            var changed = await Assert.ThrowsAsync<InvalidOperationException>(() => api.PlumbingRequestAsync("POST", $"projects/{project}/plumbing/payload-preview/", payload));
            Assert.Contains("catalogue changed", changed.Message);

            JObject scan = await api.PlumbingRequestAsync("POST", $"projects/{project}/plumbing/network/scans/", new JObject { ["payload"] = PlumbingNetworkScanner.Scan(m.Doc, source, phase), ["idempotency_key"] = key });
            // Four nodes remain: the fixtures that are neither demolished nor deleted, with no
            // pipes in this model.
            Assert.Equal(("staged", 4), ((string)scan["status"], (int)scan["node_count"]));
        }
    }
}
