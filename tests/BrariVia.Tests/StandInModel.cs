using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BrariVia.Tests
{
    /// <summary>A stand-in Revit session with one open project document, as Revit hands it to a command.</summary>
    internal sealed class StandInModel
    {
        public StandInModel(string title = "Clinic-MEP.rvt")
        {
            Application = new Application();
            // With the default title this gives "/models/Clinic-MEP.rvt".
            Document = new Document(Application) { Title = title, PathName = "/models/" + title };
            UiApplication = new UIApplication(Application) { ActiveUIDocument = new UIDocument(Document) };
            // TaskDialog keeps its log and queued answers in static state, so they are cleared
            // here to stop dialogs and answers from one test leaking into the next.
            TaskDialog.Log.Clear();
            TaskDialog.Answers.Clear();
        }

        public Application Application { get; }
        public Document Document { get; }
        public UIApplication UiApplication { get; }
        public ExternalCommandData CommandData => new ExternalCommandData(UiApplication);

        public Category Category(BuiltInCategory category) => Document.Settings.Categories.get_Item(category);

        public Level Level(string name, double elevation) =>
            Document.Add(new Level { Name = name, Elevation = elevation, Category = Category(BuiltInCategory.OST_Levels) });

        /// <summary>Runs a command the way Revit runs a ribbon button: created from BrariVia.dll by its class name.</summary>
        public Result Run(string className, out string message)
        {
            // Passing true makes a mistyped class name throw instead of returning null, and the
            // cast fails if the type is not a command.
            var command = (IExternalCommand)Activator.CreateInstance(typeof(BrariVia.PlumbingExternalEvent).Assembly.GetType(className, true));
            message = "";
            return command.Execute(CommandData, ref message, new ElementSet());
        }
    }
}
