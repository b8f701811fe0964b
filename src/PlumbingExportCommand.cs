/*
 * Opens the plumbing fixture export window modelessly for the active project document, allowing
 * one window at a time: a second run brings the open window forward. The window's Revit work is
 * queued through an ExternalEvent created here. That event is disposed, and the static reference
 * cleared, when the window closes or when opening it fails.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BrariVia;

[Transaction(TransactionMode.Manual)]
public sealed class PlumbingExportCommand : IExternalCommand
{
    /// <summary>
    /// Set while a window is open, and it is what makes the command reuse that window.
    /// </summary>
    internal static PlumbingExportWindow OpenWindow;

    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var document = data.Application.ActiveUIDocument?.Document;
        // With no active document the command cancels without any message.
        if (document is null)
            return Result.Cancelled;
        if (document.IsFamilyDocument)
        {
            TaskDialog.Show("Export Plumbing Fixtures", "Open a project model, not a family.");
            return Result.Cancelled;
        }
        if (OpenWindow is not null)
        {
            OpenWindow.Activate();
            return Result.Succeeded;
        }
        PlumbingExternalEvent handler = null;
        try
        {
            var context = PlumbingScanner.Context(document);
            handler = new PlumbingExternalEvent(document);
            handler.Event = ExternalEvent.Create(handler);
            // Modeless: the window's Revit work runs through the external event, which Revit raises only after this returns.
            var window = new PlumbingExportWindow(context, handler);
            new System.Windows.Interop.WindowInteropHelper(window).Owner = data.Application.MainWindowHandle;
            OpenWindow = window;
            window.Closed += (_, _) => { handler.Event.Dispose(); OpenWindow = null; };
            window.Show();
            return Result.Succeeded;
        }
        catch (System.Exception exception)
        {
            handler?.Event?.Dispose();
            OpenWindow = null;
            message = exception.Message;
            return Result.Failed;
        }
    }
}
