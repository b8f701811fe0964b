/*
 * Drives the Copy and Apply Schedule Style commands end to end in a StandInModel session. Helpers
 * build Spaces schedules, wrap edits in a transaction, and put schedules on a fresh active sheet
 * with their instances selected, which is what the commands read. Copy stores one schedule's style
 * so ScheduleStyle.Load can read it from the document. Apply then writes that style to the
 * selected or active schedules, matching columns by visible position.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Xunit;

namespace BrariVia.Tests
{
    public class ScheduleStyleTests
    {
        /// <summary>
        /// Number comes first in every schedule here, so it is also the sort field that Schedule
        /// adds from field 0.
        /// </summary>
        private const BuiltInParameter Number = BuiltInParameter.ROOM_NUMBER, Name = BuiltInParameter.ROOM_NAME,
            Offset = BuiltInParameter.ROOM_LOWER_OFFSET, Phase = BuiltInParameter.ROOM_PHASE;

        /// <summary>
        /// The field order given here fixes each column's position, which is what Apply matches on.
        /// </summary>
        private static ViewSchedule Schedule(Document doc, params BuiltInParameter[] fields)
        {
            ViewSchedule schedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_MEPSpaces));
            foreach (BuiltInParameter field in fields) schedule.Definition.AddField(ScheduleFieldType.Instance, new ElementId(field));
            schedule.Definition.AddSortGroupField(new ScheduleSortGroupField(schedule.Definition.GetField(0).FieldId));
            return schedule;
        }

        /// <summary>
        /// Commits whatever change does in one transaction, as model edits require.
        /// </summary>
        private static void Edit(Document doc, Action change)
        {
            using var t = new Transaction(doc, "Model");
            t.Start();
            change();
            t.Commit();
        }

        /// <summary>
        /// Each call makes a new sheet and replaces the selection, so only the schedules passed
        /// last are selected.
        /// </summary>
        private static ViewSheet Sheet(StandInModel model, params ViewSchedule[] schedules)
        {
            ViewSheet sheet = model.Document.Add(new ViewSheet { Name = "Schedules", Category = model.Category(BuiltInCategory.OST_Sheets) });
            model.Document.ActiveView = sheet;
            model.UiApplication.ActiveUIDocument.Selection.SetElementIds(schedules
                .Select(s => ScheduleSheetInstance.Create(model.Document, sheet.Id, s.Id, XYZ.Zero).Id).ToList());
            return sheet;
        }

        [Fact]
        public void CopyFromScheduleOnSheetAndApplyByVisibleColumnPosition()
        {
            var model = new StandInModel();
            Document doc = model.Document;
            TextNoteType title = null, header = null, body = null;
            ViewSchedule source = null, two = null, four = null;
            Edit(doc, () =>
            {
                title = doc.Add(new TextNoteType { Name = "1/4\" Bold" });
                header = doc.Add(new TextNoteType { Name = "1/8\" Bold" });
                body = doc.Add(new TextNoteType { Name = "3/32\"" });
                // A space's lower offset is a length; its name is text, which takes no unit.
                doc.Add(new Space { Category = model.Category(BuiltInCategory.OST_MEPSpaces) })
                    .SetParameter(Offset, 0.0, "Lower Offset").Definition.DataType = SpecTypeId.Length;
                // Name is hidden below, so the visible columns are Number, Offset and Phase, which
                // gives the 3 columns in the Copy message.
                source = Schedule(doc, Number, Name, Offset, Phase);
                source.TitleTextTypeId = title.Id; source.HeaderTextTypeId = header.Id; source.BodyTextTypeId = body.Id;
                source.Definition.ShowTitle = false; source.Definition.ShowGridLines = false;
                var sort = source.Definition.GetSortGroupField(0); sort.ShowBlankLine = true; source.Definition.SetSortGroupField(0, sort);
                source.Definition.GetField(1).IsHidden = true;
                // The hidden Name column gets width 0.9 and Right alignment, and no target column
                // ends up with those values.
                var widths = new[] { 0.1, 0.9, 0.2, 0.3 };
                var alignments = new[] { ScheduleHorizontalAlignment.Right, ScheduleHorizontalAlignment.Right, ScheduleHorizontalAlignment.Center, ScheduleHorizontalAlignment.Left };
                for (int i = 0; i < 4; i++) { source.Definition.GetField(i).GridColumnWidth = widths[i]; source.Definition.GetField(i).HorizontalAlignment = alignments[i]; }
                // Offset sits at visible position 1 in source, so this feet format is offered to
                // each target's second column.
                source.Definition.GetField(2).SetFormatOptions(new FormatOptions(UnitTypeId.Feet) { Accuracy = 0.5, SuppressTrailingZeros = true });
                two = Schedule(doc, Number, Name);
                // two has 2 columns and four has 4, but only the first 3 of four can match, so 2 +
                // 3 gives the 5 columns reported below.
                four = Schedule(doc, Number, Offset, Name, Phase);
                Sheet(model, source);
            });

            Assert.Equal(Result.Succeeded, model.Run("BrariVia.CopyScheduleStyleCommand", out _));
            Assert.Contains("3 visible column(s)", TaskDialog.Log.Last().MainInstruction);

            Edit(doc, () => Sheet(model, two, four));
            Assert.Equal(Result.Succeeded, model.Run("BrariVia.ApplyScheduleStyleCommand", out _));
            Assert.Equal("Updated 2 schedule(s) and 5 column(s).", TaskDialog.Log.Last().MainInstruction);

            foreach (ViewSchedule target in new[] { two, four })
            {
                Assert.Equal((title.Id, header.Id, body.Id), (target.TitleTextTypeId, target.HeaderTextTypeId, target.BodyTextTypeId));
                ScheduleDefinition d = target.Definition;
                Assert.Equal((false, true, false, true), (d.ShowTitle, d.ShowHeaders, d.ShowGridLines, d.GetSortGroupField(0).ShowBlankLine));
                Assert.Equal((ScheduleHorizontalAlignment.Right, 0.1), (d.GetField(0).HorizontalAlignment, d.GetField(0).GridColumnWidth));
                // Number had no format set in source, so the first column keeps its default
                // format.
                Assert.True(d.GetField(0).GetFormatOptions().UseDefault);
                Assert.Equal((ScheduleHorizontalAlignment.Center, 0.2), (d.GetField(1).HorizontalAlignment, d.GetField(1).GridColumnWidth));
            }
            // In two the second column is Name, text that takes no unit, so Offset's length format
            // is not applied; in four that column is Offset and gets Feet at 0.5.
            Assert.True(two.Definition.GetField(1).GetFormatOptions().UseDefault);
            FormatOptions format = four.Definition.GetField(1).GetFormatOptions();
            Assert.Equal((false, UnitTypeId.Feet, 0.5, true), (format.UseDefault, format.GetUnitTypeId(), format.Accuracy, format.SuppressTrailingZeros));
            Assert.Equal((ScheduleHorizontalAlignment.Left, 0.3), (four.Definition.GetField(2).HorizontalAlignment, four.Definition.GetField(2).GridColumnWidth));
            // Phase has no fourth visible source column to match, so its width stays at the 1/12
            // default that an untouched schedule shows in the next test.
            Assert.Equal((ScheduleHorizontalAlignment.Left, 1.0 / 12), (four.Definition.GetField(3).HorizontalAlignment, four.Definition.GetField(3).GridColumnWidth));

            // The active schedule itself is a target too, and a later copy replaces what was stored.
            Edit(doc, () => two.Definition.ShowTitle = true);
            // With a schedule as the active view, Copy reads it directly; Apply on four then
            // counts 2 columns, since two has only two.
            doc.ActiveView = two;
            Assert.Equal(Result.Succeeded, model.Run("BrariVia.CopyScheduleStyleCommand", out _));
            doc.ActiveView = four;
            Assert.Equal(Result.Succeeded, model.Run("BrariVia.ApplyScheduleStyleCommand", out _));
            Assert.Equal("Updated 1 schedule(s) and 2 column(s).", TaskDialog.Log.Last().MainInstruction);
            Assert.True(four.Definition.ShowTitle);
        }

        [Fact]
        public void ApplyWithNothingStoredAndCopyWithoutOneScheduleChangeNothing()
        {
            var model = new StandInModel();
            Document doc = model.Document;
            ViewSchedule first = null, second = null;
            Edit(doc, () => { first = Schedule(doc, Number, Name); second = Schedule(doc, Number, Name); });
            doc.ActiveView = first;
            // Nothing is stored yet, so Apply cancels and the first column keeps its 1/12 width.
            Assert.Equal(Result.Cancelled, model.Run("BrariVia.ApplyScheduleStyleCommand", out _));
            Assert.Contains("Run Copy Schedule Style on a schedule first", TaskDialog.Log.Last().MainInstruction);
            Assert.Equal(1.0 / 12, first.Definition.GetField(0).GridColumnWidth);

            // A plan view, and then a sheet with two schedules selected, both make Copy cancel.
            doc.ActiveView = model.Document.Add(new ViewPlan { Name = "Level 1" });
            Assert.Equal(Result.Cancelled, model.Run("BrariVia.CopyScheduleStyleCommand", out _));
            Edit(doc, () => Sheet(model, first, second));
            Assert.Equal(Result.Cancelled, model.Run("BrariVia.CopyScheduleStyleCommand", out _));
            // Skip(1) passes over the Apply message, leaving the two Copy refusals.
            Assert.All(TaskDialog.Log.Skip(1), d => Assert.Contains("select one schedule on the active sheet", d.MainInstruction));
            // Neither refusal stored anything.
            Assert.Null(ScheduleStyle.Load(doc));
        }
    }
}
