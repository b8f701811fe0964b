/*
 * Builds the HVAC export data for MEP spaces from a small hand-sized model and checks the numbers
 * against hand calculation. TwoSpaceModel assembles concrete walls, a window, an optional door, a
 * ceiling, slab, roof, a room and three spaces. Its Build method calls Command's private
 * BuildHvacSpace by reflection, passing the ceiling index, room identity and opening extractor the
 * export passes. The tests cover envelope areas, U-values and openings, exposure of a shared wall
 * by phase, review-item refresh and navigation, upload and upsert on the server, the review cache,
 * the space-deletion guards and the cutout probe.
 */
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using BrariViaServer;
using Xunit;

namespace BrariVia.Tests
{
    /// <summary>
    /// Two adjacent spaces on one level, 10 ft high: A (0..20 x 0..15) and B (20.5..35.5 x 0..15), between 0.5 ft walls.
    /// The south wall has a 4 x 5 ft window in A (sill 3 ft); the shared wall a 3 x 7 ft door; a ceiling at 9 ft over A;
    /// a slab below and a roof above. A lies in room "Exam" 101 and zone "Zone 1"; B has no room; C is unplaced.
    /// </summary>
    internal sealed class TwoSpaceModel
    {
        /// <summary>
        /// The file name becomes the document's PathName, which the review-cache key is built from.
        /// </summary>
        public readonly StandInModel Revit = new StandInModel("Clinic-MEP.rvt");
        public Document Doc => Revit.Document;
        /// <summary>
        /// A, C and the room use Phase; Other is used only when B is moved out of phase.
        /// </summary>
        public Phase Phase, Other;
        public Space A, B, C;
        public Wall South, Mid;

        public TwoSpaceModel(bool door = true, bool bInOtherPhase = false)
        {
            Phase = Doc.Add(new Phase { Name = "New Construction" });
            Other = Doc.Add(new Phase { Name = "Existing" });
            var level = Revit.Level("Level 1", 0);
            // The thermal asset's conductivity is what the layer estimate turns into the wall's
            // resistance.
            var asset = Doc.Add(new PropertySetElement { Name = "Concrete", ThermalAsset = new ThermalAsset { ThermalConductivity = 1.0 } });
            var concrete = Doc.Add(new Material { Name = "Concrete", MaterialClass = "Concrete", ThermalAssetId = asset.Id });
            // The single 0.5 ft structural layer equals the wall Width, so the layer estimate sees
            // the whole wall.
            var wallType = Doc.Add(new WallType
            {
                Name = "Concrete 6in", Function = WallFunction.Exterior,
                CompoundStructure = CompoundStructure.CreateSimpleCompoundStructure(new[] { new CompoundStructureLayer(0.5, MaterialFunctionAssignment.Structure, concrete.Id) })
            });
            Wall MakeWall(double x0, double y0, double x1, double y1) => Doc.Add(new Wall
            {
                Name = "Basic Wall", Width = 0.5, TypeId = wallType.Id, Category = Revit.Category(BuiltInCategory.OST_Walls),
                Location = new LocationCurve(Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)))
            });
            // The south wall runs from x = 36 to x = -0.5, westward, which is why the orientation
            // check later expects its facing and not its direction.
            South = MakeWall(36, -0.25, -0.5, -0.25);
            var north = MakeWall(-0.5, 15.25, 36, 15.25);
            var west = MakeWall(-0.25, -0.5, -0.25, 15.5);
            var east = MakeWall(35.75, 15.5, 35.75, -0.5);
            // The shared wall's centre line at x = 20.25 fills the 0.5 ft gap between A (ending at
            // 20) and B (starting at 20.5).
            Mid = MakeWall(20.25, 0, 20.25, 15);
            // The window is centred at x = 10, the middle of A's south face, with a 3 ft sill and
            // a 4 x 5 ft size (20 ft²).
            Insert(South, BuiltInCategory.OST_Windows, "Fixed", 4, 5, new XYZ(10, -0.25, 3), Doc.Add(new Material { Name = "Glass", MaterialClass = "Glass" }));
            // The door sits at z = 0 in the shared wall; without it, B's face covers the whole
            // east wall of A.
            if (door)
                Insert(Mid, BuiltInCategory.OST_Doors, "Single Flush", 3, 7, new XYZ(20.25, 7.5, 0), Doc.Add(new Material { Name = "Oak", MaterialClass = "Wood" }));
            // The slab's top at z = 0 and the roof's bottom at z = 10 bound the spaces' 10 ft
            // height from below and above, giving the GROUND floor and the OUTDOORS roof.
            Doc.Add(new Floor { Name = "Slab", Category = Revit.Category(BuiltInCategory.OST_Floors), BoundingBox = Box(-1, -1, -1, 37, 16, 0) });
            Doc.Add(new RoofBase { Name = "Roof", Category = Revit.Category(BuiltInCategory.OST_Roofs), BoundingBox = Box(-1, -1, 10, 37, 16, 11) });
            var ceilingType = Doc.Add(new ElementType { Name = "2x2 ACT" });
            // The ceiling prism from 9 to 9.1 ft lies over A only, giving A its 9 ft ceiling
            // height from a Revit ceiling.
            Doc.Add(new Ceiling
            {
                Name = "Ceiling", TypeId = ceilingType.Id, Category = Revit.Category(BuiltInCategory.OST_Ceilings),
                Geometry = new GeometryElement(new GeometryObject[] { Solid.Prism(new List<IList<XYZ>> { Rect(0, 0, 20, 15) }, 9, 9.1) })
            });

            // The walls are passed west, north, east, south, the order Loop assigns them to edges.
            A = MakeSpace(level, "1", Phase, (0, 0, 20, 15), west, north, Mid, South);
            A.Zone = Doc.Add(new Zone { Name = "Zone 1" });
            B = MakeSpace(level, "2", bInOtherPhase ? Other : Phase, (20.5, 0, 35.5, 15), Mid, north, east, South);
            // C gets no location or boundary, so it is unplaced with zero area.
            C = MakeSpace(level, "3", Phase, null);
            // The room has A's outline with unbounded edges; its number 101 and department Clinic
            // are what A takes on through the native room match.
            var room = Doc.Add(new Room { Name = "Exam", LevelId = level.Id, Category = Revit.Category(BuiltInCategory.OST_Rooms) });
            room.SetParameter(BuiltInParameter.ROOM_NAME, "Exam");
            room.SetParameter(BuiltInParameter.ROOM_NUMBER, "101");
            room.SetParameter(BuiltInParameter.ROOM_DEPARTMENT, "Clinic");
            room.SetParameter(BuiltInParameter.ROOM_PHASE, Phase.Id);
            room.SetBoundary(new[] { Loop((0, 0, 20, 15), null, null, null, null) });
        }

        private void Insert(Wall host, BuiltInCategory category, string family, double width, double height, XYZ at, Material material)
        {
            // The symbol's name is its size, such as "4x5", and its Width and Height parameters
            // carry the opening size the extraction reads.
            var symbol = Doc.Add(new FamilySymbol { Name = $"{width}x{height}", Family = Doc.Add(new Family { Name = family }) });
            symbol.SetParameter("Width", width);
            symbol.SetParameter("Height", height);
            var insert = Doc.Add(new FamilyInstance { Name = family, Symbol = symbol, Host = host, Category = Revit.Category(category), Location = new LocationPoint(at) });
            insert.MaterialIds.Add(material.Id);
        }

        private Space MakeSpace(Level level, string number, Phase phase, (double, double, double, double)? rect, params Wall[] walls)
        {
            var space = Doc.Add(new Space { Name = "Space", Number = number, LevelId = level.Id, Category = Revit.Category(BuiltInCategory.OST_MEPSpaces) });
            space.SetParameter(BuiltInParameter.ROOM_NAME, "Space");
            space.SetParameter(BuiltInParameter.ROOM_NUMBER, number);
            space.SetParameter(BuiltInParameter.ROOM_PHASE, phase.Id);
            // A null rectangle leaves the space unplaced, without a location or boundary.
            if (rect is not { } r) return space;
            // The location point is the rectangle's centre: for A, (10, 7.5).
            space.Location = new LocationPoint(new XYZ((r.Item1 + r.Item3) / 2, (r.Item2 + r.Item4) / 2, 0));
            space.SetBoundary(new[] { Loop(r, walls) });
            return space;
        }

        /// <summary>A counter-clockwise rectangle: west, north, east, south edges bounded by the given walls.</summary>
        internal static IList<(Curve, ElementId, ElementId)> Loop((double X0, double Y0, double X1, double Y1) r, params Wall[] walls)
        {
            var p = Rect(r.X0, r.Y0, r.X1, r.Y1);
            // Rect gives p0 SW, p1 SE, p2 NE, p3 NW; each edge runs counter-clockwise, and each
            // starts where the next one in the list ends.
            var sides = new[] { (p[3], p[0], walls[0]), (p[2], p[3], walls[1]), (p[1], p[2], walls[2]), (p[0], p[1], walls[3]) };
            // A null wall becomes InvalidElementId, an unbounded edge; the third tuple member is
            // always null here.
            return sides.Select(s => ((Curve)Line.CreateBound(s.Item1, s.Item2), s.Item3?.Id ?? ElementId.InvalidElementId, (ElementId)null)).ToList();
        }

        /// <summary>
        /// The corners are SW, SE, NE, NW at z = 0, in counter-clockwise order.
        /// </summary>
        internal static IList<XYZ> Rect(double x0, double y0, double x1, double y1) =>
            new List<XYZ> { new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), new XYZ(x1, y1, 0), new XYZ(x0, y1, 0) };

        private static BoundingBoxXYZ Box(double x0, double y0, double z0, double x1, double y1, double z1) =>
            new BoundingBoxXYZ { Min = new XYZ(x0, y0, z0), Max = new XYZ(x1, y1, z1) };

        public List<Space> Spaces => new FilteredElementCollector(Doc).OfClass(typeof(Space)).Cast<Space>().ToList();

        /// <summary>Command.BuildHvacSpace, the per-space step of BuildExportSpacesWithProgress (whose progress window is WPF).</summary>
        public HvacSpace Build(Space space, bool geometry = true)
        {
            // Reflection ties the tests to the private name and signature; a rename makes
            // GetMethod return null and Invoke throw.
            var method = typeof(Command).GetMethod("BuildHvacSpace", BindingFlags.NonPublic | BindingFlags.Static);
            // All spaces are passed as possible neighbours. With geometry false the ceiling index
            // is null, which B's build uses.
            return (HvacSpace)method.Invoke(null, new object[] { Doc, space, 1, Spaces,
                geometry ? CeilingCandidateIndex.Build(Doc) : null, new NormalizedRoomIdentity(Doc), new OpeningGeometryExtractor() });
        }

        /// <summary>
        /// A review item ties to a space by both its element id and its unique id.
        /// </summary>
        public static SpaceReviewItem Item(Space space, bool selected = true) =>
            new SpaceReviewItem { SpaceElementId = space.Id.Value, SpaceUniqueId = space.UniqueId, IsSelected = selected };
    }

    [Collection(ServerCollection.Name)]
    public class ExporterTests
    {
        readonly ServerFixture fixture;

        public ExporterTests(ServerFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// Surfaces are keyed as "type orientation", such as "WALL S"; ToDictionary throws on a
        /// repeated key, so this also demands one surface per face.
        /// </summary>
        static Dictionary<string, HvacSurface> ByFace(HvacSpace space) =>
            space.Surfaces.ToDictionary(s => s.SurfaceType + " " + s.Orientation);

        [Fact]
        public void ExportBuildGivesTheHandCalculatedEnvelope()
        {
            var m = new TwoSpaceModel();
            var a = m.Build(m.A);
            // 20 x 15 ft gives area 300, and 300 x 10 ft gives volume 3000. Number 101 comes from
            // the matched room, while InternalNumber keeps the space's own "1".
            Assert.Equal(("Space", "101", "1", 300.0, 3000.0, 10.0), (a.Name, a.Number, a.InternalNumber, a.Area, a.Volume, a.Height));
            Assert.Equal(("Zone 1", "Clinic", "ACTIVE", "native_room"), (a.ZoneName, a.Department, a.SyncStatus, a.IdentitySource["room_match_source"]));
            Assert.Equal((9.0, "REVIT_CEILING", "2x2 ACT", true), (a.Geometry.CeilingHeightFt, a.Geometry.CeilingHeightSource, a.Geometry.CeilingTypeName, a.Geometry.CeilingTypeLooksAct));
            // The signed area is positive because the loop runs counter-clockwise.
            Assert.Equal(300.0, a.Geometry.Loops.Single().SignedAreaFt2, 6);

            // Concrete 0.5 ft at k = 1 W/(m·K) = 0.5778 BTU/(h·ft·°F): R = 0.8654; U = 1 / (0.68 + 0.8654 + 0.17).
            double u = Math.Round(1 / (0.68 + 0.5 * 1.730734666 + 0.17), 4);
            var faces = ByFace(a);
            // Six faces: floor and roof are horizontal (H), and there is one wall per compass
            // side.
            Assert.Equal(new[] { "FLOOR H", "ROOF H", "WALL E", "WALL N", "WALL S", "WALL W" }, faces.Keys.OrderBy(k => k));
            // North and south walls are 20 x 10 = 200 ft², west and east 15 x 10 = 150 ft²; the
            // slab below makes the floor GROUND and the roof is OUTDOORS.
            foreach (var (key, area, condition) in new[] { ("FLOOR H", 300.0, "GROUND"), ("ROOF H", 300.0, "OUTDOORS"),
                ("WALL N", 200.0, "OUTDOORS"), ("WALL S", 200.0, "OUTDOORS"), ("WALL W", 150.0, "OUTDOORS"), ("WALL E", 150.0, "OUTDOORS") })
                Assert.Equal((area, condition), (faces[key].AreaFt2, faces[key].BoundaryCondition));
            // All four walls share one type, so they carry the same layer-estimated U.
            Assert.All(new[] { "WALL N", "WALL S", "WALL W", "WALL E" }, k => Assert.Equal((u, "LAYER_ESTIMATE"), (faces[k].UValue.Value, faces[k].UValueSource)));
            // The window is a hole in the south face: room-clipped, 4 x 5 ft, within a gross 20 x 10 ft face.
            var window = Assert.Single(faces["WALL S"].Openings);
            // The window face is normalized (version 1), and the 20 ft² window (4 x 5) sits inside
            // the 200 ft² gross face.
            Assert.Equal((1, "WINDOW", 20.0, "WHOLE_ASSEMBLY"), (faces["WALL S"].NormalizationVersion, window.OpeningType, window.AreaFt2, window.GeometryData.AreaBasis));
            // The door reaches the floor, so the face has no aperture for it: the shared wall stays on the legacy path with its 3 x 7 ft door.
            var door = Assert.Single(faces["WALL E"].Openings);
            // The legacy path reports version 0, with the door as 3 x 7 = 21 ft².
            Assert.Equal((0, "DOOR", 21.0), (faces["WALL E"].NormalizationVersion, door.OpeningType, door.AreaFt2));
            Assert.Contains(faces["WALL E"].NormalizationIssues, i => i.StartsWith("NORMALIZATION_FALLBACK:"));

            // B: no room, no zone, and the window's remote projection leaves its south wall whole and exact.
            var b = m.Build(m.B, geometry: false);
            var bSouth = ByFace(b)["WALL S"];
            Assert.Equal((1, 150.0, 0, "2", "Not in a zone"), (bSouth.NormalizationVersion, bSouth.AreaFt2, bSouth.Openings.Count, b.Number, b.ZoneName));

            // An outline that does not close falls back to the space's bounding rectangle instead of aborting the export.
            var gap = TwoSpaceModel.Loop((40, 0, 50, 10), null, null, null, null);
            // The north edge now stops at x = 41 instead of 40, so the loop no longer closes; the
            // 10 x 10 bounding box then gives 100 ft².
            gap[1] = (Line.CreateBound(new XYZ(50, 10, 0), new XYZ(41, 10, 0)), ElementId.InvalidElementId, null);
            m.C.SetBoundary(new[] { gap });
            m.C.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(40, 0, 0), Max = new XYZ(50, 10, 10) };
            var c = m.Build(m.C).Geometry;
            Assert.Contains(c.Warnings, w => w.StartsWith("BOUNDARY_BBOX_FALLBACK:"));
            Assert.Equal(100.0, c.Loops.Single().SignedAreaFt2, 6);

            // The legacy orientation is the wall's facing: the south wall runs west but faces south.
            var orientation = typeof(Command).GetMethod("GetSurfaceOrientation", BindingFlags.NonPublic | BindingFlags.Static);
            // The wall's line runs westward, yet its orientation is "S".
            Assert.Equal("S", orientation.Invoke(null, new object[] { m.South, "WALL" }));

            // Coverage frames that cannot be measured give the unavailable diagnostic instead of aborting the export.
            var unmeasured = new EnvelopeGeometry { Polygons = new List<EnvelopePolygon> { new EnvelopePolygon { Holes = null } } };
            // One frame has no polygon list and the other has a polygon with no hole list; neither
            // may throw.
            var diagnostic = Assert.Single(RoomEnvelopeNormalizer.BuildBoundaryDiagnostics(new[] { new MissingBoundaryObservation
                { DiagnosticAreaBasis = "COVERAGE_DIFFERENCE", MeasuredFrame = new EnvelopeGeometry { Polygons = null }, ExcessFrame = unmeasured } }));
            Assert.Equal(("BOUNDARY_COVERAGE_UNAVAILABLE", "UNAVAILABLE", 2), (diagnostic.Code, diagnostic.MeasurementStatus, diagnostic.OccurrenceCount));
        }

        [Fact]
        public void AdjacentSpaceCoverageProvesOnlySamePhaseOppositeFaces()
        {
            // Without the door, B's opposite face covers A's whole east wall, and both are in the
            // same phase, so the wall becomes interior and adiabatic.
            var m = new TwoSpaceModel(door: false);
            var wall = ByFace(m.Build(m.A))["WALL E"];
            Assert.Equal((1, "INTERIOR_ADIABATIC"), (wall.NormalizationVersion, wall.BoundaryCondition));
            Assert.Contains(wall.NormalizationIssues, i => i.StartsWith("EXPOSURE_REVIEW: Opposite same-phase Space faces cover this wall"));

            // With B in the Existing phase its face no longer counts, so A's east wall stays
            // OUTDOORS with a review note.
            var other = new TwoSpaceModel(door: false, bInOtherPhase: true);
            var exposed = ByFace(other.Build(other.A))["WALL E"];
            Assert.Equal("OUTDOORS", exposed.BoundaryCondition);
            Assert.Contains(exposed.NormalizationIssues, i => i.StartsWith("EXPOSURE_REVIEW: No neighboring Space was found"));
        }

        [Fact]
        public void RefreshedReviewItemsCarryRoomMatchesAndNavigationGoesToTheSpace()
        {
            var m = new TwoSpaceModel();
            // C is given by element id only, and "gone" matches no element; the refresh drops
            // "gone" and fills in C's unique id.
            var items = Command.RefreshReviewedSpaces(m.Doc, new[]
            {
                TwoSpaceModel.Item(m.A), TwoSpaceModel.Item(m.B, selected: false),
                new SpaceReviewItem { SpaceElementId = m.C.Id.Value }, new SpaceReviewItem { SpaceUniqueId = "gone" }
            });
            Assert.Equal(new[] { m.A.UniqueId, m.B.UniqueId, m.C.UniqueId }, items.Select(i => i.SpaceUniqueId));
            var (a, b, c) = (items[0], items[1], items[2]);
            // The label joins the space's number and name, and the room name and number come from
            // the native room match.
            Assert.Equal(("1 - Space", "Exam", "101", "native_room", "Clinic"), (a.DisplayLabel, a.MatchedRoomName, a.MatchedRoomNumber, a.RoomMatch.MatchSource, a.RoomMatch.Department));
            // "Space" counts as a default name, and the room offers a different name and number,
            // so A is a rename candidate.
            Assert.Equal((true, true, true, "Zone 1", "Level 1"), (a.RoomMatch.HasMatch, a.IsDefaultName, a.IsRenameCandidate, a.ZoneName, a.LevelName));
            Assert.Equal((false, false, false, "none"), (b.RoomMatch.HasMatch, b.IsSelected, b.IsRenameCandidate, b.RoomMatch.MatchSource));
            // The unplaced space reports zero area.
            Assert.Equal((true, 0.0, false), (c.HasZeroArea, c.Area, c.IsSelected));
            // A match that a read-only name and an equal number cannot change is no rename candidate.
            a.CanRenameNameParameter = false;
            a.CurrentSpaceNumber = "101";
            Assert.False(a.IsRenameCandidate);

            // A floor plan of A's level exists, while the active view is 3D, so navigation has to
            // switch views.
            var plan = m.Doc.Add(new ViewPlan { Name = "Level 1", GenLevel = (Level)m.Doc.GetElement(m.A.LevelId), ViewType = ViewType.FloorPlan });
            m.Doc.ActiveView = m.Doc.Add(new View3D { Name = "{3D}" });
            using var session = new ExporterSession(m.Doc);
            // Navigation activates the plan of the space's level, selects the space and shows it,
            // which the UI document records in Shown.
            session.NavigateToSpace(items[0]);
            var ui = m.Revit.UiApplication.ActiveUIDocument;
            Assert.Equal((plan.Id, m.A.Id), (ui.ActiveView.Id, ui.Selection.GetElementIds().Single()));
            Assert.Equal(m.A.Id, ui.Shown.Single().Single());
        }

        [Fact]
        public void LayerUValueNeedsEveryThickLayersResistance()
        {
            // The concrete's resistance is given directly; a zero-thickness membrane has none and
            // is still accepted.
            var concrete = new HvacLayer { ThicknessFt = 0.5, ThermalResistance = 0.8654 };
            var membrane = new HvacLayer { ThicknessFt = 0, Function = "Membrane" };
            // 1 / (0.68 + 0.8654 + 0.17) = 1 / 1.7154 = 0.58296, rounded to 0.583.
            Assert.Equal(0.583, LayerUValueEstimator.Estimate(new List<HvacLayer> { concrete, membrane }, "WALL"));
            // A roof uses 0.61 in place of the wall's 0.68.
            Assert.Equal(Math.Round(1 / (0.61 + 0.8654 + 0.17), 4), LayerUValueEstimator.Estimate(new List<HvacLayer> { concrete }, "ROOF"));
            // A 0.1 ft layer without a resistance makes the estimate null, as do an
            // incomplete-extraction layer and an empty layer list.
            Assert.Null(LayerUValueEstimator.Estimate(new List<HvacLayer> { concrete, new HvacLayer { ThicknessFt = 0.1 } }, "WALL"));
            Assert.Null(LayerUValueEstimator.Estimate(new List<HvacLayer> { new HvacLayer { Function = "INCOMPLETE_EXTRACTION" } }, "WALL"));
            Assert.Null(LayerUValueEstimator.Estimate(new List<HvacLayer>(), "FLOOR"));
        }

        [Fact]
        public async Task PayloadUploadIsStoredAndUpsertedByTheSpacesUniqueId()
        {
            var m = new TwoSpaceModel();
            // Project 1 is read straight from the server's store, so the payload uses the server's
            // real project id.
            var project = fixture.Server.Store.FindProject(1);
            var spaces = new List<HvacSpace> { m.Build(m.A), m.Build(m.B) };
            // One zone per space: A gives "Zone 1" and B gives "Not in a zone".
            var payload = new RevitImportPayload
            {
                Rooms = ApiService.BuildRevitRoomPayload(project.Id, spaces),
                Zones = spaces.Select(s => new DjangoZone { Name = s.ZoneName, Project = project.Id }).ToList(),
                Metadata = new RevitImportMetadata { GeometryVersion = 1, RevitFileName = "Clinic-MEP.rvt", ExportedAt = DateTime.UtcNow.ToString("o") }
            };
            var api = await fixture.SignedInAsync();
            var first = await api.UploadRevitImportAsync(payload);
            // The first upload creates both rooms, and the response carries the project's name.
            Assert.Equal((2, 0, 2), (first.Created.Count, first.Updated.Count, first.Total));
            Assert.Equal(("101", 300.0, project.Name), (first.Created[0].Number, first.Created[0].Area, first.Created[0].Project.Name));

            var stored = fixture.Server.Area<ExporterRoutes>().Rooms(project.Id);
            Assert.Equal(new[] { m.A.UniqueId, m.B.UniqueId }, stored.Select(r => (string)r["revit_space_unique_id"]));
            // A's south surface keeps its 200 ft² gross area and its 20 ft² window, and the
            // geometry keeps the 9 ft ceiling.
            var south = stored[0]["surfaces"].AsArray().Single(f => (string)f["orientation"] == "S");
            Assert.Equal((200.0, 20.0, 9.0), ((double)south["area_ft2"], (double)south["openings"][0]["area_ft2"], (double)stored[0]["geometry"]["ceiling_height_ft"]));
            Assert.Equal(new[] { "Zone 1", "Not in a zone" }, fixture.Server.Area<ExporterRoutes>().Zones(project.Id));

            // Uploading again after a rename updates the same two records, matched by the spaces'
            // unique ids.
            payload.Rooms[0].Name = "Exam";
            var second = await api.UploadRevitImportAsync(payload);
            Assert.Equal((0, 2), (second.Created.Count, second.Updated.Count));
            Assert.Equal(first.Created.Select(r => r.Id), second.Updated.Select(r => r.Id));
            Assert.Equal("Exam", (string)fixture.Server.Area<ExporterRoutes>().Rooms(project.Id)[0]["name"]);

            // A project id the server does not know makes the upload fail.
            payload.Rooms.ForEach(r => r.Project = 999);
            await Assert.ThrowsAnyAsync<Exception>(() => api.UploadRevitImportAsync(payload));
        }

        [Fact]
        public void ReviewCacheRoundTripsPerModelKey()
        {
            // Makes sure the local application-data folder exists; with DoNotVerify the path is
            // returned without being created.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify));
            var m = new TwoSpaceModel();
            var items = Command.RefreshReviewedSpaces(m.Doc, new[] { TwoSpaceModel.Item(m.A), TwoSpaceModel.Item(m.B, false) });
            // The key is the model's path plus the unique id of its project information.
            string key = m.Doc.PathName + "|" + m.Doc.ProjectInformation.UniqueId;
            SpaceReviewCache.Save(key, items);

            // Surrounding spaces and a different letter case still find the entry; the saved time
            // is the time of Save.
            Assert.True(SpaceReviewCache.TryLoad("  " + key.ToUpperInvariant() + " ", out var loaded, out var savedAt));
            Assert.True((DateTime.UtcNow - savedAt).TotalMinutes < 1);
            // The items are compared by their JSON form, so every serialized field has to
            // round-trip.
            Assert.Equal(Newtonsoft.Json.JsonConvert.SerializeObject(items), Newtonsoft.Json.JsonConvert.SerializeObject(loaded));
            // An unknown key returns false and an empty list.
            Assert.False(SpaceReviewCache.TryLoad(key + "-other", out var none, out _));
            Assert.Empty(none);
        }

        [Fact]
        public void DeleteSpacesAcceptsOnlyASelectionOfDistinctSpaces()
        {
            var m = new TwoSpaceModel();
            var ui = m.Revit.UiApplication;
            var availability = new DeleteSelectedSpacesAvailability();
            // Two spaces make the command available; a space with a wall, or an empty selection,
            // does not.
            ui.ActiveUIDocument.Selection.SetElementIds(new[] { m.A.Id, m.B.Id });
            Assert.True(availability.IsCommandAvailable(ui, new CategorySet()));
            ui.ActiveUIDocument.Selection.SetElementIds(new[] { m.A.Id, m.South.Id });
            Assert.False(availability.IsCommandAvailable(ui, new CategorySet()));
            ui.ActiveUIDocument.Selection.SetElementIds(new ElementId[0]);
            Assert.False(availability.IsCommandAvailable(ui, new CategorySet()));

            // A count that disagrees with the items, a repeated space, and an item with only an
            // element id are each refused.
            Assert.Throws<InvalidOperationException>(() => SpaceDeletionRequest.Create(new[] { TwoSpaceModel.Item(m.A) }, 2));
            Assert.Throws<InvalidOperationException>(() => SpaceDeletionRequest.Create(new[] { TwoSpaceModel.Item(m.A), TwoSpaceModel.Item(m.A) }, 2));
            Assert.Throws<InvalidOperationException>(() => SpaceDeletionRequest.Create(new[] { new SpaceReviewItem { SpaceElementId = 5 } }, 1));
            var request = SpaceDeletionRequest.Create(new[]
            {
                new SpaceReviewItem { SpaceElementId = 7, SpaceUniqueId = "a", InternalNumber = "1", CurrentSpaceName = "Space", CurrentSpaceNumber = "101", LevelName = "Level 1", Area = 300 },
                TwoSpaceModel.Item(m.B)
            }, 2);
            // Each line of the description is built from the item's own fields, with no lookup in
            // the model.
            Assert.Equal("Space 1 — Space\nAssociated room: 101\nLevel 1 | 300 ft² | Element ID: 7", request.DescribeSpaces(1));

            // The command shows exactly what it would delete and does nothing when the user cancels.
            ui.ActiveUIDocument.Selection.SetElementIds(new[] { m.A.Id, m.B.Id });
            // The queued answer cancels the confirmation, so the command returns Cancelled and
            // both spaces remain.
            TaskDialog.Answers.Enqueue(TaskDialogResult.Cancel);
            Assert.Equal(Result.Cancelled, m.Revit.Run("BrariVia.DeleteSelectedSpacesCommand", out _));
            Assert.Equal("Delete 2 selected MEP space(s) from the project?", TaskDialog.Log.Last().MainInstruction);
            Assert.NotNull(m.Doc.GetElement(m.A.UniqueId));
        }

        [Fact]
        public void CutoutProbeReportsWhatTheOpeningExtractionSeesOnEachHost()
        {
            var m = new TwoSpaceModel();
            // Hosts are passed as id strings; "999" matches no element.
            var report = CutoutEvidenceProbe.Collect(m.Doc, new List<Space> { m.A, m.B }, new List<string> { m.South.Id.ToString(), m.Mid.Id.ToString(), "999" });
            var hosts = report["hosts"];
            // The south wall has its window as an insert, and both spaces are bounded by it.
            Assert.Equal(("window", "insert"), ((string)hosts[0]["inserts"].Single()["classification"], (string)hosts[0]["inserts"].Single()["relation"]));
            Assert.Equal(new[] { m.A.Id.Value, m.B.Id.Value }, hosts[0]["bounded_space_ids"].Select(v => (long)v));
            Assert.Equal("door", (string)hosts[1]["inserts"].Single()["classification"]);
            // The unknown id is reported as not_found, and the probe carries on with the others.
            Assert.Equal("not_found", (string)hosts[2]["status"]);
        }
    }
}
