/*
 * Revit command that opens a single modeless publish window over the active project document,
 * together with the row and choice types the window binds to. The static OpenWindow allows one
 * window at a time: a second run only activates it, and closing the window or a failed open clears
 * it and disposes the external event.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel;

namespace BrariVia;

[Transaction(TransactionMode.Manual)]
public sealed class PublishSheetsCommand : IExternalCommand
{
    internal static PublishSheetsWindow OpenWindow;

    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var document = data.Application.ActiveUIDocument?.Document;
        if (document is null || document.IsFamilyDocument)
            return Result.Cancelled;
        if (OpenWindow is not null)
        {
            OpenWindow.Activate();
            return Result.Succeeded;
        }
        PlumbingExternalEvent handler = null;
        try
        {
            var context = PlumbingScanner.Context(document);
            var catalog = SheetPublicationCapture.Catalog(document);
            handler = new PlumbingExternalEvent(document);
            // Revit API calls from a modeless window have to go through an ExternalEvent, so the
            // handler gets its event before the window receives it.
            handler.Event = ExternalEvent.Create(handler);
            var window = new PublishSheetsWindow(context, catalog, handler);
            // Making Revit's main window the owner keeps this window above Revit and tied to it.
            new System.Windows.Interop.WindowInteropHelper(window).Owner = data.Application.MainWindowHandle;
            OpenWindow = window;
            window.Closed += (_, _) => { handler.Event.Dispose(); OpenWindow = null; };
            window.Show();
            return Result.Succeeded;
        }
        catch (System.Exception exception)
        {
            // Clearing here lets a later run try again instead of activating a window that never
            // opened.
            handler?.Event?.Dispose();
            OpenWindow = null;
            message = exception.Message;
            return Result.Failed;
        }
    }
}

/// <summary>
/// Notifies bindings of each property change. Selected, Status and HistoryId notify even when the
/// value is unchanged.
/// </summary>
public sealed class PublicationSheetRow : INotifyPropertyChanged
{
    bool selected;
    private string status = "";
    string discipline = "";
    public event PropertyChangedEventHandler PropertyChanged;
    PublicationChoice package;
    public string UniqueId { get; set; }
    public string Number { get; set; }
    public string Title { get; set; }
    public List<PublicationHistoryChoice> Histories { get; set; } = new();
    public List<PublicationChoice> Packages { get; set; } = new();
    public PublicationChoice Package
    {
        get => package;
        set
        {
            // A null selection is ignored while packages are available, so the row keeps its package.
            if (package != value && !(value is null && Packages.Count > 0))
            {
                package = value;
                // PackageId and PackageLabel are derived from Package, so they are announced
                // together with it.
                PropertyChanged?.Invoke(this, new(nameof(Package)));
                PropertyChanged?.Invoke(this, new(nameof(PackageId)));
                PropertyChanged?.Invoke(this, new(nameof(PackageLabel)));
            }
        }
    }
    public int? PackageId => Package?.Id;
    public string PackageLabel => Package?.Name ?? "No package";
    /// <summary>
    /// "new" by default, which matches the fallback History returns when no existing sheet applies.
    /// </summary>
    string history = "new";
    public string HistoryId
    {
        get => history;
        set { history = value; PropertyChanged?.Invoke(this, new(nameof(HistoryId))); }
    }
    public string Discipline
    {
        get => discipline;
        set
        {
            // Null becomes empty, and longer text is cut to its first 100 characters.
            var normalized = (value ?? "").Length > 100 ? value.Substring(0, 100) : value ?? "";
            if (discipline != normalized) { discipline = normalized; PropertyChanged?.Invoke(this, new(nameof(Discipline))); }
        }
    }
    public bool Selected
    {
        get => selected;
        set { selected = value; PropertyChanged?.Invoke(this, new(nameof(Selected))); }
    }
    public string Status
    {
        get => status;
        set { status = value; PropertyChanged?.Invoke(this, new(nameof(Status))); }
    }
}

public sealed class PublicationChoice
{
    public int? Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Returns Name, or an empty string when Name is null, so a choice without a name shows blank
    /// text.
    /// </summary>
    public override string ToString() => Name ?? "";
}

public sealed class PublicationLinkRow
{
    public bool Included { get; set; }
    public string Occurrence { get; set; } = "";
    public string UniqueId { get; set; }
    public string Identity { get; set; }
    public string Name { get; set; }
    public string State { get; set; }
    public int? ModelId { get; set; }
    public string Discipline { get; set; }
}
