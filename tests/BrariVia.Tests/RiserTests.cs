/*
 * Tests riser diagrams from placing them in a Revit document to fetching them through the server
 * API. Model builds a document with line subcategories, a drafting view type, a text type and an
 * inactive title block. Place draws a diagram layout and puts it on a sheet inside one committed
 * transaction: RiserViewWriter.DrawView first, then PlaceOnSheet. The first test checks the drawn
 * geometry, styles, text and viewport, then checks that placing the same diagram again updates the
 * view in place. The second test uses the shared signed-in server fixture to list diagrams and
 * compare each one's fit with the project's sheet frame.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using BrariViaServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrariVia.Tests
{
    /// <summary>
    /// The collection shares one ServerFixture, and with it one server, among its tests. This is
    /// why the wide diagram below takes a unique name.
    /// </summary>
    [Collection(ServerCollection.Name)]
    public class RiserTests
    {
        readonly ServerFixture fixture;
        public RiserTests(ServerFixture fixture) { this.fixture = fixture; }

        /// <summary>Two levels, a duct riser between them, an equipment box, a note turned 90 degrees and a dot too short to draw.</summary>
        const string Layout = @"{ ""fits"": true, ""width_in"": 20, ""height_in"": 10, ""primitives"": [
            { ""t"": ""line"", ""layer"": ""LEVEL"", ""x1"": 1, ""y1"": 2, ""x2"": 19, ""y2"": 2 },
            { ""t"": ""line"", ""layer"": ""LEVEL"", ""x1"": 1, ""y1"": 8, ""x2"": 19, ""y2"": 8 },
            { ""t"": ""line"", ""layer"": ""DUCT"", ""x1"": 5, ""y1"": 8, ""x2"": 5, ""y2"": 2 },
            { ""t"": ""line"", ""layer"": ""DUCT"", ""x1"": 5, ""y1"": 2, ""x2"": 5.0001, ""y2"": 2 },
            { ""t"": ""rect"", ""layer"": ""EQUIP"", ""x"": 3, ""y"": 8, ""w"": 4, ""h"": 1.5 },
            { ""t"": ""text"", ""layer"": ""NOTE"", ""x"": 6, ""y"": 5, ""h"": 0.125, ""text"": ""EF-1"", ""anchor"": ""start"", ""valign"": ""middle"", ""rotate"": 90 } ] }";

        static (Document Doc, FamilySymbol TitleBlock) Model()
        {
            var model = new StandInModel();
            Document doc = model.Document;
            var lines = model.Category(BuiltInCategory.OST_Lines);
            // These four subcategories are the line styles the layers map to: LEVEL draws as
            // <Hidden>, DUCT as Medium Lines and EQUIP as Thin Lines.
            foreach (var name in new[] { "Thin Lines", "Medium Lines", "Wide Lines", "<Hidden>" }) doc.Settings.Categories.NewSubcategory(lines, name);
            doc.Add(new ViewFamilyType { Name = "Drafting View", ViewFamily = ViewFamily.Drafting });
            var text = doc.Add(new TextNoteType { Name = "3/32\" Arial" });
            // Text size is stored in feet, so 3/32 in is divided by 12.
            text.SetParameter(BuiltInParameter.TEXT_SIZE, 3 / 32.0 / 12); text.SetParameter(BuiltInParameter.TEXT_FONT, "Arial");
            text.SetParameter(BuiltInParameter.TEXT_WIDTH_SCALE, 1.0); text.SetParameter(BuiltInParameter.TEXT_BACKGROUND, 0);
            // The title block starts inactive so the test can see PlaceOnSheet activate it. Its 3
            // x 2 ft size puts the sheet centre at (1.5, 1).
            var titleBlock = doc.Add(new FamilySymbol { Name = "36 x 24", FamilyName = "D Title Block", IsActive = false, Category = model.Category(BuiltInCategory.OST_TitleBlocks) });
            titleBlock.SetParameter(BuiltInParameter.SHEET_WIDTH, 3.0); titleBlock.SetParameter(BuiltInParameter.SHEET_HEIGHT, 2.0);
            return (doc, titleBlock);
        }

        static (ViewDrafting View, ViewSheet Sheet) Place(Document doc, JObject diagram, ViewSheet chosen, FamilySymbol titleBlock)
        {
            using var t = new Transaction(doc, "Place BrariVia riser diagram");
            t.Start();
            var view = RiserViewWriter.DrawView(doc, diagram);
            // A null sheet asks for a new one. On a second placement the previous sheet is reused
            // even when another sheet is passed.
            var sheet = RiserViewWriter.PlaceOnSheet(doc, view, chosen, titleBlock, (string)diagram["name"]);
            Assert.Equal(TransactionStatus.Committed, t.Commit());
            return (view, sheet);
        }

        /// <summary>
        /// Curves are returned in collector order, which the indexed assertions below take to be
        /// drawing order.
        /// </summary>
        static List<DetailCurve> Curves(Document doc, View view) =>
            new FilteredElementCollector(doc).OwnedByView(view.Id).OfClass(typeof(DetailCurve)).Cast<DetailCurve>().ToList();

        [Fact]
        public void DrawsTheDiagramOnANewSheetAndUpdatesItInPlace()
        {
            var (doc, titleBlock) = Model();
            var diagram = new JObject { ["id"] = 12, ["name"] = "Riser: AHU-1", ["layout"] = JObject.Parse(Layout) };
            var (view, sheet) = Place(doc, diagram, null, titleBlock);

            // The view name is the upper-cased diagram name with its colon replaced, prefixed by
            // "VP RISER" and the diagram id.
            Assert.Equal(("VP RISER 12 - RISER- AHU-1", "Riser Diagrams", 48), (view.Name, doc.GetElement(view.GetTypeId()).Name, view.Scale));
            var curves = Curves(doc, view);
            Assert.Equal(7, curves.Count); // three lines and the box's four sides; the dot is shorter than Revit allows
            (double, double, double, double, string) Drawn(DetailCurve c) =>
                (c.GeometryCurve.GetEndPoint(0).X, c.GeometryCurve.GetEndPoint(0).Y, c.GeometryCurve.GetEndPoint(1).X, c.GeometryCurve.GetEndPoint(1).Y, c.LineStyle.Name);
            var (x, y) = RiserDrawingMath.ToModel(1, 2, 10);
            Assert.Equal((x, y, 76.0, 32.0, "<Hidden>"), Drawn(curves[0]));
            Assert.Equal((20.0, 8.0, 20.0, 32.0, "Medium Lines"), Drawn(curves[2]));
            // The box's top side runs from x 3 to 7 in, giving 12 to 28 ft. At y 8 in it draws at
            // (10 - 8) * 4 = 8 ft.
            Assert.Equal((12.0, 8.0, 28.0, 8.0, "Thin Lines"), Drawn(curves[3]));
            var note = Assert.Single(new FilteredElementCollector(doc).OwnedByView(view.Id).OfClass(typeof(TextNote)).Cast<TextNote>());
            Assert.Equal(("EF-1", HorizontalTextAlignment.Left, VerticalTextAlignment.Middle), (note.Text, note.HorizontalAlignment, note.VerticalAlignment));
            // The note at (6, 5) in draws at (24, 20) ft. Its 90 degree turn shows as a base
            // direction along +Y.
            Assert.True(note.Coord.IsAlmostEqualTo(new XYZ(24, 20, 0)) && note.BaseDirection.IsAlmostEqualTo(XYZ.BasisY));
            var type = doc.GetElement(note.GetTypeId());
            // The drawn text uses its own 0.125 in Arial type with no background, created by the
            // writer rather than the 3/32 in type.
            Assert.Equal(("VP Riser 9pt", 0.125 / 12, "Arial", 1), (type.Name, type.get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble(),
                type.get_Parameter(BuiltInParameter.TEXT_FONT).AsString(), type.get_Parameter(BuiltInParameter.TEXT_BACKGROUND).AsInteger()));
            Assert.Equal(("RISER: AHU-1", true), (sheet.Name, titleBlock.IsActive));
            var viewport = Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>());
            Assert.Equal((view.Id, sheet.Id), (viewport.ViewId, viewport.SheetId));
            Assert.True(viewport.GetBoxCenter().IsAlmostEqualTo(new XYZ(1.5, 1, 0)));

            // The user moves and pins the viewport; placing the renamed, shorter diagram again redraws the same view on its sheet.
            using (var t = new Transaction(doc, "Move viewport")) { t.Start(); viewport.SetBoxCenter(new XYZ(2, 1.25, 0)); viewport.Pinned = true; t.Commit(); }
            diagram["name"] = "Riser AHU-1 rev B";
            ((JArray)diagram["layout"]["primitives"]).RemoveAt(1);
            var other = doc.Add(new ViewSheet { Name = "Other", SheetNumber = "M-001" });
            var (again, sameSheet) = Place(doc, diagram, other, titleBlock);
            // The same view and sheet come back even though another sheet was passed, and the view
            // is renamed from the new diagram name.
            Assert.Equal((view.Id, sheet.Id, "VP RISER 12 - RISER AHU-1 REV B"), (again.Id, sameSheet.Id, again.Name));
            Assert.Equal(6, Curves(doc, again).Count);
            Assert.Single(new FilteredElementCollector(doc).OwnedByView(view.Id).OfClass(typeof(TextNote)));
            // The text type and the note are not duplicated by the second placement.
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)), e => e.Name == "VP Riser 9pt");
            // The user's viewport position and pin survive the redraw.
            Assert.True(Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()).GetBoxCenter().IsAlmostEqualTo(new XYZ(2, 1.25, 0)));
            Assert.True(viewport.Pinned);
        }

        [Fact]
        public async Task ListsAndFetchesTheProjectsDiagramsWithTheirFitAgainstTheSheetFrame()
        {
            var api = await fixture.SignedInAsync();
            var projects = (await api.PlumbingListAsync("projects/")).ToObject<List<DjangoProject>>();
            // The project is picked from the model path and the signed-in account. Value unwraps
            // the chosen project id.
            int project = new RiserProjectSelection().Choose(projects, "local:x|/m/Harbor Tower.rvt", "/m/Harbor Tower.rvt", null, api.Origin, api.AccountUsername).Value;
            Assert.Equal("Harbor Tower", projects.Single(p => p.Id == project).Name);
            var risers = fixture.Server.Area<RiserRoutes>();
            // The frame is 30 x 20 in. The 20 x 10 in layout fits inside it, while the second
            // layout's line reaches 34.5 x 12 in, so its width does not.
            risers.SetFrame(project, 30, 20);
            int small = risers.AddDiagram(project, "Riser AHU-1", JsonNode.Parse(Layout).AsObject());
            int wide = risers.AddDiagram(project, "Riser EF-" + Guid.NewGuid().ToString("N"), JsonNode.Parse(@"{ ""primitives"": [ { ""t"": ""line"", ""x1"": 0, ""y1"": 1, ""x2"": 34.5, ""y2"": 12 } ] }").AsObject());

            var listed = (await api.RiserDiagramsAsync(project)).ToDictionary(d => (int)d["id"], d => (bool)d["fits"]);
            Assert.True(listed[small]);
            Assert.False(listed[wide]);
            JObject document = await api.RiserDiagramAsync(project, wide);
            var layout = (JObject)document["layout"];
            Assert.Equal((34.5, 12.0, 30.0, false), ((double)layout["width_in"], (double)layout["height_in"], (double)layout["frame"]["width_in"], (bool)layout["fits"]));
            Assert.Equal("This diagram needs 34.5 x 12.0 in, but the project's sheet drawing area is 30 x 20 in. Place it anyway, or rearrange it in BrariVia first.",
                RiserDrawingMath.FitMessage((double)layout["width_in"], (double)layout["height_in"], (double)layout["frame"]["width_in"], (double)layout["frame"]["height_in"]));
            // Asking for the diagram under a different project fails with a 404 reported in the
            // exception message.
            var elsewhere = await Assert.ThrowsAsync<InvalidOperationException>(() => api.RiserDiagramAsync(projects.First(p => p.Id != project).Id, wide));
            Assert.Contains("404", elsewhere.Message);
        }
    }
}
