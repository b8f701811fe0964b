/*
 * Deletes MEP Spaces that the user has already selected in Revit, and controls when that command
 * is offered. Execute turns the current selection into SpaceReviewItem records and builds a
 * SpaceDeletionRequest from them. It lists the spaces in a warning dialog and calls
 * Command.DeleteReviewedSpaces only if the user picks the delete link. The availability class
 * checks the same selection and logs why the command is or isn't offered. Its log messages pass
 * through a static field shared by every availability check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

namespace BrariVia
{
    /// <summary>
    /// Explicit selected-space destructive action. This deliberately does not
    /// scan the model; it only acts on the current Revit selection after the
    /// user sees the exact spaces and associated tags that will be removed.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class DeleteSelectedSpacesCommand : IExternalCommand
    {
        internal const string TransactionName = "Delete selected MEP spaces from BrariVia";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            Document doc = uiDocument == null ? null : uiDocument.Document;
            // Read-only and family documents are refused here; the availability check logs
            // read-only state but does not use it.
            if (doc == null || doc.IsReadOnly || doc.IsFamilyDocument)
            {
                TaskDialog.Show("Delete Spaces", "Open an editable Revit project and select the MEP Spaces to delete.");
                return Result.Cancelled;
            }

            try
            {
                ICollection<ElementId> selectedIds = uiDocument.Selection.GetElementIds();
                // This query is deferred, so elements are fetched and non-Space ids dropped only
                // when SpaceDeletionRequest.Create enumerates it.
                IEnumerable<SpaceReviewItem> selectedSpaceItems = selectedIds
                    .Select(id => doc.GetElement(id))
                    .OfType<Space>()
                    .Select(space => new SpaceReviewItem
                    {
                        SpaceElementId = Command.ElementIdToLong(space.Id),
                        SpaceUniqueId = space.UniqueId,
                        InternalNumber = space.Number,
                        CurrentSpaceName = space.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "",
                        CurrentSpaceNumber = space.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? "",
                        LevelName = (doc.GetElement(space.LevelId) as Level)?.Name ?? "Unplaced",
                        Area = space.Area
                    });
                // The raw selection count goes in beside the filtered items, so the request sees
                // how many selected ids were not Spaces.
                SpaceDeletionRequest request = SpaceDeletionRequest.Create(selectedSpaceItems, selectedIds.Count);

                TaskDialog dialog = new TaskDialog("BrariVia — Delete Spaces")
                {
                    MainIcon = TaskDialogIcon.TaskDialogIconWarning,
                    MainInstruction = $"Delete {request.Spaces.Count} selected MEP space(s) from the project?",
                    MainContent = request.DescribeSpaces(3) +
                        (request.Spaces.Count > 3 ? $"\n\nAnd {request.Spaces.Count - 3} more selected spaces. Expand the details to review all spaces." : ""),
                    FooterText = "Removes the space records and their dependent tags from the model and schedules. Use Revit Undo to restore them.",
                    CommonButtons = TaskDialogCommonButtons.Cancel,
                    DefaultButton = TaskDialogResult.Cancel,
                    AllowCancellation = true
                };
                if (request.Spaces.Count > 3)
                {
                    // int.MaxValue lifts the limit, so the expanded section lists every space in
                    // the request.
                    dialog.ExpandedContent = request.DescribeSpaces(int.MaxValue);
                }
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Delete selected spaces from model");

                TaskDialogResult result = dialog.Show();
                // Any result other than the delete link, including Cancel and closing the dialog,
                // leaves the model untouched.
                if (result != TaskDialogResult.CommandLink1)
                {
                    return Result.Cancelled;
                }

                Command.DeleteReviewedSpaces(doc, request.Spaces, null);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Setting message hands the failure text back to Revit along with Result.Failed.
                message = ex.Message;
                TaskDialog.Show("Delete Spaces", $"Spaces could not be deleted.\n\n{ex.Message}");
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// Availability controls the context-menu item only. Revit command status can
    /// lag behind context-menu selection in some views/versions, so unavailable
    /// states are logged and the command performs a current-selection recheck.
    /// </summary>
    public sealed class DeleteSelectedSpacesAvailability : IExternalCommandAvailability
    {
        /// <summary>
        /// Holds the last logged message across all checks, so the same availability state is
        /// logged once rather than on every poll.
        /// </summary>
        private static string _lastDescribed;

        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            try
            {
                Document doc = (applicationData == null ? null : applicationData.ActiveUIDocument)?.Document;
                if (doc == null)
                {
                    Describe("no active document");
                    return false;
                }
                if (doc.IsFamilyDocument)
                {
                    Describe("family document");
                    return false;
                }

                ICollection<ElementId> selectedIds = applicationData.ActiveUIDocument.Selection.GetElementIds();
                int spaceCount = 0;
                string blocker = null;
                // The loop stops at the first non-Space, so spaceCount counts only the Spaces
                // before it. For a selection of Space, wall, Space, spaceCount is 1 and the wall
                // is named as the blocker.
                foreach (ElementId id in selectedIds)
                {
                    Element element = doc.GetElement(id);
                    if (element is Space)
                    {
                        spaceCount++;
                    }
                    else
                    {
                        // The blocker is written as runtime type and category name, or a marker
                        // when the id has no element in this document.
                        blocker = element == null ? "<id not in this document>" : element.GetType().Name + "/" + (element.Category == null ? "<no category>" : element.Category.Name);
                        break;
                    }
                }
                bool available = SpaceDeletionRequest.CanDelete(selectedIds.Count, spaceCount);
                Describe($"selected={selectedIds.Count} spaces={spaceCount} readOnly={doc.IsReadOnly} " +
                         $"available={available}" + (blocker == null ? "" : " blockedBy=" + blocker));
                return available;
            }
            catch (Exception ex)
            {
                Describe("check failed: " + ex.GetType().Name + ": " + ex.Message);
                // When the check throws, the item stays available and the error is logged; Execute
                // still rechecks the document when it runs.
                return true;
            }
        }

        private static void Describe(string message)
        {
            // Only a change from the previous message is logged. Repeated identical checks add no
            // new log lines.
            if (message == _lastDescribed) return;
            _lastDescribed = message;
            Command.LogMessage("Delete Spaces availability: " + message);
        }
    }
}
