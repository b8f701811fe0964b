// Does Revit's part on a machine without Revit: a stand-in session with a small model, the add-in loaded from its
// manifest and started, then each command named on the command line created from BrariVia.dll by its class name
// and run on the active document, as Revit does for a ribbon button. Nothing that fails is hidden.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

// Builds the sample model first, then runs the add-in's lifecycle in a fixed order: it loads the
// add-in, calls OnStartup, prints the ribbon it registered, runs each class named in args as a
// command, and calls OnShutdown last. Every step goes through Run, so a failing step is reported
// and the later steps still run. OnShutdown is called whenever the application object was created,
// even if OnStartup then threw.
var application = new Application();
var document = new Document(application) { Title = "RevitHost-Sample.rvt", PathName = Path.Combine(AppContext.BaseDirectory, "RevitHost-Sample.rvt") };
// Local helper that gives each element the model's own Category object for a built-in category.
Category Of(BuiltInCategory category) => document.Settings.Categories.get_Item(category);
foreach (var (name, elevation) in new[] { ("Level 1", 0.0), ("Level 2", 12.0) })
    document.Add(new Level { Name = name, Elevation = elevation, Category = Of(BuiltInCategory.OST_Levels) });
document.Add(new ViewFamilyType { Name = "Floor Plan", ViewFamily = ViewFamily.FloorPlan });
foreach (var (system, feetPerSecond) in new[] { ("Supply Air", 20.0), ("Return Air", 12.0), ("Exhaust Air", 40.0) })
{
    var duct = document.Add(new Duct { Category = Of(BuiltInCategory.OST_DuctCurves) });
    duct.SetParameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, system);
    duct.SetParameter(BuiltInParameter.RBS_VELOCITY, feetPerSecond);
}
var ui = new UIApplication(application) { ActiveUIDocument = new UIDocument(document) };
var controlled = new UIControlledApplication(application);

string folder = AppContext.BaseDirectory;
// The AddIn element under the manifest's root names the DLL in its Assembly child and the
// application class in its FullClassName child.
XElement addIn = XDocument.Load(Path.Combine(folder, "BrariVia.addin")).Root.Element("AddIn");
Assembly addInAssembly = Assembly.LoadFrom(Path.Combine(folder, (string)addIn.Element("Assembly")));
IExternalApplication app = null;
Console.WriteLine($"Model: {document.Title}, {new FilteredElementCollector(document).GetElementCount()} elements");
Run("OnStartup", () =>
{
    // GetType with throwOnError true makes an unknown class name throw, and Run reports that as a
    // failed step.
    app = (IExternalApplication)Activator.CreateInstance(addInAssembly.GetType((string)addIn.Element("FullClassName"), true));
    Console.WriteLine("OnStartup: " + app.OnStartup(controlled));
});
foreach (var tab in controlled.Tabs)
{
    Console.WriteLine("Tab " + tab.Key);
    foreach (RibbonPanel panel in tab.Value)
    {
        Console.WriteLine("  Panel " + panel.Name);
        foreach (PushButton button in panel.GetItems().OfType<PushButton>())
            Console.WriteLine($"    {button.ItemText.Replace('\n', ' ')} -> {button.ClassName}");
    }
}

foreach (string className in args)
{
    Run(className, () =>
    {
        var command = (IExternalCommand)Activator.CreateInstance(addInAssembly.GetType(className, true));
        string message = "";
        // Every command gets a fresh ExternalCommandData over the same UIApplication, so all
        // commands act on the same document in the order given.
        Result result = command.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
        Console.WriteLine($"{className}: {result}{(string.IsNullOrEmpty(message) ? "" : " (" + message + ")")}");
    });
}
if (app != null) Run("OnShutdown", () => Console.WriteLine("OnShutdown: " + app.OnShutdown(controlled)));

void Run(string step, Action action)
{
    // Counts the TaskDialogs logged before the step, so only the dialogs shown during this step
    // are printed afterwards.
    int shown = TaskDialog.Log.Count;
    try { action(); }
    catch (Exception ex)
    {
        // Activator.CreateInstance wraps a constructor's exception in TargetInvocationException,
        // so the inner exception is printed to name the real cause.
        Exception inner = ex is TargetInvocationException { InnerException: not null } ? ex.InnerException : ex;
        Console.WriteLine($"{step} failed: {inner.GetType().Name}: {inner.Message}");
    }
    foreach (TaskDialog dialog in TaskDialog.Log.Skip(shown))
        Console.WriteLine($"  TaskDialog [{dialog.Title}] {dialog.MainInstruction} {dialog.MainContent}".TrimEnd());
}
