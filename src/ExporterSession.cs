/*
 * Exposes Revit space-review operations to a WPF caller. Each operation is turned into a delegate
 * that Revit runs later through an ExternalEvent. The session creates two handlers. The request
 * handler runs one queued operation at a time and returns its result through a Task, usually with
 * a progress window shown for the duration. The navigation handler selects and shows a space and
 * keeps only the latest request. All work checks that the active document is still the one the
 * session was created for, and calls after Dispose throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Space = Autodesk.Revit.DB.Mechanical.Space;
using View = Autodesk.Revit.DB.View;

namespace BrariVia
{
    internal sealed class SpaceNavigationRequest
    {
        public long SpaceElementId { get; set; }
        public string SpaceUniqueId { get; set; }
        public long LevelElementId { get; set; }
        public string DisplayLabel { get; set; }
    }

    /// <summary>
    /// Unlike the request handler, queuing again before Revit runs Execute overwrites the earlier
    /// request, so only the last clicked space is navigated to.
    /// </summary>
    internal sealed class ExporterNavigationHandler : IExternalEventHandler
    {
        private readonly Document _document;
        private readonly object _sync = new object();
        private SpaceNavigationRequest _pendingRequest;

        public ExporterNavigationHandler(Document document)
        {
            _document = document;
        }

        /// <summary>
        /// Copies the item's identifiers into a request, so later changes to the review item do not
        /// affect navigation already queued.
        /// </summary>
        public void QueueSpace(SpaceReviewItem item)
        {
            if (item == null)
            {
                return;
            }

            lock (_sync)
            {
                _pendingRequest = new SpaceNavigationRequest
                {
                    SpaceElementId = item.SpaceElementId,
                    SpaceUniqueId = item.SpaceUniqueId,
                    LevelElementId = item.LevelElementId,
                    DisplayLabel = item.DisplayLabel
                };
            }
        }

        public void Execute(UIApplication app)
        {
            SpaceNavigationRequest request = null;
            lock (_sync)
            {
                request = _pendingRequest;
                _pendingRequest = null;
            }

            if (request == null)
            {
                return;
            }

            UIDocument uiDoc = app?.ActiveUIDocument;
            Document activeDoc = uiDoc?.Document;
            // Navigation is silently skipped when the user has switched to another document,
            // because the stored ids belong to the session's model.
            if (uiDoc == null || activeDoc == null || !activeDoc.Equals(_document))
            {
                return;
            }

            try
            {
                // The UniqueId is preferred when present. The numeric ElementId is used only when
                // no UniqueId was recorded.
                Space space = !string.IsNullOrWhiteSpace(request.SpaceUniqueId)
                    ? activeDoc.GetElement(request.SpaceUniqueId) as Space
                    : activeDoc.GetElement(new ElementId(request.SpaceElementId)) as Space;
                if (space == null)
                {
                    TaskDialog.Show("BrariVia", $"The selected space '{request.DisplayLabel ?? "Unknown Space"}' no longer exists in the active model.");
                    return;
                }

                ElementId spaceId = space.Id;
                long levelElementId = Command.ElementIdToLong(space.LevelId);
                // The space's current level wins. The level recorded in the request is the
                // fallback when the space's level id converts to zero or less.
                View targetView = FindPreferredPlanView(activeDoc, levelElementId > 0 ? levelElementId : request.LevelElementId);
                // The view is switched only when a plan was found and differs from the active one.
                // If none is found, the space is still selected and shown in the current view.
                if (targetView != null && !targetView.IsTemplate && uiDoc.ActiveView.Id != targetView.Id)
                {
                    uiDoc.ActiveView = targetView;
                }

                uiDoc.Selection.SetElementIds(new List<ElementId> { spaceId });
                uiDoc.ShowElements(spaceId);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("BrariVia", $"Could not navigate to the selected space: {ex.Message}");
            }
        }

        public string GetName()
        {
            return "BrariVia Space Navigator";
        }

        /// <summary>
        /// Picks a non-template plan view generated from the given level. Floor plans come first,
        /// then ceiling plans, then other plan types, with ties broken by case-insensitive name.
        /// Returns null for a non-positive level id.
        /// </summary>
        private static View FindPreferredPlanView(Document doc, long levelElementId)
        {
            if (doc == null || levelElementId <= 0)
            {
                return null;
            }

            ElementId levelId = new ElementId(levelElementId);
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>()
                .Where(view => view != null && !view.IsTemplate && view.GenLevel != null && view.GenLevel.Id == levelId)
                .OrderBy(view => view.ViewType == ViewType.FloorPlan ? 0 : (view.ViewType == ViewType.CeilingPlan ? 1 : 2))
                .ThenBy(view => view.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }
    }

    public sealed class ExporterSession : IDisposable
    {
        private readonly ExporterRevitRequestHandler _requestHandler;
        private readonly ExternalEvent _requestEvent;
        private readonly ExporterNavigationHandler _navigationHandler;
        private readonly ExternalEvent _navigationEvent;
        private readonly Document _document;
        private bool _disposed;
        /// <summary>
        /// Holds the ceiling index only while BuildExportPayloadAsync's work runs, and is cleared
        /// in a finally block afterwards.
        /// </summary>
        private CeilingCandidateIndex _ceilingIndex;

        public ExporterSession(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _requestHandler = new ExporterRevitRequestHandler();
            _requestEvent = ExternalEvent.Create(_requestHandler);
            _navigationHandler = new ExporterNavigationHandler(document);
            _navigationEvent = ExternalEvent.Create(_navigationHandler);
        }

        public System.Threading.Tasks.Task<List<SpaceReviewItem>> AcquireReviewItemsAsync(System.Windows.Window owner)
        {
            return RunWithProgressAsync(
                owner,
                "Acquiring rooms from Revit...",
                "Scanning MEP spaces for review...",
                (app, progressWindow) => Command.CollectSpaceReviewItemsWithProgress(GetDocument(app), progressWindow));
        }

        /// <summary>
        /// The list is copied on the caller's thread so later edits to it do not change what the
        /// queued work sees. No progress window is shown, and a busy request slot throws here
        /// synchronously.
        /// </summary>
        public System.Threading.Tasks.Task<List<SpaceReviewItem>> RefreshReviewedItemsAsync(IList<SpaceReviewItem> items)
        {
            ThrowIfDisposed();
            List<SpaceReviewItem> snapshot = items.ToList();
            return QueueOperation((app, progress) =>
            {
                Document doc = GetDocument(app);
                return Command.RefreshReviewedSpaces(doc, snapshot);
            }, null);
        }

        public System.Threading.Tasks.Task<SpaceRenameResult> RenameSpacesAsync(System.Windows.Window owner, IList<SpaceReviewItem> reviewItems)
        {
            List<SpaceReviewItem> items = (reviewItems ?? Array.Empty<SpaceReviewItem>())
                .Where(item => item != null)
                .ToList();

            return RunWithProgressAsync(
                owner,
                "Renaming spaces...",
                "Writing matching room names and numbers back to Revit...",
                (app, progressWindow) =>
                {
                    Document doc = GetDocument(app);
                    return Command.RenameSpacesFromRoomMatches(doc, items, progressWindow);
                });
        }

        public System.Threading.Tasks.Task<int> DeleteZeroAreaSpacesAsync(System.Windows.Window owner, IList<SpaceReviewItem> reviewItems)
        {
            // Only items flagged as zero-area are sent. The Revit-side work receives the filtered
            // list.
            List<SpaceReviewItem> items = (reviewItems ?? Array.Empty<SpaceReviewItem>())
                .Where(item => item != null && item.HasZeroArea)
                .ToList();

            return RunWithProgressAsync(
                owner,
                "Deleting zero-area spaces...",
                "Rechecking the reviewed spaces before starting the Revit transaction...",
                (app, progressWindow) => Command.DeleteZeroAreaSpaces(GetDocument(app), items, progressWindow));
        }

        public System.Threading.Tasks.Task<int> DeleteReviewedSpacesAsync(System.Windows.Window owner, IList<SpaceReviewItem> reviewItems)
        {
            // Items without a usable identifier, meaning a blank UniqueId and an ElementId of zero
            // or less, are dropped before queuing.
            List<SpaceReviewItem> items = (reviewItems ?? Array.Empty<SpaceReviewItem>())
                .Where(item => item != null && (!string.IsNullOrWhiteSpace(item.SpaceUniqueId) || item.SpaceElementId > 0))
                .ToList();

            return RunWithProgressAsync(
                owner,
                "Deleting selected spaces...",
                "Rechecking the selected MEP Spaces before starting the Revit transaction...",
                (app, progressWindow) => Command.DeleteReviewedSpaces(GetDocument(app), items, progressWindow));
        }

        public System.Threading.Tasks.Task<ExportBuildResult> BuildExportPayloadAsync(System.Windows.Window owner, IList<SpaceReviewItem> selectedItems, bool includeRoomGeometry = true)
        {
            List<SpaceReviewItem> selectedSpaces = (selectedItems ?? Array.Empty<SpaceReviewItem>())
                .Where(item => item != null)
                .ToList();

            return RunWithProgressAsync(
                owner,
                "Preparing BrariVia export...",
                "Building export payload from the selected spaces...",
                (app, progressWindow) =>
                {
                    Document doc = GetDocument(app);
                    progressWindow?.SetStatus("Preparing room geometry...", "Indexing host and linked ceilings...");
                    // The index is built only when room geometry is requested. Otherwise null is
                    // passed to the space builder.
                    _ceilingIndex = includeRoomGeometry ? CeilingCandidateIndex.Build(doc) : null;
                    List<HvacSpace> mappedSpaces;
                    try
                    {
                        mappedSpaces = Command.BuildExportSpacesWithProgress(doc, selectedSpaces, progressWindow, _ceilingIndex);
                    }
                    finally
                    {
                        _ceilingIndex = null;
                    }
                    // Creates one zone per distinct zone name, compared case-insensitively, with
                    // blank names grouped under "Unassigned". For example, "North", "north" and ""
                    // give two zones: one North zone and "Unassigned".
                    List<HvacZone> zones = mappedSpaces
                        .Select(space => string.IsNullOrWhiteSpace(space.ZoneName) ? "Unassigned" : space.ZoneName)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Select(name => new HvacZone { Name = name })
                        .ToList();

                    return new ExportBuildResult
                    {
                        Spaces = mappedSpaces,
                        Zones = zones
                    };
                });
        }

        public void NavigateToSpace(SpaceReviewItem item)
        {
            ThrowIfDisposed();
            _navigationHandler.QueueSpace(item);
            // Raise only asks Revit to call the navigation handler later, so this returns before
            // navigation happens.
            _navigationEvent.Raise();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Each event is disposed in its own try, so a failure disposing the first does not
            // prevent disposing the second.
            try
            {
                _requestEvent.Dispose();
            }
            catch
            {
            }

            try
            {
                _navigationEvent.Dispose();
            }
            catch
            {
            }
        }

        private async System.Threading.Tasks.Task<T> RunWithProgressAsync<T>(System.Windows.Window owner, string status, string detail, Func<UIApplication, ExportProgressWindow, T> work)
        {
            ThrowIfDisposed();
            ExportProgressWindow progressWindow = null;
            try
            {
                // The window is created and shown on the caller's thread before the work is
                // queued, so it is visible while Revit runs the operation.
                progressWindow = new ExportProgressWindow
                {
                    Owner = owner
                };
                progressWindow.Show();
                progressWindow.BeginIndeterminate(status, detail);
                progressWindow.Activate();

                // If queuing throws because another operation is pending, the exception surfaces
                // through the returned task and the finally block still closes the window.
                return await QueueOperation(work, progressWindow);
            }
            finally
            {
                // Closes the window on success, on failure, and when queuing fails. CloseWindow is
                // a no-op if the user already closed it.
                progressWindow?.CloseWindow();
            }
        }

        private System.Threading.Tasks.Task<T> QueueOperation<T>(Func<UIApplication, ExportProgressWindow, T> work, ExportProgressWindow progressWindow)
        {
            ExporterRevitOperation<T> operation = new ExporterRevitOperation<T>(work, progressWindow);
            _requestHandler.Queue(operation);
            _requestEvent.Raise();
            // The task completes only after Revit calls the request handler's Execute, not when
            // Raise returns.
            return operation.Task;
        }

        private Document GetDocument(UIApplication app)
        {
            // Runs inside the queued work, so these exceptions reach the caller through the
            // operation's task.
            Document doc = app?.ActiveUIDocument?.Document;
            if (doc == null)
            {
                throw new InvalidOperationException("Open a Revit model before using the BrariVia exporter.");
            }

            if (!doc.Equals(_document))
            {
                throw new InvalidOperationException("Return to the model that opened this exporter, or reopen the exporter in the desired model.");
            }

            return doc;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(ExporterSession));
            }
        }
    }
}
