/*
 * Exercises ExportCalculationsCommand, which takes per-space calculation records from the server
 * for the model's registered project and writes them into "BrariVia" parameters on the matching
 * MEP spaces, together with a schedule of those parameters. A record matches a space through
 * revit_space_unique_id. The test seeds records directly with CalculationsRoutes.SetRoom after
 * registering the model under PlumbingScanner.Identity. A second run must update values in place,
 * clear a value the server nulls, and fill a space added since the first run, without creating a
 * second schedule or duplicate parameters. An unregistered model is cancelled with nothing
 * changed.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using BrariViaServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrariVia.Tests
{
    [Collection(ServerCollection.Name)]
    public class CalculationsTests
    {
        readonly ServerFixture fixture;

        public CalculationsTests(ServerFixture fixture) { this.fixture = fixture; }

        private static Space AddSpace(StandInModel model, string number)
        {
            // The number is set both as a property and as a parameter. The name parameter is "Exam
            // <number>". After this a space holds exactly these two parameters, a count the
            // unregistered-model test relies on.
            var space = model.Document.Add(new Space { Number = number, Category = model.Category(BuiltInCategory.OST_MEPSpaces) });
            space.SetParameter(BuiltInParameter.ROOM_NUMBER, number, "Number");
            space.SetParameter(BuiltInParameter.ROOM_NAME, "Exam " + number, "Name");
            return space;
        }

        /// <summary>
        /// zone_names is an array that the command joins into "Zone A, Zone B", and the boolean
        /// hcai_exhaust_direct becomes "Yes". revit_space_unique_id only matches the record to a
        /// space and gets no parameter of its own.
        /// </summary>
        private static JsonObject Record(string uniqueId, double cooling, string balance) => new JsonObject
        {
            ["name"] = "Exam", ["number"] = "101", ["revit_space_unique_id"] = uniqueId, ["cooling_load_cfm"] = cooling,
            ["hcai_air_balance"] = balance, ["zone_names"] = new JsonArray("Zone A", "Zone B"), ["hcai_exhaust_direct"] = true, ["expected_occupancy"] = 3
        };

        /// <summary>
        /// The schedule is found by name, so the count shows whether a rerun made a second one.
        /// </summary>
        private static List<ViewSchedule> Schedules(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().Where(s => s.Name == "BrariVia Calculations").ToList();

        [Fact]
        public async Task ImportFillsTheMatchedSpacesAndMakesParametersAndScheduleOnce()
        {
            ApiService api = await fixture.SignedInAsync();
            var model = new StandInModel();
            Document doc = model.Document;
            Space first = AddSpace(model, "101"), second = AddSpace(model, "102"), third = AddSpace(model, "103");
            // The model is registered under the second project in the server's list.
            int project = (int)(await api.PlumbingListAsync("projects/"))[1]["id"];
            // This registration lets the command find the model's project; without it the command
            // cancels, as the second test shows.
            await api.PlumbingRequestAsync("POST", "revit-models/", new JObject
            {
                ["project"] = project, ["identity"] = PlumbingScanner.Identity(doc), ["discipline"] = "mechanical", ["display_name"] = "Clinic MEP"
            });
            // The second space's record joins its uploaded room with the values held for it; the unknown room has only its upload.
            await api.UploadRevitImportAsync(new RevitImportPayload
            {
                Rooms = new[] { second.UniqueId, "no-such-space" }.Select(id => new DjangoRoom { Project = project, RevitSpaceUniqueId = id, Name = "Exam" }).ToList()
            });
            // Area gives direct access to the server's calculations store, bypassing the client.
            var calculations = fixture.Server.Area<CalculationsRoutes>();
            calculations.SetRoom(project, Record(first.UniqueId, 850, "Positive"));
            // 400.5 checks that fractional values survive into the parameter.
            calculations.SetRoom(project, Record(second.UniqueId, 400.5, "Negative"));

            Assert.Equal(Result.Succeeded, model.Run("BrariVia.ExportCalculationsCommand", out _));
            // The three records are first, second and "no-such-space" (an upload with no values).
            // The first two match spaces, the third matches none, and space 103 has no record at
            // all.
            Assert.StartsWith("Updated 2 space(s) from 3 calculation record(s). 1 record(s) have no matching space", TaskDialog.Log.Last().MainInstruction);
            Assert.Equal((850.0, "Positive", "Zone A, Zone B", "Yes", 3.0), (first.LookupParameter("BrariVia cooling_load_cfm").AsDouble(),
                first.LookupParameter("BrariVia hcai_air_balance").AsString(), first.LookupParameter("BrariVia zone_names").AsString(),
                first.LookupParameter("BrariVia hcai_exhaust_direct").AsString(), first.LookupParameter("BrariVia expected_occupancy").AsDouble()));
            Assert.Equal(400.5, second.LookupParameter("BrariVia cooling_load_cfm").AsDouble());
            // The parameter exists on the third space but holds no value, because no record
            // matched it.
            Assert.False(third.LookupParameter("BrariVia cooling_load_cfm").HasValue);
            Assert.Null(first.LookupParameter("BrariVia revit_space_unique_id"));
            ScheduleDefinition definition = Assert.Single(Schedules(doc)).Definition;
            // The schedule's fields are Number and Name, then ExportCalculationsCommand.Values in
            // their order, so field 2 being zone_names makes it the first of Values.
            Assert.Equal(new[] { "Number", "Name" }.Concat(ExportCalculationsCommand.Values.Select(v => v.Name)),
                Enumerable.Range(0, definition.GetFieldCount()).Select(i => definition.GetField(i).GetName()));
            Assert.Equal("BrariVia zone_names", definition.GetField(2).GetName());

            // The server drops the first space's occupancy, and a space added since the first run gets its record.
            JsonObject changed = Record(first.UniqueId, 900, "Neutral");
            // A null from the server must clear the stored value, not leave the earlier 3.
            changed["expected_occupancy"] = null;
            calculations.SetRoom(project, changed);
            Space fourth = AddSpace(model, "104");
            calculations.SetRoom(project, Record(fourth.UniqueId, 610, "Positive"));
            Assert.Equal(Result.Succeeded, model.Run("BrariVia.ExportCalculationsCommand", out _));
            // Four records now (first, second, fourth and the unmatched one), and three spaces are
            // updated.
            Assert.StartsWith("Updated 3 space(s) from 4 calculation record(s).", TaskDialog.Log.Last().MainInstruction);
            // Parameters and schedule already exist, so nothing is reported as created.
            Assert.DoesNotContain("Created", TaskDialog.Log.Last().MainInstruction);
            Assert.Equal((900.0, "Neutral"), (first.LookupParameter("BrariVia cooling_load_cfm").AsDouble(), first.LookupParameter("BrariVia hcai_air_balance").AsString()));
            Assert.False(first.LookupParameter("BrariVia expected_occupancy").HasValue);
            Assert.Equal((610.0, "Positive"), (fourth.LookupParameter("BrariVia cooling_load_cfm").AsDouble(), fourth.LookupParameter("BrariVia hcai_air_balance").AsString()));
            Assert.Single(Schedules(doc));
            // The rerun binds no second parameter of the same name.
            Assert.Single(first.GetParameters("BrariVia cooling_load_cfm"));
        }

        [Fact]
        public async Task AnUnregisteredModelGetsTheMessageAndNoChange()
        {
            await fixture.SignedInAsync();
            var model = new StandInModel();
            Space space = AddSpace(model, "201");
            // No registration exists for this model's identity, so the command cancels before
            // touching the document.
            Assert.Equal(Result.Cancelled, model.Run("BrariVia.ExportCalculationsCommand", out _));
            Assert.Contains("Register it from Publish Sheets or Export Plumbing Fixtures", TaskDialog.Log.Last().MainInstruction);
            Assert.Empty(Schedules(model.Document));
            // Only the two parameters AddSpace set remain, and the document has no parameter
            // bindings.
            Assert.Equal(2, space.Parameters.Size);
            Assert.False(model.Document.ParameterBindings.ForwardIterator().MoveNext());
        }
    }
}
