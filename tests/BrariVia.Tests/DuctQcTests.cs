/*
 * Exercises DuctQCViewCommand, which creates one floor plan per level named "BrariVia Duct QC -
 * <level>". Each view gets seven parameter filters, split between system classification and
 * velocity band, with line-colour and surface-pattern overrides. Running the command again puts
 * those views back to their defaults instead of adding views or filters. A model with no levels,
 * or with no floor plan view type, is cancelled and left without views or filters.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Xunit;

namespace BrariVia.Tests
{
    public class DuctQcTests
    {
        /// <summary>
        /// These are the categories each filter targets, and the ones a rerun must unhide.
        /// </summary>
        private static readonly BuiltInCategory[] Shown =
        {
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_DuctTerminal
        };

        /// <summary>
        /// The type takes its family's name; a drafting type is added beside the floor plan type so
        /// the command must pick by family.
        /// </summary>
        private static ViewFamilyType PlanType(StandInModel model, ViewFamily family) =>
            model.Document.Add(new ViewFamilyType { Name = family.ToString(), ViewFamily = family });

        private static Duct AddDuct(StandInModel model, string system, double fpm)
        {
            var duct = model.Document.Add(new Duct { Category = model.Category(BuiltInCategory.OST_DuctCurves) });
            duct.SetParameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, system);
            // RBS_VELOCITY is held in feet per second, so the FPM figure is divided by 60: 1200
            // FPM is stored as 20.
            duct.SetParameter(BuiltInParameter.RBS_VELOCITY, fpm / 60.0);
            return duct;
        }

        private static List<ViewPlan> QcViews(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .Where(v => v.Name.StartsWith("BrariVia Duct QC")).OrderBy(v => v.Name).ToList();

        [Fact]
        public void OneViewPerLevelWithSystemAndVelocityFiltersAndASecondRunUpdatesThem()
        {
            var model = new StandInModel();
            Document doc = model.Document;
            // The levels are added out of elevation order; views are sorted by name, and GenLevel
            // confirms each view is tied to the right level.
            model.Level("Level 2", 12); model.Level("Level 1", 0);
            PlanType(model, ViewFamily.Drafting); PlanType(model, ViewFamily.FloorPlan);
            // 1200 FPM falls in the 1000-1500 band and 2400 in the 2000+ band.
            Duct supply = AddDuct(model, "Supply Air", 1200), exhaust = AddDuct(model, "Exhaust Air", 2400);
            FillPatternElement solid;
            using (var t = new Transaction(doc, "Patterns"))
            {
                t.Start();
                // Diagonal is created before the solid fill, so the later check on solid.Id shows
                // the command does not just take the first drafting pattern.
                FillPatternElement.Create(doc, new FillPattern("Diagonal", FillPatternTarget.Drafting, FillPatternHostOrientation.ToView, 0.7, 0.01));
                solid = FillPatternElement.Create(doc, new FillPattern("<Solid fill>", FillPatternTarget.Drafting, FillPatternHostOrientation.ToView));
                t.Commit();
            }

            Assert.Equal(Result.Succeeded, model.Run("BrariVia.DuctQCViewCommand", out _));
            Assert.Equal("Created 2 and updated 0 duct QC view(s).", TaskDialog.Log.Last().MainInstruction);
            List<ViewPlan> views = QcViews(doc);
            Assert.Equal(new[] { "BrariVia Duct QC - Level 1", "BrariVia Duct QC - Level 2" }, views.Select(v => v.Name));
            Assert.Equal(new[] { "Level 1", "Level 2" }, views.Select(v => v.GenLevel.Name));
            var filters = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>().ToList();
            // With both ducts present, the seven filters are shared by every view, not made per
            // level.
            Assert.Equal(7, filters.Count);
            ParameterFilterElement Named(string suffix) => filters.Single(f => f.Name == "BrariVia Duct QC - " + suffix);
            // Substring(19) strips the "BrariVia Duct QC - " prefix; each duct passes exactly one
            // system filter and one velocity filter.
            Assert.Equal(new[] { "Exhaust Air", "Velocity 2000+ FPM" }, filters.Where(f => f.Passes(exhaust)).Select(f => f.Name.Substring(19)).OrderBy(n => n));
            Assert.Equal(new[] { "Supply Air", "Velocity 1000-1500 FPM" }, filters.Where(f => f.Passes(supply)).Select(f => f.Name.Substring(19)).OrderBy(n => n));
            // Filter categories are compared as sorted ids, so their order is free.
            Assert.Equal(Shown.Select(c => new ElementId(c)).OrderBy(c => c), Named("Return Air").GetCategories().OrderBy(c => c));
            foreach (ViewPlan view in views)
            {
                // 96 is the scale the command sets, and the rerun restores it after a reviewer
                // changes it.
                Assert.Equal(96, view.Scale);
                Assert.Equal(filters.Select(f => f.Id).OrderBy(i => i), view.GetFilters().OrderBy(i => i));
                Assert.All(filters, f => Assert.True(view.GetFilterVisibility(f.Id)));
                Color line = view.GetFilterOverrides(Named("Supply Air").Id).ProjectionLineColor;
                Assert.Equal((0, 112, 255), (line.Red, line.Green, line.Blue));
                OverrideGraphicSettings fast = view.GetFilterOverrides(Named("Velocity 2000+ FPM").Id);
                Assert.Equal((solid.Id, 220, 0, 0), (fast.SurfaceForegroundPatternId, fast.SurfaceForegroundPatternColor.Red, fast.SurfaceForegroundPatternColor.Green, fast.SurfaceForegroundPatternColor.Blue));
            }

            // A reviewer changes the scale, hides a category in one view and turns off a filter in
            // the other.
            using (var t = new Transaction(doc, "Reviewer changes"))
            {
                t.Start();
                views[0].Scale = 48;
                views[0].SetCategoryHidden(new ElementId(BuiltInCategory.OST_DuctTerminal), true);
                views[1].SetFilterVisibility(Named("Return Air").Id, false);
                t.Commit();
            }
            // The rerun finds both views by name and updates them, keeping their ids and adding no
            // filters.
            Assert.Equal(Result.Succeeded, model.Run("BrariVia.DuctQCViewCommand", out _));
            Assert.Equal("Created 0 and updated 2 duct QC view(s).", TaskDialog.Log.Last().MainInstruction);
            Assert.Equal(views.Select(v => v.Id), QcViews(doc).Select(v => v.Id));
            Assert.Equal(7, new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).GetElementCount());
            // The earlier changes are undone: scale back to 96, every shown category visible, and
            // Return Air shown again.
            Assert.Equal(96, views[0].Scale);
            Assert.All(Shown, c => Assert.False(views[0].GetCategoryHidden(new ElementId(c))));
            Assert.True(views[1].GetFilterVisibility(Named("Return Air").Id));
            Assert.Equal(7, views[1].GetFilters().Count);
        }

        [Fact]
        public void AModelWithoutLevelsOrFloorPlanTypeGetsTheMessageAndNoViews()
        {
            var model = new StandInModel();
            // A floor plan type exists, so the level check is what stops this model; the second
            // model has a level but only a ceiling plan type.
            PlanType(model, ViewFamily.FloorPlan);
            Assert.Equal(Result.Cancelled, model.Run("BrariVia.DuctQCViewCommand", out _));
            Assert.Contains("no levels", TaskDialog.Log.Last().MainInstruction);

            var noType = new StandInModel();
            noType.Level("Level 1", 0);
            PlanType(noType, ViewFamily.CeilingPlan);
            Assert.Equal(Result.Cancelled, noType.Run("BrariVia.DuctQCViewCommand", out _));
            Assert.Contains("no floor plan view type", TaskDialog.Log.Last().MainInstruction);
            // Neither cancelled run may leave behind a view or a filter.
            foreach (Document doc in new[] { model.Document, noType.Document })
                Assert.Equal(0, new FilteredElementCollector(doc).OfClass(typeof(View)).GetElementCount()
                    + new FilteredElementCollector(doc).OfClass(typeof(FilterElement)).GetElementCount());
        }
    }
}
