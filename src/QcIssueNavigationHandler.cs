using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BrariVia;

/// <summary>Goes to a drawing-check finding in the captured source model: the host model or the mapped link instance.</summary>
public static class QcIssueNavigationHandler
{
    public static void NavigatePublication(UIApplication app, Document document, PublicationNavigationTarget target)
    {
        if (PlumbingScanner.Identity(document) != target.PublishingIdentity)
            throw new InvalidOperationException("Open the model this packet was captured from to go to its findings.");
        Document source = document;
        Element shown;
        if (target.LinkUniqueId is null) shown = document.GetElement(target.ElementUniqueId);
        else
        {
            var link = document.GetElement(target.LinkUniqueId) as RevitLinkInstance
                ?? throw new InvalidOperationException("The linked model of this finding is no longer placed in this model.");
            source = link.GetLinkDocument() ?? throw new InvalidOperationException("Load the linked model to go to this finding.");
            if (PlumbingScanner.Identity(source) != target.SourceIdentity)
                throw new InvalidOperationException("The linked model of this finding is another model now. Review source mappings.");
            // Revit selects a linked element through its link instance.
            shown = source.GetElement(target.ElementUniqueId) is null ? null : link;
        }
        if (shown is null || source.GetElement(target.PhaseKey) is not Phase)
            throw new InvalidOperationException("The element of this finding is no longer in its captured model and phase.");
        UIDocument ui = app.ActiveUIDocument;
        if (document.GetElement(target.ViewportUniqueId ?? "") is Viewport viewport && document.GetElement(viewport.ViewId) is View view)
            ui.RequestViewChange(view);
        else if (document.GetElement(target.SheetUniqueId ?? "") is ViewSheet sheet)
            ui.RequestViewChange(sheet);
        ui.Selection.SetElementIds(new[] { shown.Id });
        ui.ShowElements(shown.Id);
    }
}
