using Autodesk.Revit.UI;

namespace BrariVia
{
    /// <summary>A queued piece of exporter work that runs inside Revit's API context.</summary>
    internal interface IExporterRevitOperation
    {
        void Execute(UIApplication app);
    }
}
