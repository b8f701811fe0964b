/*
 * Checks that the open document is the model a finding was captured from. It then resolves the
 * finding's element, either in the host or in the loaded linked model through the mapped link
 * instance, and confirms that the captured phase still exists. Next it opens the finding's
 * viewport view or sheet, selects the element and zooms to it. It returns a message for the user,
 * and every failed check throws InvalidOperationException with text worded for the user.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BrariVia;

/// <summary>Goes to a drawing-check finding in the captured source model: the host model or the mapped link instance.</summary>
public static class QcIssueNavigationHandler
{
    public static string NavigatePublication(UIApplication app, Document document, PublicationNavigationTarget target)
    {
        if (PlumbingScanner.Identity(document) != target.PublishingIdentity)
            throw new InvalidOperationException("Open the model this packet was captured from to go to its findings.");
        Document source = document;
        Element shown, element;
        RevitLinkInstance link = null;
        // Without a link id, the host element is both the one named and the one shown. A missing
        // element leaves shown null, which fails at the phase check below.
        if (target.LinkUniqueId is null) shown = element = document.GetElement(target.ElementUniqueId);
        else
        {
            link = document.GetElement(target.LinkUniqueId) as RevitLinkInstance
                ?? throw new InvalidOperationException("The linked model of this finding is no longer placed in this model.");
            source = link.GetLinkDocument() ?? throw new InvalidOperationException("Load the linked model to go to this finding.");
            if (PlumbingScanner.Identity(source) != target.SourceIdentity)
                throw new InvalidOperationException("The linked model of this finding is another model now. Review source mappings.");
            // Revit selects a linked element by a reference through its link instance, and zooms to the instance.
            element = source.GetElement(target.ElementUniqueId);
            shown = element is null ? null : link;
        }
        // The phase is looked up in the source document, which is the linked model for a linked
        // finding.
        if (shown is null || source.GetElement(target.PhaseKey) is not Phase)
            throw new InvalidOperationException("The element of this finding is no longer in its captured model and phase.");
        UIDocument ui = app.ActiveUIDocument;
        View opened = null;
        // A viewport's view is preferred over the sheet. When neither id resolves, no view change
        // is requested and the message names no view.
        if (document.GetElement(target.ViewportUniqueId ?? "") is Viewport viewport && document.GetElement(viewport.ViewId) is View view)
            ui.RequestViewChange(opened = view);
        else if (document.GetElement(target.SheetUniqueId ?? "") is ViewSheet sheet)
            ui.RequestViewChange(opened = sheet);
        if (link is null) ui.Selection.SetElementIds(new[] { shown.Id });
        else ui.Selection.SetReferences(new List<Reference> { new Reference(element).CreateLinkReference(link) });
        ui.ShowElements(shown.Id);
        // Example: a linked element named Sink, in link L, shown in view Level 1, gives "Selected
        // Sink in L in view Level 1.". An element with an empty name is named by its UniqueId
        // instead.
        return "Selected " + (string.IsNullOrEmpty(element.Name) ? element.UniqueId : element.Name) + (link is null ? "" : " in " + link.Name) + (opened is null ? "." : " in view " + opened.Name + ".");
    }
}
