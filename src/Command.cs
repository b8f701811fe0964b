/*
 * Opens the BrariVia exporter window from a Revit command and supplies the static Revit-side
 * operations that window drives. Those operations list MEP Spaces as rows, rename or delete Spaces
 * inside transactions, and turn selected Spaces into HvacSpace export records. For each exported
 * Space, ExtractSurfaceData reads the room solid's faces and resolves every boundary subface to
 * its bounding element in the host or a linked model. From that element it derives type,
 * orientation, area, U-values, layer stack and openings, then passes the pieces to
 * RoomEnvelopeNormalizer; when that path yields nothing or fails, a boundary-segment fallback
 * builds coarser surfaces. Merge helpers fold duplicate surfaces and openings together, and
 * FinalizeSurfaceForExport tags assumed exposures before output. The one exporter window, the
 * document it was opened for and the lazily named log file are static state shared by every call.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Reflection;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Architecture;
using System.Windows.Interop;

namespace BrariVia
{
    /// <summary>
    /// Revit creates this class for the ribbon command. With manual transaction mode nothing is
    /// wrapped in a transaction automatically, so the rename and delete helpers below open and
    /// commit their own Transaction objects.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Command : IExternalCommand
    {
        // Config
        private const bool ExportExposedSurfacesOnly = true;
        /// <summary>
        /// Holds the single exporter window for this Revit process, so a second command click
        /// re-shows it instead of opening another. It is cleared by the window's Closed handler or
        /// when a different document becomes active.
        /// </summary>
        private static MainWindow _exportWindow;
        /// <summary>
        /// The document the current window was created for. Execute and
        /// RefreshSpaceReviewAfterRibbonChange compare it with the active document to decide
        /// whether the window's data belongs to that document.
        /// </summary>
        private static Document _exportDocument;

        // Logging
        private static string logFilePath;

        /// <summary>
        /// Appends a timestamped line to one log file under the roaming application-data BrariVia
        /// folder. Any path or I/O failure is swallowed by the empty catch, so a logging problem
        /// never stops an export or a command.
        /// </summary>
        internal static void LogMessage(string message)
        {
            try
            {
                // The path is chosen on the first call and kept in the static field, so every
                // later message from this Revit process goes to the same file.
                if (string.IsNullOrEmpty(logFilePath))
                {
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string logDir = Path.Combine(appData, "BrariVia");
                    Directory.CreateDirectory(logDir);
                    // The file name carries the time of the first message; a first call at
                    // 14:05:09 gives a name ending in _140509.log.
                    logFilePath = Path.Combine(logDir, $"Export_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                }
                string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
                File.AppendAllText(logFilePath, logEntry + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Entry point for the ribbon command. It requires an open model, then either re-shows the
        /// existing window for the same document or builds a new non-modal one. A failure is
        /// logged, shown in a TaskDialog and reported to Revit through message with Result.Failed.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uidoc = uiApp.ActiveUIDocument;
            Document doc = uidoc?.Document;

            // ActiveUIDocument is null when no project is open, so the null-conditional leaves doc
            // null and the command cancels instead of failing.
            if (doc == null)
            {
                TaskDialog.Show("BrariVia", "Open a Revit model before using the BrariVia exporter.");
                return Result.Cancelled;
            }

            string resolvedFileName = ResolveRevitFileName(doc);

            try
            {
                // A window built for another document still holds that document's ExporterSession,
                // so switching models closes it before anything is reused.
                if (_exportWindow != null && !Equals(_exportDocument, doc))
                {
                    _exportWindow.Close();
                    _exportWindow = null;
                }

                // Only a window that is still loaded is reused. One that exists but is not loaded
                // falls through, and a new instance replaces the static reference below.
                if (_exportWindow != null && _exportWindow.IsLoaded)
                {
                    // Updates the file name shown in the window and restores it from minimized,
                    // because Show and Activate alone leave a minimized window minimized.
                    _exportWindow.RefreshContext(resolvedFileName);
                    if (_exportWindow.WindowState == System.Windows.WindowState.Minimized)
                        _exportWindow.WindowState = System.Windows.WindowState.Normal;
                    _exportWindow.Show();
                    _exportWindow.Activate();
                    return Result.Succeeded;
                }

                LogMessage("=== BrariVia exporter session launched ===");
                LogMessage("Revit File: " + resolvedFileName);

                // The third argument is the snapshot key
                // "<PathName>|<ProjectInformation.UniqueId>", the same format
                // RefreshSpaceReviewAfterRibbonChange uses to find this document's cached row
                // list.
                MainWindow exportWindow = new MainWindow(
                    resolvedFileName,
                    new ExporterSession(doc),
                    doc.PathName + "|" + doc.ProjectInformation.UniqueId);
                // Recorded before the window is shown, so a later Execute or ribbon refresh can
                // compare against it.
                _exportDocument = doc;

                // Parenting the WPF window to Revit's main window handle keeps it above Revit,
                // while Show still leaves it non-modal.
                var interopHelper = new WindowInteropHelper(exportWindow);
                interopHelper.Owner = uiApp.MainWindowHandle;
                exportWindow.Closed += (sender, args) =>
                {
                    // Clears the static reference only if it still points at this window, so a
                    // newer window that replaced it is not forgotten when the old one closes.
                    if (ReferenceEquals(_exportWindow, exportWindow)) _exportWindow = null;
                };
                _exportWindow = exportWindow;
                // Show returns at once, so the command finishes while the window stays open for
                // the rest of the workflow.
                exportWindow.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The message and the stack trace go to the log, while the user sees only the
                // message. The same text is copied into the ref message parameter that Revit
                // displays for failed commands.
                LogMessage("ERROR launching exporter session: " + ex.Message);
                LogMessage(ex.StackTrace ?? string.Empty);
                TaskDialog.Show("BrariVia", "Failed to launch the exporter: " + ex.Message);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Builds one Space's exported surfaces from its room solid. Each solid face is split into
        /// boundary subfaces, and every usable subface becomes an HvacSurface wrapped in an
        /// EnvelopePiece. Problems that prevent this are collected in missingFaces instead of being
        /// thrown. The pieces are normalized under a key made from the Space and its phase. If no
        /// face is readable, normalization throws, or no surface results, the boundary-segment
        /// fallback is returned instead, and missingFaces keeps whatever was recorded before that.
        /// </summary>
        private static List<HvacSurface> ExtractSurfaceData(
            Document hostDocument,
            Space space,
            List<Space> allSpaces,
            OpeningGeometryExtractor openingExtractor,
            out List<MissingBoundaryObservation> missingFaces)
        {
            // Always assigned first, so the out list exists on every return path, including the
            // fallbacks.
            missingFaces = new List<MissingBoundaryObservation>();
            // Keys are compared ignoring case, so surface keys that differ only in letter case
            // land on the same entry.
            var surfaceMap = new Dictionary<string, HvacSurface>(StringComparer.OrdinalIgnoreCase);
            var pieces = new List<EnvelopePiece>();
            try
            {
                // Finish measures to the finish face of bounding elements, the same option the
                // fallback uses, so both paths describe the same room extent.
                var boundaryOptions = new SpatialElementBoundaryOptions
                {
                    SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
                };
                var calculator = new SpatialElementGeometryCalculator(
                    hostDocument,
                    boundaryOptions);
                var results = calculator.CalculateSpatialElementGeometry(space);
                var solid = results?.GetGeometry();
                // A missing or empty solid still leaves a diagnostic in missingFaces before the
                // segment fallback takes over for the surfaces themselves.
                if (solid == null || solid.Faces == null || solid.Faces.Size == 0)
                {
                    missingFaces.Add(new MissingBoundaryObservation
                    {
                        Reason = "Room solid has no readable faces"
                    });
                    return ExtractSurfaceDataFromBoundarySegmentsFallback(
                        hostDocument, space, allSpaces);
                }

                // For each face, the loop reads the subface provenance and turns each subface into
                // a surface piece. It then checks that the returned subfaces cover the face and
                // attaches the face's known sources to every observation raised for it.
                foreach (Face roomFace in solid.Faces)
                {
                    IList<SpatialElementBoundarySubface> boundaryInfo;
                    try
                    {
                        // If provenance for one face cannot be read, that face is recorded and
                        // skipped, and the remaining faces are still processed.
                        boundaryInfo = results.GetBoundaryFaceInfo(roomFace);
                    }
                    catch (Exception ex)
                    {
                        missingFaces.Add(RoomEnvelopeExtractor.CaptureMissing(
                            space, roomFace,
                            "Boundary subfaces could not be read: " + ex.Message));
                        continue;
                    }
                    // A face that Revit reports without any bounding subface cannot be tied to an
                    // element, so it produces only an observation.
                    if (boundaryInfo == null || boundaryInfo.Count == 0)
                    {
                        missingFaces.Add(RoomEnvelopeExtractor.CaptureMissing(
                            space, roomFace,
                            "Room-solid face has no boundary provenance"));
                        continue;
                    }
                    var returnedSubfaces = new List<Face>();
                    var parentSources = new List<EnvelopeSource>();
                    // Marks where this face's observations start in missingFaces, so the loop
                    // after the subfaces attaches parentSources only to entries produced for this
                    // face.
                    int missingBeforeFace = missingFaces.Count;
                    string parentArea;
                    try
                    {
                        // Used only inside observation text; an area of 123.456 ft² becomes
                        // "123.46 ft²", and any exception while reading the area leaves
                        // "unavailable".
                        parentArea = roomFace.Area.ToString("F2", CultureInfo.InvariantCulture) + " ft²";
                    }
                    catch { parentArea = "unavailable"; }
                    foreach (var subface in boundaryInfo)
                    {
                        Face subfaceGeometry;
                        try { subfaceGeometry = subface.GetSubface(); }
                        catch (Exception ex)
                        {
                            missingFaces.Add(new MissingBoundaryObservation
                            {
                                Reason = "Boundary subface geometry could not be read; parent face area " +
                                    parentArea + ": " + ex.Message
                            });
                            continue;
                        }
                        // A subface whose geometry comes back null is recorded with its parent
                        // face area and left out of the coverage list.
                        if (subfaceGeometry == null)
                        {
                            missingFaces.Add(new MissingBoundaryObservation
                            {
                                Reason = "Boundary subface geometry is unavailable; parent face area " + parentArea
                            });
                            continue;
                        }
                        // The subface counts toward coverage as soon as its geometry is read, even
                        // if later steps skip it because of an unresolved source or an invalid
                        // area.
                        returnedSubfaces.Add(subfaceGeometry);

                        // Resolves the element behind the subface, which may live in a linked
                        // document. elementDocument is then the document that owns that element,
                        // and linkInstance is set only for linked elements.
                        if (!TryResolveBoundaryElement(
                            hostDocument, subface,
                            out var elementDocument,
                            out var boundingElement,
                            out var linkInstance,
                            out var elementId))
                        {
                            // An unresolved subface is reported with the raw ids it carried, so
                            // the observation shows which references failed.
                            missingFaces.Add(RoomEnvelopeExtractor.CaptureMissing(
                                space, subfaceGeometry,
                                "Boundary source occurrence could not be resolved. " +
                                DescribeUnresolvedBoundaryIds(subface)));
                            continue;
                        }
                        try
                        {
                            // A RevitLinkInstance as the bounding element is not recorded as a
                            // parent source. Any exception while building the reference is
                            // ignored, so the surface itself is still produced.
                            if (!(boundingElement is RevitLinkInstance))
                            {
                                var source = OpeningGeometryExtractor.Reference(
                                    hostDocument, elementDocument, boundingElement, linkInstance);
                                // Only references whose identity CompleteSourceIdentity accepts
                                // are kept as sources for this face's observations.
                                if (RoomEnvelopeNormalizer.CompleteSourceIdentity(source))
                                    parentSources.Add(source);
                            }
                        }
                        catch { }

                        // The type comes from the element's class, refined by the subface's top or
                        // bottom role for elements that map to WALL; the orientation comes from
                        // the room face normal.
                        string surfaceType = DetermineSurfaceTypeFromSubface(
                            boundingElement, subface);
                        string orientation = GetSurfaceOrientationFromFace(
                            roomFace, boundingElement, surfaceType);
                        double areaFt2 = subfaceGeometry.Area;
                        // Non-finite, zero and negative areas are reported and dropped, so every
                        // piece given to the normalizer has a positive area.
                        if (!double.IsFinite(areaFt2) || areaFt2 <= 0)
                        {
                            missingFaces.Add(new MissingBoundaryObservation
                            {
                                Reason = "Boundary subface has zero or invalid measured area"
                            });
                            continue;
                        }

                        // The condition and boundarySource both feed the surface key and the
                        // exposure tags added later in FinalizeSurfaceForExport.
                        string boundaryCondition = ClassifyBoundaryCondition(
                            elementDocument,
                            space,
                            allSpaces,
                            boundingElement,
                            surfaceType,
                            subfaceGeometry,
                            out string boundarySource);
                        // One call fills the direct Revit U-value, the layer estimate, the chosen
                        // value, its source label and the layer stack. resolvedUValue is null when
                        // neither source is positive, which leaves UValueUnit empty.
                        ResolveSurfaceUValues(
                            boundingElement,
                            elementDocument,
                            surfaceType,
                            out double? revitUValueParam,
                            out double? revitUValueEstimated,
                            out double? resolvedUValue,
                            out string uValueSource,
                            out var layerStack);
                        // Openings are gathered for the whole host element, not only for this
                        // subface, and classification problems come back in openingIssues for the
                        // surface.
                        var openings = ExtractOpeningsFromElement(
                            boundingElement, elementDocument,
                            out var openingIssues);
                        // SurfaceKey combines the element key with type, orientation and
                        // condition, so two subfaces of one wall facing different directions get
                        // different keys.
                        var surface = new HvacSurface
                        {
                            SurfaceKey = RoomGeometryMath.BuildSurfaceKey(
                                SpaceGeometryExtractor.ElementKey(boundingElement, linkInstance),
                                surfaceType, orientation, boundaryCondition),
                            BoundaryElementKey = SpaceGeometryExtractor.ElementKey(boundingElement, linkInstance),
                            SurfaceType = surfaceType,
                            Orientation = orientation,
                            Name = boundingElement.Name,
                            AreaFt2 = areaFt2,
                            UValue = resolvedUValue,
                            UValueUnit = resolvedUValue.HasValue ? "BTU_H_FT2_F" : "",
                            BoundaryCondition = boundaryCondition,
                            BoundarySource = boundarySource,
                            RevitSurfaceTypeName = DetermineRevitSurfaceTypeName(boundingElement, elementDocument),
                            RevitConstructionName = DetermineRevitConstructionName(boundingElement, elementDocument),
                            RevitElementId = ElementIdToString(elementId),
                            RevitElementUniqueId = boundingElement.UniqueId ?? string.Empty,
                            RevitLinkName = linkInstance?.Name ?? string.Empty,
                            RevitLayerStack = layerStack ?? new List<HvacLayer>(),
                            RevitUValueParam = revitUValueParam,
                            RevitUValueEstimated = revitUValueEstimated,
                            UValueSource = uValueSource,
                            Notes = BuildSurfaceNotes(linkInstance, elementId, boundarySource),
                            Openings = openings ?? new List<HvacOpening>()
                        };
                        // Opening problems travel with the surface so they appear among its
                        // exported issues.
                        surface.NormalizationIssues.AddRange(openingIssues);
                        // An assumed-outdoor wall whose type function reads as interior keeps an
                        // EXPOSURE_REVIEW note instead of being dropped. FinalizeSurfaceForExport
                        // looks for that prefix and then does not add its own generic note.
                        if (surfaceType == "WALL" && boundarySource == "ASSUMED" && IsInteriorWallFunction(boundingElement))
                            surface.NormalizationIssues.Add(
                                "EXPOSURE_REVIEW: Wall type says Interior, but the full-face exposure has not been proven. Retained as assumed outdoors for review rather than silently omitting an exposed wall.");
                        // Capture receives the finished surface together with the exact subface
                        // geometry and the shared opening extractor, producing the piece that
                        // normalization works on.
                        var piece = RoomEnvelopeExtractor.Capture(
                            hostDocument, space, elementDocument, boundingElement, linkInstance,
                            subfaceGeometry, surface, allSpaces, openingExtractor);
                        // Virtual boundaries are marked after capture, and MarkVirtualBoundary
                        // acts on the same surface object the piece was given.
                        if (surfaceType == "WALL" && SpaceGeometryExtractor.IsVirtualBoundary(boundingElement))
                            RoomEnvelopeNormalizer.MarkVirtualBoundary(surface);
                        pieces.Add(piece);
                    }
                    // CheckSubfaceCoverage returns an observation only when the subfaces do not
                    // account for the face, and null otherwise.
                    var coverage = RoomEnvelopeExtractor.CheckSubfaceCoverage(roomFace, returnedSubfaces);
                    if (coverage != null) missingFaces.Add(coverage);
                    // Every observation raised for this face, including the coverage one, receives
                    // its own copy of the face's source list through ToList.
                    for (int i = missingBeforeFace; i < missingFaces.Count; i++)
                        missingFaces[i].RelatedParentSources = parentSources.ToList();
                }
                // The normalization key is the Space UniqueId plus the UniqueId of its phase
                // element; if the phase cannot be read the second part is empty, giving for
                // example "abc-123|".
                string key = space.UniqueId + "|" +
                    hostDocument.GetElement(
                        space.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId())?.UniqueId;
                // Surfaces stamped with the current normalizer version are taken as they are, and
                // any other version goes through the legacy area-summing merge.
                foreach (var surface in RoomEnvelopeNormalizer.Normalize(key, pieces))
                {
                    if (surface.NormalizationVersion == RoomEnvelopeNormalizer.Version)
                    {
                        // Collects the BoundaryElementKey of every piece whose source identity
                        // matches one of the normalized surface's SourceElements, so a merged
                        // surface lists all the elements it came from.
                        surface.BoundaryElementKeys = pieces
                            .Where(p => surface.SourceElements.Any(r => r.Identity == p.Source.Identity))
                            .Select(p => p.Surface.BoundaryElementKey)
                            .ToHashSet();
                        // Dictionary.Add throws on a repeated key, compared ignoring case, and the
                        // catch below turns that into the segment fallback.
                        surfaceMap.Add(surface.SurfaceKey, surface);
                    }
                    else
                    {
                        AddOrMergeSurface(surfaceMap, surface.SurfaceKey, surface);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the solid path, a duplicate key included, is logged and the
                // segment fallback is tried. Only when that fallback also yields no surfaces does
                // the Space fail, with an exception that wraps the original.
                LogMessage($"Spatial surface normalization Space {space.Id}: {ex.Message}");
                var fallback = ExtractSurfaceDataFromBoundarySegmentsFallback(
                    hostDocument, space, allSpaces);
                if (fallback.Count == 0)
                    throw new InvalidOperationException(
                        $"Space {space.Id} has no recoverable envelope after {ex.Message}", ex);
                // Each fallback surface carries the failure message, so the export shows that it
                // was not normalized.
                foreach (var surface in fallback)
                    surface.NormalizationIssues.Add("NORMALIZATION_FALLBACK: " + ex.Message);
                return fallback;
            }

            // An empty result after normalization also falls back, so a Space with boundary
            // segments but no usable subfaces still exports something.
            if (surfaceMap.Count == 0)
                return ExtractSurfaceDataFromBoundarySegmentsFallback(hostDocument, space, allSpaces);
            // Each surviving surface passes through FinalizeSurfaceForExport, which adds exposure
            // tags and returns current-version surfaces unchanged otherwise.
            return surfaceMap.Values.Select(FinalizeSurfaceForExport).ToList();
        }

        /// <summary>
        /// Builds a coarse envelope from the Space's boundary curves. Each segment becomes a
        /// full-height strip whose area is the curve length times the Space's unbounded height, and
        /// strips are merged by surface key. No face geometry is read, so orientation comes from
        /// the element and classification receives no face. Any exception is rethrown wrapped with
        /// a BOUNDARY_FALLBACK_FAILED message.
        /// </summary>
        private static List<HvacSurface> ExtractSurfaceDataFromBoundarySegmentsFallback(
            Document hostDocument,
            Space space,
            List<Space> allSpaces)
        {
            var surfaceMap = new Dictionary<string, HvacSurface>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var boundaryOptions = new SpatialElementBoundaryOptions
                {
                    SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
                };
                // No segments, as with an unplaced or unenclosed Space, gives an empty list rather
                // than an error; ExtractSurfaceData's catch treats that as no recoverable
                // envelope.
                var boundarySegments = space.GetBoundarySegments(boundaryOptions);
                if (boundarySegments == null || boundarySegments.Count == 0)
                    return new List<HvacSurface>();
                foreach (var segmentSet in boundarySegments)
                    foreach (var segment in segmentSet)
                    {
                        // SpaceGeometryExtractor.TryResolveBoundaryElement resolves the segment's
                        // element. Segments whose element cannot be resolved are skipped without
                        // recording any observation.
                        if (!SpaceGeometryExtractor.TryResolveBoundaryElement(
                                hostDocument, segment,
                                out var elementDocument,
                                out var boundingElement,
                                out var linkInstance,
                                out var elementId))
                            continue;
                        var surfaceType = DetermineSurfaceType(boundingElement);
                        var orientation = GetSurfaceOrientation(boundingElement, surfaceType);
                        // Area is segment length × unbounded height; a 12 ft segment in a Space 9
                        // ft tall gives 108 ft². A negative height is clamped to 0, which makes
                        // the area 0, and the segment is then skipped.
                        double area = segment.GetCurve().Length *
                            Math.Max(space.UnboundedHeight, 0);
                        if (area <= 0) continue;
                        // Passes null for the face, because this path has no face geometry.
                        var boundaryCondition = ClassifyBoundaryCondition(
                            elementDocument, space, allSpaces, boundingElement, surfaceType, null,
                            out var boundarySource);
                        ResolveSurfaceUValues(
                            boundingElement,
                            elementDocument,
                            surfaceType,
                            out var revitUValueParam,
                            out var revitUValueEstimated,
                            out var resolvedUValue,
                            out var uValueSource,
                            out var layerStack);
                        var openings = ExtractOpeningsFromElement(
                            boundingElement, elementDocument,
                            out var openingIssues);
                        // Computed before marking, so the key can be refreshed if marking a
                        // virtual boundary changes it.
                        var surfaceKey = RoomGeometryMath.BuildSurfaceKey(
                            SpaceGeometryExtractor.ElementKey(boundingElement, linkInstance),
                            surfaceType, orientation, boundaryCondition);
                        var surface = new HvacSurface
                        {
                            SurfaceKey = surfaceKey,
                            BoundaryElementKey = SpaceGeometryExtractor.ElementKey(boundingElement, linkInstance),
                            SurfaceType = surfaceType,
                            Orientation = orientation,
                            Name = boundingElement.Name,
                            AreaFt2 = area,
                            UValue = resolvedUValue,
                            UValueUnit = resolvedUValue.HasValue ? "BTU_H_FT2_F" : "",
                            BoundaryCondition = boundaryCondition,
                            BoundarySource = boundarySource,
                            RevitSurfaceTypeName = DetermineRevitSurfaceTypeName(boundingElement, elementDocument),
                            RevitConstructionName = DetermineRevitConstructionName(boundingElement, elementDocument),
                            RevitElementId = ElementIdToString(elementId),
                            RevitElementUniqueId = boundingElement.UniqueId ?? string.Empty,
                            RevitLinkName = linkInstance?.Name ?? string.Empty,
                            RevitLayerStack = layerStack ?? new List<HvacLayer>(),
                            RevitUValueParam = revitUValueParam,
                            RevitUValueEstimated = revitUValueEstimated,
                            UValueSource = uValueSource,
                            Notes = BuildSurfaceNotes(linkInstance, elementId, boundarySource),
                            Openings = openings ?? new List<HvacOpening>()
                        };
                        surface.NormalizationIssues.AddRange(openingIssues);
                        if (surfaceType == "WALL" &&
                            SpaceGeometryExtractor.IsVirtualBoundary(boundingElement))
                        {
                            RoomEnvelopeNormalizer.MarkVirtualBoundary(surface);
                            // MarkVirtualBoundary may rewrite SurfaceKey, so the merge below uses
                            // the updated key.
                            surfaceKey = surface.SurfaceKey;
                        }
                        // Segments of one element with the same type, orientation and condition
                        // share a key, so their strip areas are summed into a single surface.
                        AddOrMergeSurface(surfaceMap, surfaceKey, surface);
                    }
            }
            catch (Exception ex)
            {
                // The Space id and the inner message are kept in the wrapper, and the original
                // exception stays attached as the inner exception.
                throw new InvalidOperationException(
                    $"BOUNDARY_FALLBACK_FAILED: Space {space.Id} fallback extraction is incomplete: {ex.Message}",
                    ex);
            }
            // Each merged surface passes through FinalizeSurfaceForExport, which adds tags, rounds
            // legacy areas and drops blank openings.
            return surfaceMap.Values.Select(FinalizeSurfaceForExport).ToList();
        }

        /// <summary>
        /// Builds one row per MEP Space in the document, in collector order, and reports progress
        /// after each. The progress window is optional, and every call on it is skipped when it is
        /// null.
        /// </summary>
        internal static List<SpaceReviewItem> CollectSpaceReviewItemsWithProgress(Document doc, ExportProgressWindow progressWindow)
        {
            var spaces = GetAllSpaces(doc);
            if (spaces.Count == 0)
            {
                // With no Spaces, the window shows a status and an empty list is returned, with no
                // determinate bar started.
                progressWindow?.SetStatus("No spaces found", "The active model contains no MEP Spaces.");
                return new List<SpaceReviewItem>();
            }

            // The progress bar is determinate, with one step per Space.
            progressWindow?.BeginDeterminate(spaces.Count, "Collecting MEP spaces...", $"Processing 0 of {spaces.Count} spaces...");

            var items = new List<SpaceReviewItem>(spaces.Count);
            var spaceIndex = 0;
            foreach (var space in spaces)
            {
                // The index is 1-based, so the first three Spaces get detailed parameter dumps in
                // the log, because BuildSpaceReviewItem logs detail for indexes up to 3.
                spaceIndex++;
                var progressLabel = BuildSpaceProgressLabel(space);
                progressWindow?.UpdateProgress(spaceIndex, $"Processing {progressLabel} ({spaceIndex}/{spaces.Count})");
                items.Add(BuildSpaceReviewItem(doc, space, spaceIndex));
            }

            progressWindow?.SetStatus("Review list ready", $"Loaded {items.Count} space(s) for review.");
            return items;
        }

        /// <summary>
        /// Re-reads previously listed Spaces from the model and keeps each row's selection. Rows
        /// whose Space can no longer be found are dropped without notice.
        /// </summary>
        internal static List<SpaceReviewItem> RefreshReviewedSpaces(
            Document doc,
            IEnumerable<SpaceReviewItem> items)
        {
            var refreshed = new List<SpaceReviewItem>();
            foreach (var reviewed in items ?? Enumerable.Empty<SpaceReviewItem>())
            {
                // Resolution prefers the stored UniqueId, so a Space that was deleted and
                // recreated with a new identity does not come back.
                var space = ResolveReviewedSpace(doc, reviewed);
                if (space == null)
                    continue;

                // Index 4 is above the detailed-log threshold of 3 and is not a multiple of 50, so
                // refreshing writes no per-Space debug lines.
                var item = BuildSpaceReviewItem(doc, space, 4);
                item.IsSelected = reviewed.IsSelected;
                refreshed.Add(item);
            }

            return refreshed;
        }

        /// <summary>
        /// Builds the export payload for the selected rows, one HvacSpace each, in selection order.
        /// Every selection must still resolve to a Space with positive area, or nothing is built.
        /// Surface extraction receives every Space in the model, not only the selected ones, and
        /// one NormalizedRoomIdentity and one OpeningGeometryExtractor are shared across the whole
        /// loop.
        /// </summary>
        internal static List<HvacSpace> BuildExportSpacesWithProgress(
            Document doc,
            IEnumerable<SpaceReviewItem> selectedItems,
            ExportProgressWindow progressWindow,
            CeilingCandidateIndex ceilingIndex = null)
        {
            // A null selection is treated as empty, which the check below then rejects.
            var selected = (selectedItems ?? Enumerable.Empty<SpaceReviewItem>()).ToList();
            var spaces = selected
                .Select(item => ResolveReviewedSpace(doc, item))
                .ToList();

            // An empty selection, a row whose Space has vanished, or a Space whose area has
            // dropped to zero or below stops the whole export before any geometry work.
            if (spaces.Count == 0 || spaces.Any(space => space == null || space.Area <= 0))
            {
                throw new InvalidOperationException(
                    "A selected Space is missing or has zero area. Refresh Spaces from Revit " +
                    "and review the selection before exporting.");
            }

            // The full Space list is passed to every surface extraction, for example for boundary
            // classification.
            var allSpaces = GetAllSpaces(doc);
            progressWindow?.BeginDeterminate(spaces.Count, "Building export payload...", "Preparing selected spaces...");

            // One identity capturer serves the whole export, so each Space's normalized references
            // come from the same instance.
            var roomIdentities = new NormalizedRoomIdentity(doc);
            var openingExtractor = new OpeningGeometryExtractor();
            var hvacSpaces = new List<HvacSpace>(spaces.Count);
            var spaceCounter = 0;
            // Room geometry is produced only when ceilingIndex is supplied; when it is null,
            // BuildHvacSpace leaves Geometry null.
            foreach (var space in spaces)
            {
                spaceCounter++;
                var progressLabel = BuildSpaceProgressLabel(space);
                progressWindow?.UpdateProgress(spaceCounter, $"Preparing {progressLabel}");
                hvacSpaces.Add(BuildHvacSpace(doc, space, spaceCounter, allSpaces, ceilingIndex,
                    roomIdentities, openingExtractor));
            }

            progressWindow?.SetStatus("Export payload ready", $"Prepared {hvacSpaces.Count} space(s) for export.");
            LogMessage($"Prepared {hvacSpaces.Count} selected spaces for export.");
            return hvacSpaces;
        }

        /// <summary>
        /// Copies matched room names and numbers onto listed Spaces inside one transaction and
        /// reports how many were updated, unchanged, blocked or missing. The document must be
        /// writable, and only rows marked as rename candidates are considered.
        /// </summary>
        internal static SpaceRenameResult RenameSpacesFromRoomMatches(
            Document doc,
            IEnumerable<SpaceReviewItem> reviewItems,
            ExportProgressWindow progressWindow)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            // The read-only check happens before a transaction is attempted, so nothing is started
            // on a model that cannot be changed.
            if (doc.IsReadOnly) throw new InvalidOperationException("The active Revit model is read-only.");

            // Null rows and rows that are not rename candidates are filtered out, so
            // RequestedCount counts only eligible rows.
            var items = (reviewItems ?? Enumerable.Empty<SpaceReviewItem>())
                .Where(item => item != null && item.IsRenameCandidate)
                .ToList();

            var result = new SpaceRenameResult
            {
                RequestedCount = items.Count
            };

            // With nothing eligible, no transaction is opened and the result holds zero counts.
            if (items.Count == 0)
            {
                progressWindow?.SetStatus("No spaces renamed", "No eligible spaces were selected for renaming.");
                return result;
            }

            progressWindow?.BeginDeterminate(items.Count, "Renaming spaces...", $"Updating 0 of {items.Count} spaces...");

            // All writes share one transaction, so the whole rename is a single undo step in
            // Revit; if an exception escapes, the transaction is disposed without being committed.
            using (var transaction = new Transaction(doc, "Rename spaces from room matches"))
            {
                transaction.Start();

                var updateCount = 0;
                foreach (var item in items)
                {
                    updateCount++;
                    progressWindow?.UpdateProgress(updateCount, $"Updating {item.DisplayLabel} ({updateCount}/{items.Count})");
                    // A Space removed since it was listed counts as missing, not as a failure, and
                    // the loop continues.
                    var space = ResolveReviewedSpace(doc, item);
                    if (space == null)
                    {
                        result.MissingCount++;
                        LogMessage($"Rename skipped: reviewed space '{item.DisplayLabel}' is no longer present with the same stable identity.");
                        continue;
                    }

                    // Name and number are written independently, so a failure on one does not
                    // prevent an attempt on the other.
                    var nameOutcome = SetBuiltInStringParameter(
                        space,
                        BuiltInParameter.ROOM_NAME,
                        item.MatchedRoomName);

                    var numberOutcome = SetBuiltInStringParameter(
                        space,
                        BuiltInParameter.ROOM_NUMBER,
                        item.MatchedRoomNumber);

                    // Any update counts as Updated. Name Unchanged with number Unchanged or
                    // without a target counts as no change, and every other mix is Blocked. For
                    // example, name NoTargetValue with number Unchanged is Blocked, while name
                    // Unchanged with number NoTargetValue is no change.
                    if (nameOutcome == ParameterWriteOutcome.Updated ||
                        numberOutcome == ParameterWriteOutcome.Updated)
                    {
                        result.UpdatedCount++;
                    }
                    else if (nameOutcome == ParameterWriteOutcome.Unchanged &&
                        (numberOutcome == ParameterWriteOutcome.Unchanged ||
                         numberOutcome == ParameterWriteOutcome.NoTargetValue))
                    {
                        result.NoChangeCount++;
                    }
                    else
                    {
                        // Blocked rows are logged with both outcomes, so the log shows which
                        // parameter stopped the rename.
                        result.BlockedCount++;
                        LogMessage($"Rename blocked for '{item.DisplayLabel}': name={nameOutcome}, number={numberOutcome}.");
                    }
                }

                // Commit runs even when every row was missing or blocked; such a transaction
                // simply carries no changes.
                transaction.Commit();
            }

            progressWindow?.SetStatus("Rename complete", result.Summary);
            // The same summary text goes to the progress window and to the log.
            LogMessage("Rename result: " + result.Summary);

            return result;
        }

        /// <summary>
        /// Deletes only those listed Spaces whose area is still zero or below at the moment of
        /// deletion.
        /// </summary>
        internal static int DeleteZeroAreaSpaces(
            Document doc,
            IEnumerable<SpaceReviewItem> reviewItems,
            ExportProgressWindow progressWindow)
        {
            return DeleteSpaces(doc, reviewItems, progressWindow, true);
        }

        /// <summary>
        /// Deletes every listed Space that still exists, whatever its area.
        /// </summary>
        internal static int DeleteReviewedSpaces(
            Document doc,
            IEnumerable<SpaceReviewItem> reviewItems,
            ExportProgressWindow progressWindow)
        {
            return DeleteSpaces(doc, reviewItems, progressWindow, false);
        }


        /// <summary>
        /// Keeps the Space row list consistent after a ribbon command changes Spaces. Rows for the
        /// changed ids are rebuilt from the model, or dropped if the id no longer holds a Space,
        /// and each rebuilt row keeps its previous selection. The open window for this document is
        /// updated if there is one; otherwise the cached snapshot is used, and nothing happens if
        /// neither exists. The result is saved to the cache in both cases.
        /// </summary>
        internal static void RefreshSpaceReviewAfterRibbonChange(
            Document doc,
            IEnumerable<ElementId> changedIds)
        {
            // Same key format Execute passes to MainWindow, so the window and the cache refer to
            // one snapshot per document.
            var snapshotKey = doc.PathName + "|" + doc.ProjectInformation.UniqueId;
            // The window's data counts only if the window is loaded and was opened for this same
            // document.
            var isWindowOpen = _exportWindow?.IsLoaded == true && Equals(_exportDocument, doc);
            List<SpaceReviewItem> items;
            if (isWindowOpen)
            {
                // An open window that has not loaded a row list yet is left alone, and the cache
                // is not touched either.
                if (!_exportWindow.HasSpaceReview)
                    return;
                // Rows are copied into a new list, so the window's own collection is not changed
                // until ApplyRibbonSpaceReviewChanges.
                items = _exportWindow.ReviewItems.ToList();
            }
            else if (!SpaceReviewCache.TryLoad(snapshotKey, out items, out var loadedAt))
                return;

            // Element ids are compared as longs, and invalid ids become 0.
            var ids = changedIds.Select(ElementIdToLong).ToHashSet();
            // Previous rows for the changed ids are keyed by UniqueId; if two rows share a
            // UniqueId, the first one's selection is kept.
            var previousByUnique = items
                .Where(item => ids.Contains(item.SpaceElementId))
                .GroupBy(item => item.SpaceUniqueId ?? "")
                .ToDictionary(group => group.Key, group => group.First());
            // Rows that did not change keep their order, and rebuilt rows are appended at the end.
            var updated = items.Where(item => !ids.Contains(item.SpaceElementId)).ToList();
            foreach (var id in ids)
            {
                // A changed id that now resolves to nothing or to a non-Space element just removes
                // the old row, which is how deletions leave the list.
                if (!(doc.GetElement(new ElementId(id)) is Space space))
                    continue;
                // Index 4 keeps the rebuild out of the detailed debug log.
                var refreshed = BuildSpaceReviewItem(doc, space, 4);
                // A Space with no previous row keeps the default selection from
                // BuildSpaceReviewItem, which selects it only when its area is positive.
                if (previousByUnique.TryGetValue(space.UniqueId, out var previous))
                    refreshed.IsSelected = previous.IsSelected;
                updated.Add(refreshed);
            }
            if (isWindowOpen)
                _exportWindow.ApplyRibbonSpaceReviewChanges(updated);
            // Saved even when the window was updated, so a window opened later for this document
            // starts from the same list.
            SpaceReviewCache.Save(snapshotKey, updated);
        }

        /// <summary>
        /// Shared deletion path. It resolves rows to Spaces, optionally keeps only non-positive
        /// areas, removes duplicates by element id, deletes them in one named transaction and
        /// checks that each UniqueId is gone before committing. Any failure rolls the transaction
        /// back and rethrows, so either every chosen Space is removed or none is.
        /// </summary>
        private static int DeleteSpaces(
            Document doc,
            IEnumerable<SpaceReviewItem> reviewItems,
            ExportProgressWindow progressWindow,
            bool requireZeroArea)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (doc.IsReadOnly) throw new InvalidOperationException("The active Revit model is read-only.");

            // The zero-area test uses Math.Ceiling, so 0.0001 ft² rounds up to 1 and the Space is
            // kept, while 0 or -0.5 (whose ceiling is -0) counts as zero. Duplicate rows for one
            // element collapse to the first.
            var spaces = (reviewItems ?? Enumerable.Empty<SpaceReviewItem>())
                .Where(item => item != null)
                .Select(item => ResolveReviewedSpace(doc, item))
                .Where(space => space != null && (!requireZeroArea || Math.Ceiling(space.Area) <= 0))
                .GroupBy(space => ElementIdToLong(space.Id))
                .Select(group => group.First())
                .ToList();

            // With nothing to delete, no transaction is opened and 0 is returned after a status
            // explaining why.
            if (spaces.Count == 0)
            {
                progressWindow?.SetStatus(
                    "No spaces deleted",
                    requireZeroArea
                        ? "Every reviewed Space was missing or no longer had zero area."
                        : "Every reviewed Space was missing from the active Revit model.");
                return 0;
            }

            // UniqueIds are captured before deletion because they are needed afterwards to confirm
            // that each element is really gone.
            var removedIds = spaces.Select(space => space.UniqueId).ToList();
            progressWindow?.BeginDeterminate(
                spaces.Count,
                requireZeroArea ? "Deleting zero-area spaces..." : "Deleting selected MEP spaces...",
                $"Deleting 0 of {spaces.Count} spaces...");

            int deletedCount = 0;
            // The selected-Spaces transaction name comes from DeleteSelectedSpacesCommand, so both
            // callers label the undo entry the same way.
            var transactionName = requireZeroArea
                ? "Delete zero-area MEP spaces from BrariVia"
                : DeleteSelectedSpacesCommand.TransactionName;
            using (var transaction = new Transaction(doc, transactionName))
            {
                transaction.Start();
                // Everything from the first Delete to Commit is inside the try, so any exception
                // reaches the rollback below.
                try
                {
                    int deleteCount = 0;
                    foreach (var space in spaces)
                    {
                        deleteCount++;
                        progressWindow?.UpdateProgress(deleteCount, $"Deleting {BuildSpaceProgressLabel(space)} ({deleteCount}/{spaces.Count})");
                        doc.Delete(space.Id);
                        deletedCount++;
                    }

                    // A UniqueId that still resolves after Delete means Revit kept the element;
                    // throwing here sends control to the rollback in the catch.
                    if (removedIds.Any(id => doc.GetElement(id) != null))
                        throw new InvalidOperationException("Revit did not completely remove every selected Space. The deletion was rolled back.");

                    // Commit can return a status other than Committed instead of throwing, and
                    // that status is turned into an exception for the caller.
                    if (transaction.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not commit the space deletion. Resolve any model or worksharing errors and try again.");
                }
                catch
                {
                    // Rolls back only while the transaction is still started; once Commit has
                    // ended it, rethrowing is all that remains.
                    if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                    throw;
                }
            }

            // Reached only after a successful commit, so deletedCount equals the number of Spaces
            // removed.
            progressWindow?.SetStatus(
                "Cleanup complete",
                requireZeroArea
                    ? $"Deleted {deletedCount} zero-area Space(s)."
                    : $"Deleted {deletedCount} selected MEP Space(s).");
            LogMessage(requireZeroArea
                ? $"Deleted {deletedCount} zero-area Spaces after confirmation."
                : $"Deleted {deletedCount} selected MEP Spaces after confirmation.");

            return deletedCount;
        }

        /// <summary>
        /// Every Space instance in the document, placed or not, excluding element types, in
        /// collector order.
        /// </summary>
        private static List<Space> GetAllSpaces(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_MEPSpaces)
                .WhereElementIsNotElementType()
                .Cast<Space>()
                .ToList();
        }

        /// <summary>
        /// Label for progress text: "number - name" when both exist, such as "101 - Office",
        /// otherwise whichever one is present, otherwise "Unnamed Space".
        /// </summary>
        private static string BuildSpaceProgressLabel(Space space)
        {
            var roomName = space.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString();
            var roomNumber = space.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString();
            if (!string.IsNullOrWhiteSpace(roomNumber) && !string.IsNullOrWhiteSpace(roomName))
            {
                return $"{roomNumber} - {roomName}";
            }

            if (!string.IsNullOrWhiteSpace(roomNumber))
            {
                return roomNumber;
            }

            if (!string.IsNullOrWhiteSpace(roomName))
            {
                return roomName;
            }

            return "Unnamed Space";
        }

        /// <summary>
        /// Snapshot of one Space for the row list: identity, level, zone, current name and number,
        /// rounded area and volume, derived height, the room match, and whether name and number can
        /// be written. Spaces with zero or negative area start unselected and flagged.
        /// </summary>
        private static SpaceReviewItem BuildSpaceReviewItem(
            Document doc,
            Space space,
            int spaceIndex)
        {
            var spaceName = GetSpaceName(space);
            var spaceNumber = GetSpaceDisplayNumber(space);
            // Only indexes up to 3 get the full parameter dump, which keeps the log small on large
            // models.
            var detailedLog = spaceIndex <= 3;

            LogSpaceDebugInfo(space, spaceIndex, detailedLog);

            RoomMatchInfo roomMatch = FindRoomMatch(doc, space, detailedLog);
            var level = doc.GetElement(space.LevelId) as Level;
            var rawArea = space.Area;
            var rawVolume = space.Volume;
            // Height uses the unrounded area and volume, so rounding does not distort the
            // quotient.
            var measuredHeight = CalculateSpaceHeight(rawArea, rawVolume, space.UnboundedHeight);

            // LevelElementId falls back to the Space's LevelId when that id does not load as a
            // Level, so the row still records the level reference.
            return new SpaceReviewItem
            {
                SpaceElementId = ElementIdToLong(space.Id),
                SpaceUniqueId = space.UniqueId ?? string.Empty,
                LevelElementId = ElementIdToLong(level?.Id ?? space.LevelId),
                LevelName = level?.Name ?? string.Empty,
                ZoneName = space.Zone?.Name ?? "Not in a zone",
                CurrentSpaceName = spaceName,
                CurrentSpaceNumber = spaceNumber,
                InternalNumber = space.Number ?? string.Empty,
                Area = RoundSpaceMeasurement(rawArea),
                Volume = RoundSpaceMeasurement(rawVolume),
                Height = measuredHeight,
                RoomMatch = roomMatch,
                IsDefaultName = IsDefaultSpaceName(spaceName),
                HasZeroArea = rawArea <= 0,
                CanRenameNameParameter = CanWriteBuiltInStringParameter(space, BuiltInParameter.ROOM_NAME),
                CanRenameNumberParameter = CanWriteBuiltInStringParameter(space, BuiltInParameter.ROOM_NUMBER),
                IsSelected = rawArea > 0d
            };
        }

        /// <summary>
        /// Height in feet from volume ÷ area, rounded to two places; 1000 ft³ over 100 ft² gives
        /// 10.0. When either input is zero, negative or non-finite, the Space's unbounded height is
        /// used instead, for example 9.5 ft for a zero-area Space, and 0 when that is not positive
        /// either.
        /// </summary>
        internal static double CalculateSpaceHeight(
            double areaFt2,
            double volumeFt3,
            double fallbackUnboundedHeightFt)
        {
            // Both inputs must be finite and positive before dividing, which rules out division by
            // zero and negative heights.
            if (IsFinitePositive(areaFt2) && IsFinitePositive(volumeFt3))
            {
                var computedHeight = volumeFt3 / areaFt2;
                if (IsFinitePositive(computedHeight))
                    return RoundSpaceMeasurement(computedHeight);
            }

            // Spaces can lack a reliable volume, especially while area is zero.
            // In that case retain Revit's own unbounded height instead of blanking it.
            return IsFinitePositive(fallbackUnboundedHeightFt)
                ? RoundSpaceMeasurement(fallbackUnboundedHeightFt)
                : 0d;
        }

        /// <summary>
        /// Rejects NaN, both infinities, zero and negative values.
        /// </summary>
        private static bool IsFinitePositive(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0d;
        }

        /// <summary>
        /// Rounds to two decimals with midpoints away from zero, so 12.125 becomes 12.13 rather
        /// than 12.12; NaN and infinities become 0.
        /// </summary>
        private static double RoundSpaceMeasurement(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return 0d;

            return Math.Round(
                value,
                2,
                MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Assembles one export record: measurements, a number chosen from Space and matched-room
        /// data, phase and department names, exported surfaces, an identity block and a sync
        /// status. Room geometry and boundary diagnostics are built only when ceilingIndex is
        /// given; without it, unresolved room faces are flagged on every exported surface instead.
        /// An OpeningGeometryExtractor is created when none is passed.
        /// </summary>
        private static HvacSpace BuildHvacSpace(
            Document doc,
            Space space,
            int spaceIndex,
            List<Space> allSpaces,
            CeilingCandidateIndex ceilingIndex,
            NormalizedRoomIdentity roomIdentities,
            OpeningGeometryExtractor openingExtractor = null)
        {
            var rawArea = space.Area;
            var rawVolume = space.Volume;

            // Stored area and volume are rounded copies, while height and sync status are computed
            // from the raw values.
            var area = RoundSpaceMeasurement(rawArea);
            var volume = RoundSpaceMeasurement(rawVolume);
            var height = CalculateSpaceHeight(rawArea, rawVolume, space.UnboundedHeight);

            // Determine if we need detailed logging
            var detailedLog = spaceIndex <= 3;

            LogSpaceDebugInfo(space, spaceIndex, detailedLog);

            // Get the space number
            string internalSpaceNumber = space.Number;                 // internal

            // Start with the displayed space number, but allow room data to win later
            string displayedNumber = GetSpaceDisplayNumber(space);
            // Number precedence: the displayed Space number first, replaced by the matched room
            // number when the match has one, and the internal Space.Number only when the result is
            // still blank.
            string targetNumber = displayedNumber;

            RoomMatchInfo roomMatch = FindRoomMatch(doc, space, detailedLog);

            if (roomMatch != null && roomMatch.HasMatch && !string.IsNullOrWhiteSpace(roomMatch.RoomNumber))
            {
                targetNumber = roomMatch.RoomNumber;
            }

            if (string.IsNullOrWhiteSpace(targetNumber))
            {
                targetNumber = internalSpaceNumber;
            }

            LogMessage($"  FINAL: number='{targetNumber}', internal_number='{internalSpaceNumber}'");

            List<HvacSurface> surfaces;
            List<MissingBoundaryObservation> missingRoomFaces;
            // missingRoomFaces collects the boundary observations made during extraction, even
            // when the surfaces came from a fallback.
            surfaces = ExtractSurfaceData(doc, space, allSpaces,
                openingExtractor ?? new OpeningGeometryExtractor(),
                out missingRoomFaces);

            var exportedSurfaces = surfaces;
            var rawSurfaceCount = exportedSurfaces?.Count ?? 0;
            // ShouldExportSurface decides which surfaces stay. The unfiltered list is kept in
            // surfaces because geometry extraction receives both lists.
            if (rawSurfaceCount > 0)
            {
                exportedSurfaces = exportedSurfaces.Where(IsExposedSurfaceBoundary).ToList();
            }

            // A Space with no exported surface is still returned, with only a warning in the log.
            if (exportedSurfaces == null || exportedSurfaces.Count == 0)
            {
                LogMessage($"  WARNING: No surfaces extracted for space '{space.Number} - {space.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()}'.");
            }
            else if (detailedLog)
            {
                LogMessage($"  Extracted {exportedSurfaces.Count} surfaces for this space (raw: {rawSurfaceCount}).");
            }

            // Get level information
            var level = doc.GetElement(space.LevelId) as Level;
            var resolvedSpaceName = GetSpaceName(space);
            var spacePhaseName = GetElementParameterName(doc, space, BuiltInParameter.ROOM_PHASE);
            var spaceCreatedPhaseName = GetElementParameterName(doc, space, BuiltInParameter.ROOM_PHASE_ON);
            var spaceDemolishedPhaseName = GetElementParameterName(doc, space, BuiltInParameter.ROOM_PHASE_OFF);
            // Department prefers the matched room's value and falls back to the Space's own
            // parameter; department_source below records which one was used.
            var spaceDepartment = roomMatch?.Department;
            if (string.IsNullOrWhiteSpace(spaceDepartment))
            {
                spaceDepartment = space.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT)?.AsString() ?? string.Empty;
            }

            HvacSpaceGeometry hvacSpaceGeometry = null;
            if (ceilingIndex != null)
            {
                try
                {
                    // Any geometry failure stops the whole export with an exception naming the
                    // Space, rather than exporting that Space without geometry.
                    hvacSpaceGeometry = SpaceGeometryExtractor.Extract(
                        doc,
                        space,
                        height,
                        surfaces,
                        exportedSurfaces,
                        ceilingIndex);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Room geometry failed for Space {space.Id} ({internalSpaceNumber}): {ex.Message}",
                        ex);
                }
                // Warnings are derived from the geometry, the missing-face observations and the
                // unfiltered surface list.
                hvacSpaceGeometry.Warnings.AddRange(
                    RoomEnvelopeNormalizer.MissingBoundaryWarnings(
                        hvacSpaceGeometry,
                        missingRoomFaces,
                        surfaces));
                // Diagnostics are attached with version 1 only when there is at least one, while
                // PreserveUnavailableDiagnosticWarning runs in either case.
                var diagnostics = RoomEnvelopeNormalizer.BuildBoundaryDiagnostics(missingRoomFaces);
                RoomEnvelopeNormalizer.PreserveUnavailableDiagnosticWarning(hvacSpaceGeometry, diagnostics);
                if (diagnostics.Count > 0)
                {
                    hvacSpaceGeometry.BoundaryDiagnosticsVersion = 1;
                    hvacSpaceGeometry.BoundaryDiagnostics = diagnostics;
                }
            }
            else if (missingRoomFaces.Count > 0)
            {
                // Without room geometry there is nowhere to attach diagnostics, so every exported
                // surface carries the unresolved-source issue instead.
                foreach (var surface in exportedSurfaces)
                    surface.NormalizationIssues.Add(
                        "UNRESOLVED_BOUNDARY_SOURCE: A room face lacks provenance; export room geometry to review its scope before calculating.");
            }

            // In the identity block, space_number is the internal Space.Number while Number holds
            // the chosen display number; room_match_source is "none" when there is no match
            // object.
            return new HvacSpace
            {
                Geometry = hvacSpaceGeometry,
                SpaceElementId = ElementIdToString(space.Id),
                SpaceUniqueId = space.UniqueId ?? string.Empty,
                LevelElementId = ElementIdToString(level?.Id ?? space.LevelId),
                LevelName = level?.Name ?? string.Empty,
                PhaseName = spacePhaseName,
                CreatedPhaseName = spaceCreatedPhaseName,
                DemolishedPhaseName = spaceDemolishedPhaseName,
                Department = spaceDepartment ?? string.Empty,
                IdentitySource = new Dictionary<string, object>
                {
                    ["normalized_references"] = roomIdentities.Capture(space),
                    ["space_name"] = resolvedSpaceName,
                    ["space_number"] = internalSpaceNumber,
                    ["associated_room_name"] = space.get_Parameter(
                        BuiltInParameter.ROOM_ASSOCIATED_ROOM_NAME)?.AsString() ?? "",
                    ["associated_room_number"] = space.get_Parameter(
                        BuiltInParameter.ROOM_ASSOCIATED_ROOM_NUMBER)?.AsString() ?? "",
                    ["room_match_source"] = roomMatch?.MatchSource ?? "none",
                    ["room_document"] = roomMatch?.LinkName ?? "",
                    ["level_element_id"] = ElementIdToString(space.LevelId),
                    ["level_name"] = level?.Name ?? "",
                    ["department_source"] = string.IsNullOrWhiteSpace(roomMatch?.Department)
                        ? "space_parameter" : "native_room"
                },
                SyncStatus = DetermineRevitSyncStatus(
                    space,
                    resolvedSpaceName,
                    targetNumber,
                    rawArea,
                    rawVolume,
                    spaceDemolishedPhaseName),

                Name = resolvedSpaceName ?? string.Empty,
                Number = targetNumber ?? string.Empty,
                InternalNumber = internalSpaceNumber ?? string.Empty,
                Area = area,
                Volume = volume,
                Height = height,
                ZoneName = space.Zone?.Name ?? "Not in a zone",
                Surfaces = exportedSurfaces
            };
        }

        /// <summary>
        /// Logs one Space. Detailed indexes get a header plus every parameter with its value read
        /// by storage type; other indexes log only a progress line at each multiple of 50, such as
        /// 50 or 100.
        /// </summary>
        private static void LogSpaceDebugInfo(Space space, int spaceIndex, bool detailedLog)
        {
            if (detailedLog)
            {
                LogMessage($"\n--- Processing Space #{spaceIndex}: {GetSpaceName(space)} ---");
                LogMessage($"  Space.Number property: '{space.Number}'");
                LogMessage($"  Space.Id: {ElementIdToString(space.Id)}");

                // Log all parameters for debugging
                LogMessage($"  All Space Parameters:");
                // A parameter whose value cannot be read is skipped by the empty catch, so one bad
                // parameter does not cut the dump short.
                foreach (Parameter param in space.Parameters)
                {
                    try
                    {
                        string value = "";
                        if (param.StorageType == StorageType.String)
                            value = param.AsString() ?? "(null)";
                        else if (param.StorageType == StorageType.Double)
                            value = param.AsDouble().ToString(CultureInfo.InvariantCulture);
                        else if (param.StorageType == StorageType.Integer)
                            value = param.AsInteger().ToString(CultureInfo.InvariantCulture);
                        else if (param.StorageType == StorageType.ElementId)
                            value = param.AsElementId().ToString();
                        LogMessage($"    {param.Definition.Name}: '{value}' (BuiltInParameter: {ElementIdToString(param.Id)})");
                    }
                    catch { }
                }
            }
            else if (spaceIndex % 50 == 0)
            {
                // Just log progress for efficiency
                LogMessage($"Processed {spaceIndex} spaces...");
            }
        }

        /// <summary>
        /// Combines the Space's associated-room parameters with the native Room reported for the
        /// Space into one RoomMatchInfo through AssociatedRoomIdentity.Resolve. LinkName carries
        /// the room document's title when that Room belongs to a different Document than the host.
        /// </summary>
        private static RoomMatchInfo FindRoomMatch(Document doc, Space space, bool detailedLog)
        {
            var spaceRoomName = space.get_Parameter(BuiltInParameter.ROOM_ASSOCIATED_ROOM_NAME)?.AsString();
            var spaceRoomNumber = space.get_Parameter(BuiltInParameter.ROOM_ASSOCIATED_ROOM_NUMBER)?.AsString();
            Room associatedRoom = null;

            // Reading Space.Room can throw; the failure is logged and resolution continues with
            // the parameter values and empty room values.
            try { associatedRoom = space.Room; }
            catch (Exception ex)
            {
                LogMessage($"Space {ElementIdToString(space.Id)}: native Room unavailable: {ex.Message}");
            }

            // Resolve chooses among the Space parameters and the native room's values, and its
            // Source is reported as MatchSource.
            var identity = AssociatedRoomIdentity.Resolve(
                spaceRoomName,
                spaceRoomNumber,
                GetRoomName(associatedRoom),
                GetRoomNumber(associatedRoom),
                GetRoomDepartment(associatedRoom));

            return new RoomMatchInfo
            {
                RoomName = identity.Name,
                RoomNumber = identity.Number,
                Department = identity.Department,
                MatchSource = identity.Source,
                LinkName = associatedRoom != null && !ReferenceEquals(associatedRoom.Document, doc)
                    ? associatedRoom.Document.Title : string.Empty
            };
        }

        private static string GetSpaceName(Space space)
        {
            return space?.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? string.Empty;
        }

        /// <summary>
        /// Uses the ROOM_NUMBER parameter first, the Space.Number property when that is blank, and
        /// an empty string when the Space is null.
        /// </summary>
        private static string GetSpaceDisplayNumber(Space space)
        {
            var roomNumber = space?.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString();
            if (!string.IsNullOrWhiteSpace(roomNumber))
            {
                return roomNumber;
            }

            return space?.Number ?? string.Empty;
        }

        /// <summary>
        /// Room name, number and department below are read the same way: empty for a null room or
        /// for a parameter that has no value.
        /// </summary>
        private static string GetRoomName(Room room)
        {
            if (room == null)
            {
                return string.Empty;
            }

            var nameParam = room.get_Parameter(BuiltInParameter.ROOM_NAME);
            if (nameParam != null && nameParam.HasValue)
            {
                return nameParam.AsString();
            }

            return string.Empty;
        }

        private static string GetRoomNumber(Room room)
        {
            if (room == null)
            {
                return string.Empty;
            }

            var numberParam = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
            if (numberParam != null && numberParam.HasValue)
            {
                return numberParam.AsString();
            }

            return string.Empty;
        }

        private static string GetRoomDepartment(Room room)
        {
            if (room == null)
            {
                return string.Empty;
            }

            var param = room.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT);
            if (param != null && param.HasValue)
            {
                return param.AsString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns text for a parameter. For ElementId storage it gives the referenced element's
        /// name, such as the phase name for ROOM_PHASE, or the value string; otherwise the string
        /// value or value string. It is empty when the parameter is missing or the id is invalid.
        /// </summary>
        private static string GetElementParameterName(Document doc, Element element, BuiltInParameter parameterId)
        {
            var parameter = element?.get_Parameter(parameterId);
            if (parameter == null)
            {
                return string.Empty;
            }

            if (parameter.StorageType == StorageType.ElementId)
            {
                var elementId = parameter.AsElementId();
                if (elementId != null && elementId != ElementId.InvalidElementId)
                {
                    var referencedElement = doc?.GetElement(elementId);
                    return referencedElement?.Name ?? parameter.AsValueString() ?? string.Empty;
                }

                return string.Empty;
            }

            return parameter.AsString() ?? parameter.AsValueString() ?? string.Empty;
        }

        /// <summary>
        /// Status checks run in a fixed order and the first match wins: demolished phase, no
        /// location, non-positive area or volume, blank name or number, otherwise ACTIVE. A
        /// demolished Space with zero area therefore reports DEMOLISHED, not NOT_ENCLOSED.
        /// </summary>
        private static string DetermineRevitSyncStatus(
            Space space,
            string name,
            string number,
            double rawArea,
            double rawVolume,
            string demolishedPhaseName)
        {
            if (!string.IsNullOrWhiteSpace(demolishedPhaseName))
            {
                return "DEMOLISHED";
            }

            if (space?.Location == null)
            {
                return "UNPLACED";
            }

            if (rawArea <= 0 || rawVolume <= 0)
            {
                return "NOT_ENCLOSED";
            }

            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(number))
            {
                return "INVALID";
            }

            return "ACTIVE";
        }

        /// <summary>
        /// Blank text, "space" or "unnamed space" after trimming, ignoring case, counts as a
        /// default name; " Space " is default, "Space 2" is not.
        /// </summary>
        internal static bool IsDefaultSpaceName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            var normalized = value.Trim();
            return normalized.Equals("space", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("unnamed space", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Converts through ElementIdToString and parses the text. Invalid ids and text that does
        /// not parse as an integer both give 0, which callers treat as no id.
        /// </summary>
        internal static long ElementIdToLong(ElementId elementId)
        {
            if (elementId == null || elementId == ElementId.InvalidElementId)
            {
                return 0L;
            }

            var idText = ElementIdToString(elementId);

            return long.TryParse(idText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idValue)
                ? idValue
                : 0L;
        }

        /// <summary>
        /// Writable means present, not read-only and stored as a string.
        /// </summary>
        private static bool CanWriteBuiltInStringParameter(Element element, BuiltInParameter builtInParameter)
        {
            var parameter = element?.get_Parameter(builtInParameter);
            return parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.String;
        }

        /// <summary>
        /// Result of one parameter write; RenameSpacesFromRoomMatches maps combinations of these
        /// values to its counts.
        /// </summary>
        private enum ParameterWriteOutcome
        {
            Updated,
            Unchanged,
            NoTargetValue,
            MissingOrReadOnly,
            Failed
        }

        /// <summary>
        /// Writes a trimmed string to a built-in parameter and reports the outcome without
        /// throwing.
        /// </summary>
        private static ParameterWriteOutcome SetBuiltInStringParameter(Element element, BuiltInParameter builtInParameter, string value)
        {
            // A blank target value is never written, so an empty room number never clears an
            // existing Space number.
            if (element == null || string.IsNullOrWhiteSpace(value))
                return ParameterWriteOutcome.NoTargetValue;

            var parameter = element.get_Parameter(builtInParameter);
            // A missing, read-only or non-string parameter is reported before any comparison or
            // write.
            if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String)
                return ParameterWriteOutcome.MissingOrReadOnly;

            // The comparison is trimmed and ignores case, so changing "office" to "Office" counts
            // as unchanged and is not written.
            if (string.Equals((parameter.AsString() ?? string.Empty).Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase))
                return ParameterWriteOutcome.Unchanged;

            try
            {
                // Set returning false is reported as Failed; an exception is logged and also
                // reported as Failed.
                return parameter.Set(value.Trim())
                    ? ParameterWriteOutcome.Updated
                    : ParameterWriteOutcome.Failed;
            }
            catch (Exception ex)
            {
                LogMessage($"Failed to set {builtInParameter} on element {ElementIdToString(element.Id)}: {ex.Message}");
                return ParameterWriteOutcome.Failed;
            }
        }

        /// <summary>
        /// The UniqueId wins whenever the row has one: if it no longer resolves, the result is null
        /// even when the numeric id would still find a Space. The numeric id is used only for rows
        /// without a UniqueId and with a positive id.
        /// </summary>
        private static Space ResolveReviewedSpace(Document doc, SpaceReviewItem item)
        {
            if (doc == null || item == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(item.SpaceUniqueId))
            {
                return doc.GetElement(item.SpaceUniqueId) as Space;
            }

            if (item.SpaceElementId <= 0L)
            {
                return null;
            }

            return doc.GetElement(new ElementId(item.SpaceElementId)) as Space;
        }

        /// <summary>
        /// Finds the element behind a boundary subface. Its SpatialBoundaryElement is read through
        /// reflection for host, linked, link-instance and direct ids. Three candidate builders
        /// (linked element in its link document, host element, then the direct id or the boundary
        /// object itself when it is an ElementId) go to BoundarySourceSelector.Select, together
        /// with whether a linked id exists and a test for link-instance elements. The outputs start
        /// at the host document and an invalid id and change only when a candidate is selected.
        /// </summary>
        internal static bool TryResolveBoundaryElement(
            Document hostDocument,
            SpatialElementBoundarySubface subface,
            out Document elementDocument,
            out Element boundingElement,
            out RevitLinkInstance linkInstance,
            out ElementId elementId)
        {
            // Outputs are set before any check, so every false return leaves them in this known
            // state.
            elementDocument = hostDocument;
            boundingElement = null;
            linkInstance = null;
            elementId = ElementId.InvalidElementId;

            if (subface == null)
            {
                return false;
            }

            // Read through reflection, so a subface without this property yields null and the
            // method returns false.
            var spatialBoundaryElement = GetPropertyValue(subface, "SpatialBoundaryElement");
            if (spatialBoundaryElement == null)
            {
                return false;
            }

            var hostElementId = GetElementIdProperty(spatialBoundaryElement, "HostElementId");
            var linkedElementId = GetElementIdProperty(spatialBoundaryElement, "LinkedElementId");
            var linkInstanceId = GetElementIdProperty(spatialBoundaryElement, "LinkInstanceId");
            var directElementId = GetElementIdProperty(spatialBoundaryElement, "ElementId");

            // When no separate link-instance id is present but a host id is, the host id is used
            // as the link-instance id for the linked candidate.
            if (!IsValidElementId(linkInstanceId) && IsValidElementId(hostElementId))
            {
                linkInstanceId = hostElementId;
            }

            // Each candidate is built lazily inside its lambda, so document lookups happen only
            // for the candidates the selector asks for.
            var selectedSource = BoundarySourceSelector.Select(
                IsValidElementId(linkedElementId),
                () =>
                {
                    var instance = IsValidElementId(linkInstanceId)
                        ? hostDocument.GetElement(linkInstanceId) as RevitLinkInstance
                        : null;
                    // The linked candidate exists only if the link instance resolves, its document
                    // is loaded and the linked id resolves in that document; otherwise the builder
                    // returns null.
                    var document = instance?.GetLinkDocument();
                    var linkedElement = document?.GetElement(linkedElementId);
                    return linkedElement == null
                        ? null
                        : new BoundarySourceCandidate(document, linkedElement, instance, linkedElementId);
                },
                () =>
                {
                    var hostElement = IsValidElementId(hostElementId)
                        ? hostDocument.GetElement(hostElementId)
                        : null;
                    return hostElement == null
                        ? null
                        : new BoundarySourceCandidate(hostDocument, hostElement, null, hostElementId);
                },
                () =>
                {
                    // Prefers the direct ElementId property; if that is invalid, the boundary
                    // object itself is used when it is an ElementId.
                    var candidateId = IsValidElementId(directElementId)
                        ? directElementId
                        : spatialBoundaryElement as ElementId;
                    var element = IsValidElementId(candidateId)
                        ? hostDocument.GetElement(candidateId)
                        : null;
                    return element == null
                        ? null
                        : new BoundarySourceCandidate(hostDocument, element, null, candidateId);
                },
                candidate => candidate.Element is RevitLinkInstance);

            // With no candidate selected, the outputs keep their initial values and the method
            // returns false.
            if (selectedSource == null)
            {
                return false;
            }

            elementDocument = selectedSource.Document;
            boundingElement = selectedSource.Element;
            linkInstance = selectedSource.Link;
            elementId = selectedSource.Id;
            return true;
        }

        /// <summary>
        /// Lists the raw ids behind an unresolved subface for the missing-boundary observation.
        /// </summary>
        private static string DescribeUnresolvedBoundaryIds(
            SpatialElementBoundarySubface subface)
        {
            // Turns invalid or absent ids into null, so only meaningful ids reach the description.
            long? Id(ElementId id) => IsValidElementId(id) ? id.Value : null;
            var boundary = GetPropertyValue(subface, "SpatialBoundaryElement");
            var directId = GetElementIdProperty(boundary, "ElementId")
                ?? boundary as ElementId;
            return BoundarySourceSelector.DescribeUnresolvedIds(
                Id(GetElementIdProperty(boundary, "HostElementId")),
                Id(GetElementIdProperty(boundary, "LinkInstanceId")),
                Id(GetElementIdProperty(boundary, "LinkedElementId")),
                Id(directId));
        }

        /// <summary>
        /// Immutable bundle of a resolved element, the document that owns it, the link instance
        /// when linked, and the id it was found by.
        /// </summary>
        private sealed class BoundarySourceCandidate
        {
            public Document Document { get; }
            public Element Element { get; }
            public RevitLinkInstance Link { get; }
            public ElementId Id { get; }

            public BoundarySourceCandidate(
                Document document,
                Element element,
                RevitLinkInstance link,
                ElementId id)
            {
                Document = document;
                Element = element;
                Link = link;
                Id = id;
            }
        }

        private static bool IsValidElementId(ElementId elementId)
        {
            return elementId != null && elementId != ElementId.InvalidElementId;
        }

        /// <summary>
        /// Reads a public instance property by name through reflection. A null source, a blank
        /// name, a missing property or a getter that throws all give null.
        /// </summary>
        private static object GetPropertyValue(object source, string propertyName)
        {
            if (source == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            var property = source.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null)
            {
                return null;
            }

            try
            {
                return property.GetValue(source, null);
            }
            catch
            {
                return null;
            }
        }

        private static ElementId GetElementIdProperty(object source, string propertyName)
        {
            return GetPropertyValue(source, propertyName) as ElementId;
        }

        /// <summary>
        /// Refines the type only for elements that map to WALL, which includes every element of an
        /// unmatched class. A subface type name containing "Top" becomes ROOF and one containing
        /// "Bottom" becomes FLOOR, tested in that order.
        /// </summary>
        private static string DetermineSurfaceTypeFromSubface(Element element, SpatialElementBoundarySubface subface)
        {
            var surfaceType = DetermineSurfaceType(element);
            if (surfaceType != "WALL")
            {
                return surfaceType;
            }

            // Read by reflection; when the property is absent or null, the element-based type
            // stands.
            var subfaceType = GetPropertyValue(subface, "SubfaceType");
            if (subfaceType != null)
            {
                var typeName = subfaceType.ToString() ?? string.Empty;
                if (typeName.IndexOf("Top", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "ROOF";
                }

                if (typeName.IndexOf("Bottom", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "FLOOR";
                }
            }

            return surfaceType;
        }

        /// <summary>
        /// Builds the note text, such as "Element ID: 123 - Boundary source: ASSUMED", with the
        /// link name put first for linked elements.
        /// </summary>
        private static string BuildSurfaceNotes(
            RevitLinkInstance linkInstance,
            ElementId elementId,
            string boundarySource)
        {
            var idText = ElementIdToString(elementId);

            if (linkInstance != null)
            {
                return $"Link '{linkInstance.Name}' - Element ID: {idText} - Boundary source: {boundarySource}";
            }

            return $"Element ID: {idText} - Boundary source: {boundarySource}";
        }

        /// <summary>
        /// Uses the ElementId Value property when present, otherwise IntegerValue, both read by
        /// reflection, and ElementId.ToString when neither is available. Null or invalid ids give
        /// an empty string.
        /// </summary>
        private static string ElementIdToString(ElementId elementId)
        {
            if (elementId == null || elementId == ElementId.InvalidElementId)
            {
                return string.Empty;
            }

            try
            {
                var value = GetPropertyValue(elementId, "Value");
                if (value != null)
                {
                    return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                }

                var integerValue = GetPropertyValue(elementId, "IntegerValue");
                if (integerValue != null)
                {
                    return Convert.ToString(integerValue, CultureInfo.InvariantCulture) ?? string.Empty;
                }
            }
            catch { }

            return elementId.ToString();
        }

        private static readonly double[] WallProbeDistancesFt = new double[] { 0.35, 0.75, 1.25, 2.0 };
        private static readonly double[] SlabProbeDistancesFt = new double[] { 0.35, 1.0, 2.0, 4.0, 6.0, 8.0, 10.0, 12.0 };

        // Normalizes a surface for the exported JSON instead of emitting one
        // messy Revit face per curtain opening or one entry per containing room.
        private static void AddOrMergeSurface(Dictionary<string, HvacSurface> surfaceMap, string dedupeKey, HvacSurface candidate)
        {
            // On a key match the candidate's area is added to the existing one (40 ft² + 60 ft² =
            // 100 ft²), and openings, issues and measured wires are merged. Each U-value field and
            // the layer stack are replaced only when the existing one is missing or not positive,
            // so an earlier positive value is never overwritten.
            if (surfaceMap.TryGetValue(dedupeKey, out var existing))
            {
                RoomEnvelopeNormalizer.AssertLegacyMergeIdentity(existing, candidate);
                existing.AreaFt2 += candidate.AreaFt2;
                MergeOpenings(existing.Openings, candidate.Openings);
                RoomEnvelopeNormalizer.MergeIssues(existing.NormalizationIssues, candidate.NormalizationIssues);
                RoomEnvelopeNormalizer.MergeMeasuredWires(existing, candidate);

                // The unit and source move with the U-value, so the three fields always describe
                // the same value.
                if ((!existing.UValue.HasValue || existing.UValue.Value <= 0) && candidate.UValue.HasValue)
                {
                    existing.UValue = candidate.UValue;
                    existing.UValueUnit = candidate.UValueUnit;
                    existing.UValueSource = candidate.UValueSource;
                }

                if ((!existing.RevitUValueParam.HasValue || existing.RevitUValueParam.Value <= 0) && candidate.RevitUValueParam.HasValue)
                {
                    existing.RevitUValueParam = candidate.RevitUValueParam;
                }

                if ((!existing.RevitUValueEstimated.HasValue || existing.RevitUValueEstimated.Value <= 0) && candidate.RevitUValueEstimated.HasValue)
                {
                    existing.RevitUValueEstimated = candidate.RevitUValueEstimated;
                }

                // A layer stack is taken from the candidate only when the existing one is null or
                // empty and the candidate's has layers.
                if ((existing.RevitLayerStack == null || existing.RevitLayerStack.Count == 0) && candidate.RevitLayerStack != null && candidate.RevitLayerStack.Count > 0)
                {
                    existing.RevitLayerStack = candidate.RevitLayerStack;
                }

                return;
            }

            // The first surface for a key is stored as is, and later matches merge into this same
            // object.
            surfaceMap[dedupeKey] = candidate;
        }

        /// <summary>
        /// Adds exposure tags to assumed walls, floors and roofs, then returns current-version
        /// surfaces without further change. Legacy surfaces also get a LEGACY_GEOMETRY note when
        /// they carry no other issue, areas rounded to two places, a non-null opening list, and
        /// openings with neither area nor element identity removed.
        /// </summary>
        private static HvacSurface FinalizeSurfaceForExport(HvacSurface surface)
        {
            RoomEnvelopeNormalizer.MarkLegacyOpeningReview(surface);
            // The generic wall note is added only when neither a virtual-boundary note nor an
            // earlier exposure note is present.
            if (surface.SurfaceType == "WALL" && surface.BoundarySource == "ASSUMED" &&
                !surface.NormalizationIssues.Any(issue => issue.StartsWith("VIRTUAL_BOUNDARY_REVIEW:", StringComparison.Ordinal)) &&
                !surface.NormalizationIssues.Any(issue => issue.StartsWith("EXPOSURE_REVIEW:")))
            {
                surface.NormalizationIssues.Add("EXPOSURE_REVIEW: No same-phase adjacent Space was established across the complete room face; a Revit wall type alone does not prove outdoor exposure. Confirm the boundary before calculating.");
            }

            // Floors and roofs whose exposure is assumed get their own horizontal-face note,
            // unless an exposure note already exists.
            if (surface.SurfaceType == "FLOOR" || surface.SurfaceType == "ROOF")
            {
                if (surface.BoundarySource == "ASSUMED")
                {
                    if (!surface.NormalizationIssues.Any(issue => issue.StartsWith("EXPOSURE_REVIEW:")))
                    {
                        surface.NormalizationIssues.Add("EXPOSURE_REVIEW: Horizontal face exposure is assumed; confirm ground/outdoor exposure or prove full same-phase room coverage.");
                    }
                }
            }

            // Current-version surfaces keep their exact areas and openings.
            if (surface.NormalizationVersion == RoomEnvelopeNormalizer.Version) return surface;
            // This runs after the exposure tags above, so an assumed wall, floor or roof already
            // has an issue and gets no LEGACY_GEOMETRY note.
            if (surface.NormalizationIssues.Count == 0)
                surface.NormalizationIssues.Add("LEGACY_GEOMETRY: Exact face/opening polygons unavailable; host-wide compatibility path retained.");
            // Rounds with the default midpoint rule of Math.Round, unlike RoundSpaceMeasurement,
            // which rounds away from zero.
            surface.AreaFt2 = Math.Round(surface.AreaFt2, 2);
            if (surface.Openings == null) { surface.Openings = new List<HvacOpening>(); return surface; }
            foreach (var op in surface.Openings) op.AreaFt2 = Math.Round(op.AreaFt2, 2);
            // Filtering runs after rounding, so an opening of 0.004 ft² becomes 0 and survives
            // only if it names an element.
            surface.Openings = surface.Openings.Where(ShouldKeepOpeningForExport).ToList();
            return surface;
        }

        // Legacy/host-wide insert summaries can legitimately have no replicated
        // area. Keep them when they identify an element, but never export an
        // unusable blank opening.
        private static bool ShouldKeepOpeningForExport(HvacOpening opening)
        {
            if (opening == null) return false;
            // An opening with area 0 and a UniqueId is kept, one with area 0 and neither id is
            // dropped, and any positive area is kept.
            if (opening.AreaFt2 > 0d) return true;
            return !string.IsNullOrWhiteSpace(opening.RevitElementUniqueId) ||
                !string.IsNullOrWhiteSpace(opening.RevitElementId);
        }

        /// <summary>
        /// Merges incoming openings into target by the key type|name|UniqueId|id, ignoring case.
        /// New keys are appended; on a match, area is added only when the incoming opening names no
        /// element. Two unnamed 10 ft² openings of one type and name become 20 ft², while two
        /// copies of one identified window keep the first copy's area.
        /// </summary>
        private static void MergeOpenings(List<HvacOpening> target, List<HvacOpening> incoming)
        {
            if (target == null || incoming == null || incoming.Count == 0)
            {
                return;
            }

            // If target already holds duplicates of a key, only the first one receives merged
            // area.
            var existing = new Dictionary<string, HvacOpening>(StringComparer.OrdinalIgnoreCase);
            foreach (var opening in target)
            {
                var key = BuildOpeningMergeKey(opening);
                if (!existing.ContainsKey(key))
                {
                    existing[key] = opening;
                }
            }

            foreach (var opening in incoming)
            {
                var key = BuildOpeningMergeKey(opening);
                if (existing.TryGetValue(key, out var match))
                {
                    // Only replicated/grouped inserts have summed graphical area.
                    // A distinct host element must remain a distinct host element,
                    // even if WallProfile combines several wires into one face.
                    if (!IdentifiesElement(opening)) match.AreaFt2 += opening.AreaFt2;
                }
                else
                {
                    // Unmatched openings are appended in incoming order and registered, so a later
                    // duplicate in the same batch merges into them.
                    target.Add(opening);
                    existing[key] = opening;
                }
            }
        }

        /// <summary>
        /// Either id is enough to count the opening as a distinct element.
        /// </summary>
        private static bool IdentifiesElement(HvacOpening opening)
        {
            return !string.IsNullOrEmpty(opening.RevitElementUniqueId) || !string.IsNullOrEmpty(opening.RevitElementId);
        }

        /// <summary>
        /// Produces keys such as "WINDOW|Fixed|&lt;uniqueId&gt;|123". Blank fields stay empty, so
        /// unidentified openings of the same type and name share a key.
        /// </summary>
        private static string BuildOpeningMergeKey(HvacOpening opening)
        {
            return string.Join("|",
                opening.OpeningType ?? string.Empty,
                opening.Name ?? string.Empty,
                opening.RevitElementUniqueId ?? string.Empty,
                opening.RevitElementId ?? string.Empty);
        }

        /// <summary>
        /// Takes the condition from ClassifyExposure using only the surface type and a false flag.
        /// The returned pair gives the condition and, through boundarySource, the label such as
        /// ASSUMED that later tags check.
        /// </summary>
        private static string ClassifyBoundaryCondition(
            Document elementDocument,
            Space currentSpace,
            List<Space> allSpaces,
            Element boundingElement,
            string surfaceType,
            Face boundaryFace,
            out string boundarySource)
        {
            var (boundaryCondition, source) = RoomEnvelopeNormalizer.ClassifyExposure(
                surfaceType, false);
            boundarySource = source;
            return boundaryCondition;
        }

        /// <summary>
        /// Filter applied to exported surfaces; the rule itself is
        /// RoomEnvelopeNormalizer.ShouldExportSurface.
        /// </summary>
        private static bool IsExposedSurfaceBoundary(HvacSurface surface)
        {
            return RoomEnvelopeNormalizer.ShouldExportSurface(surface);
        }

        private static bool HasAdjacentSpaceAcrossFace(
            Space currentSpace,
            Face face,
            List<Space> allSpaces,
            string surfaceType,
            Element boundingElement)
        {
            if (currentSpace == null || face == null || allSpaces == null || allSpaces.Count <= 1)
            {
                return false;
            }

            if (!TryGetFaceSample(face, out var centerPoint, out var normal))
            {
                return false;
            }

            var direction = normal.Normalize();
            const double tolerance = 0.05; // ~15mm
            
            // Check if current space is actually in this direction
            if (!currentSpace.IsPointInSpace(centerPoint - direction * tolerance))
            {
                if (currentSpace.IsPointInSpace(centerPoint + direction * tolerance))
                    direction = direction.Negate();
                else
                    return false;
            }

            Wall boundWall = surfaceType == "WALL" ? boundingElement as Wall : null;
            double[] probeDistances = surfaceType == "WALL"
                ? (boundWall != null
                    ? new[] { Math.Max(0, boundWall.Width) + tolerance, Math.Max(0, boundWall.Width) + (tolerance * 3) }
                    // Generic wall fallback when the bounding element is not a Wall (rare): small fixed probe.
                    : new[] { tolerance, tolerance * 3 })
                : SlabProbeDistancesFt;

            var probePoints = probeDistances
                .Select(distance => centerPoint + direction * distance)
                .ToList();

            foreach (var candidate in allSpaces)
            {
                if (candidate == null || candidate.Id == currentSpace.Id || candidate.Area <= 0)
                {
                    continue;
                }

                if (candidate.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() != currentSpace.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId())
                {
                    continue;
                }

                try
                {
                    if (probePoints.Any(point => candidate.IsPointInSpace(point)))
                    {
                        return true;
                    }
                }
                catch { }
            }

            return false;
        }

        private static bool HasAdjacentSpaceAcrossElement(
            Space currentSpace,
            Element element,
            List<Space> allSpaces)
        {
            if (currentSpace == null || element == null || allSpaces == null || allSpaces.Count <= 1)
            {
                return false;
            }

            if (!(element is Wall wall))
            {
                return false;
            }

            if (!(wall.Location is LocationCurve wallLoc) || wallLoc.Curve == null)
            {
                return false;
            }

            var midPoint = wallLoc.Curve.Evaluate(0.5, true);
            var orientation = wall.Orientation;
            if (orientation == null || orientation.GetLength() < 1e-6)
            {
                return false;
            }

            if (currentSpace.Location is LocationPoint spaceLocPoint)
            {
                midPoint = new XYZ(midPoint.X, midPoint.Y, spaceLocPoint.Point.Z);
            }

            var normalized = orientation.Normalize();
            var probeOffset = Math.Max(wall.Width, 0) / 2.0 + 0.35;
            var leftPoint = midPoint + normalized.Multiply(probeOffset);
            var rightPoint = midPoint - normalized.Multiply(probeOffset);

            foreach (var candidate in allSpaces)
            {
                if (candidate == null || candidate.Id == currentSpace.Id || candidate.Area <= 0)
                {
                    continue;
                }

                if (candidate.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() != currentSpace.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId())
                {
                    continue;
                }

                try
                {
                    if (candidate.IsPointInSpace(leftPoint) || candidate.IsPointInSpace(rightPoint))
                    {
                        return true;
                    }
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// Picks a point on the face and the normal there. The centre of the face's UV bounding box
        /// is used when it lies on the face; otherwise the centroid of the first triangle of its
        /// triangulation is projected back onto the face. It returns false when neither point lands
        /// inside, when the normal is near zero, or when a geometry call throws.
        /// </summary>
        private static bool TryGetFaceSample(Face face, out XYZ centerPoint, out XYZ normalVector)
        {
            centerPoint = null;
            normalVector = null;

            if (face == null)
            {
                return false;
            }

            try
            {
                var bbox = face.GetBoundingBox();
                if (bbox == null)
                {
                    return false;
                }

                // The midpoint of the UV box is the first guess for a representative point.
                double u = (bbox.Min.U + bbox.Max.U) * 0.5;
                double v = (bbox.Min.V + bbox.Max.V) * 0.5;
                var uvPoint = new UV(u, v);
                // The UV box centre can fall outside an irregular face or inside a hole, which is
                // why the triangle centroid is tried next.
                if (!face.IsInside(uvPoint))
                {
                    var mesh = face.Triangulate();
                    if (mesh.NumTriangles == 0)
                    {
                        return false;
                    }

                    var triangle = mesh.get_Triangle(0);
                    var fallbackPoint = (triangle.get_Vertex(0) + triangle.get_Vertex(1) + triangle.get_Vertex(2)) / 3.0;
                    var projection = face.Project(fallbackPoint);
                    
                    if (projection == null || !face.IsInside(projection.UVPoint))
                    {
                        return false;
                    }

                    uvPoint = projection.UVPoint;
                }

                // The normal is computed at the same UV point as the sample point, so both
                // describe one location.
                centerPoint = face.Evaluate(uvPoint);
                normalVector = face.ComputeNormal(uvPoint);

                // A normal shorter than 1e-6 cannot be normalized into a direction, so the sample
                // is rejected.
                if (normalVector == null || normalVector.GetLength() < 1e-6)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when the wall type's function value is 0 or 5; non-walls and walls without a type
        /// give false.
        /// </summary>
        private static bool IsInteriorWallFunction(Element element)
        {
            var function = WallFunctionValue(element);
            return function.HasValue && (function.Value == 0 || function.Value == 5);
        }

        private static bool IsExteriorWallFunction(Element element)
        {
            var function = WallFunctionValue(element);
            return function.HasValue && function.Value == 1;
        }

        /// <summary>
        /// Reads FUNCTION_PARAM from the wall type when it has a value, and otherwise
        /// WallType.Function cast to int; non-walls give null.
        /// </summary>
        private static int? WallFunctionValue(Element element)
        {
            var wall = element as Wall;
            if (wall == null || wall.WallType == null)
            {
                return null;
            }

            var functionParam = wall.WallType.get_Parameter(BuiltInParameter.FUNCTION_PARAM);
            if (functionParam != null && functionParam.HasValue)
            {
                return functionParam.AsInteger();
            }

            return (int)wall.WallType.Function;
        }

        private static bool HasGroundHint(Element element, Document hostDocument)
        {
            var elementName = (element?.Name ?? string.Empty).ToLowerInvariant();
            var surfaceTypeName = (DetermineRevitSurfaceTypeName(element, hostDocument) ?? string.Empty).ToLowerInvariant();
            var constructionName = (DetermineRevitConstructionName(element, hostDocument) ?? string.Empty).ToLowerInvariant();
            var haystack = $"{elementName} {surfaceTypeName} {constructionName}";

            // Avoid false positives from labels such as "Above Grade".
            if (haystack.Contains("above grade"))
            {
                return false;
            }

            return haystack.Contains("ground") ||
                   haystack.Contains("below grade") ||
                   haystack.Contains("slab on grade") ||
                   haystack.Contains("sog");
        }

        /// <summary>
        /// Returns the name of the element's type from the owning document, falling back to the
        /// element's own name when the type is missing or unnamed. Exceptions while reading the
        /// type are ignored.
        /// </summary>
        private static string DetermineRevitSurfaceTypeName(Element element, Document elementDocument)
        {
            Element typeElement = null;
            try
            {
                if (element != null && element.GetTypeId() != ElementId.InvalidElementId)
                {
                    typeElement = elementDocument?.GetElement(element.GetTypeId());
                }
            }
            catch
            {
            }

            if (!string.IsNullOrWhiteSpace(typeElement?.Name))
            {
                return typeElement.Name;
            }

            return element?.Name ?? string.Empty;
        }

        /// <summary>
        /// Same as the surface type name unless that is blank, in which case the element's .NET
        /// class name is used, such as "Wall".
        /// </summary>
        private static string DetermineRevitConstructionName(Element element, Document elementDocument)
        {
            var surfaceTypeName = DetermineRevitSurfaceTypeName(element, elementDocument);
            if (!string.IsNullOrWhiteSpace(surfaceTypeName))
            {
                return surfaceTypeName;
            }

            return element?.GetType().Name ?? string.Empty;
        }

        /// <summary>
        /// Picks the surface U-value in BTU/(h·ft²·°F): the element's heat transfer coefficient if
        /// positive, else the layer estimate if positive, else null with source UNKNOWN. The layer
        /// stack and both candidate values are always computed and returned. A parameter of 0 with
        /// an estimate of 0.08 gives 0.08 from LAYER_ESTIMATE.
        /// </summary>
        private static void ResolveSurfaceUValues(
            Element element,
            Document elementDocument,
            string surfaceType,
            out double? revitUValueParam,
            out double? revitUValueEstimated,
            out double? resolvedUValue,
            out string uValueSource,
            out List<HvacLayer> layerStack)
        {
            // GetThermalProperty already converts this coefficient to BTU/(h·ft²·°F), so the
            // comparisons below work in export units.
            revitUValueParam = GetThermalProperty(element, BuiltInParameter.HOST_HEAT_TRANSFER_COEFFICIENT);
            // The stack is read from the element's owning document, which for a linked element is
            // the link document.
            layerStack = ExtractLayerStack(element, elementDocument);
            revitUValueEstimated = LayerUValueEstimator.Estimate(layerStack, surfaceType);

            if (revitUValueParam.HasValue && revitUValueParam.Value > 0)
            {
                resolvedUValue = revitUValueParam;
                uValueSource = "REVIT_PARAM";
                return;
            }

            if (revitUValueEstimated.HasValue && revitUValueEstimated.Value > 0)
            {
                resolvedUValue = revitUValueEstimated;
                uValueSource = "LAYER_ESTIMATE";
                return;
            }

            resolvedUValue = null;
            uValueSource = "UNKNOWN";
        }

        /// <summary>
        /// Reads the type's compound structure into HvacLayers in layer order, with thickness in
        /// feet and inches and conductivity and resistance where available. Elements without a type
        /// or compound structure give an empty list. An exception midway keeps the layers already
        /// read and appends one INCOMPLETE_EXTRACTION marker.
        /// </summary>
        private static List<HvacLayer> ExtractLayerStack(Element element, Document elementDocument)
        {
            var layers = new List<HvacLayer>();
            if (element == null || elementDocument == null)
            {
                return layers;
            }

            try
            {
                var typeId = element.GetTypeId();
                if (typeId == ElementId.InvalidElementId)
                {
                    return layers;
                }

                // Types that are not HostObjAttributes, such as family symbols, give null here and
                // therefore an empty list.
                var hostType = elementDocument.GetElement(typeId) as HostObjAttributes;
                var compoundStructure = hostType?.GetCompoundStructure();
                if (compoundStructure == null)
                {
                    return layers;
                }

                var compoundLayers = compoundStructure.GetLayers();
                for (int i = 0; i < compoundLayers.Count; i++)
                {
                    var layer = compoundLayers[i];
                    Material material = null;
                    if (layer.MaterialId != ElementId.InvalidElementId)
                    {
                        material = elementDocument.GetElement(layer.MaterialId) as Material;
                    }

                    // Layer width is in feet; 0.5 ft becomes a ThicknessIn of 6.0.
                    var thicknessFt = layer.Width;
                    var thermalConductivity = ExtractMaterialThermalConductivity(material, elementDocument);
                    var thermalResistance = ExtractLayerThermalResistance(
                        layer,
                        thicknessFt,
                        thermalConductivity,
                        material,
                        elementDocument);
                    // The layer function is exported as its enum name text.
                    var layerFunction = layer.Function.ToString();

                    // ThermalResistanceUnit is set only when a resistance was found, so empty text
                    // means no value.
                    layers.Add(new HvacLayer
                    {
                        Index = i,
                        Function = layerFunction,
                        MaterialName = material?.Name ?? "Unknown",
                        ThicknessFt = thicknessFt,
                        ThicknessIn = thicknessFt * 12.0,
                        ThermalConductivity = thermalConductivity,
                        ThermalResistance = thermalResistance,
                        ThermalResistanceUnit = thermalResistance.HasValue ? "HR_FT2_F_PER_BTU" : ""
                    });
                }
            }
            catch
            {
                // The marker has no thickness or thermal values, only the function and material
                // labels.
                layers.Add(new HvacLayer
                {
                    Function = "INCOMPLETE_EXTRACTION",
                    MaterialName = "Unreadable layer"
                });
            }

            return layers;
        }

        /// <summary>
        /// Conductivity from the material's thermal asset, converted from Revit internal units to
        /// BTU/(h·ft·°F). It is null when there is no asset, the value is not positive, or reading
        /// fails.
        /// </summary>
        private static double? ExtractMaterialThermalConductivity(Material material, Document doc)
        {
            if (material == null || doc == null || material.ThermalAssetId == ElementId.InvalidElementId)
            {
                return null;
            }

            try
            {
                // Convert the internal thermal asset value to BTU/(h·ft·°F) for the web inputs and schema.
                var thermalAsset = (doc.GetElement(material.ThermalAssetId) as PropertySetElement)?.GetThermalAsset();
                // The property is read by reflection and kept only when finite and positive.
                var internalConductivity = ExtractPositiveDoubleProperty(thermalAsset, "ThermalConductivity");
                return internalConductivity.HasValue
                    ? UnitUtils.ConvertFromInternalUnits(internalConductivity.Value,
                        UnitTypeId.BritishThermalUnitsPerHourFootDegreeFahrenheit)
                    : null;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Layer R-value in h·ft²·°F/BTU, tried in order: a positive ThermalResistance on the
        /// layer, then thickness ÷ conductivity, then the thermal asset's own resistance. A 0.5 ft
        /// layer at 0.25 BTU/(h·ft·°F) gives 2.0.
        /// </summary>
        private static double? ExtractLayerThermalResistance(
            CompoundStructureLayer layer,
            double widthFt,
            double? thermalConductivity,
            Material material,
            Document doc)
        {
            // Read by reflection; a missing or non-positive value moves on to the next source.
            var layerResistance = ExtractPositiveDoubleProperty(layer, "ThermalResistance");
            if (layerResistance.HasValue)
            {
                return UnitUtils.ConvertFromInternalUnits(layerResistance.Value,
                    UnitTypeId.HourSquareFootDegreesFahrenheitPerBritishThermalUnit);
            }

            // Conductivity is already converted and width is in feet, so the quotient is already
            // in the export's R-value unit.
            if (thermalConductivity.HasValue && thermalConductivity.Value > 0 && widthFt > 0)
            {
                return widthFt / thermalConductivity.Value;
            }

            // Without a material or thermal asset there is no last source to try.
            if (material == null || doc == null || material.ThermalAssetId == ElementId.InvalidElementId)
            {
                return null;
            }

            try
            {
                var thermalAsset = (doc.GetElement(material.ThermalAssetId) as PropertySetElement)?.GetThermalAsset();
                var internalResistance = ExtractPositiveDoubleProperty(thermalAsset, "ThermalResistance");
                return internalResistance.HasValue
                    ? UnitUtils.ConvertFromInternalUnits(internalResistance.Value,
                        UnitTypeId.HourSquareFootDegreesFahrenheitPerBritishThermalUnit)
                    : null;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Reads a property by reflection and keeps it only when it converts to a finite positive
        /// double; anything else gives null.
        /// </summary>
        private static double? ExtractPositiveDoubleProperty(object source, string propertyName)
        {
            var rawValue = GetPropertyValue(source, propertyName);
            if (rawValue == null)
            {
                return null;
            }

            try
            {
                var value = Convert.ToDouble(rawValue);
                return double.IsFinite(value) && value > 0 ? value : null;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Maps by class: Wall to WALL, Floor to FLOOR, any RoofBase to ROOF, and every other
        /// element, such as a ceiling, to WALL.
        /// </summary>
        private static string DetermineSurfaceType(Element element)
        {
            // Simplified: Default to ROOF/FLOOR/WALL based on element type
            if (element is Wall)
                return "WALL";
            if (element is Floor)
                return "FLOOR";
            if (element is RoofBase)
                return "ROOF";
            return "WALL";
        }

        /// <summary>
        /// Compass direction of a wall from its Orientation vector. Non-wall types give "H", and a
        /// wall without a location curve or a failing read gives an empty string.
        /// </summary>
        private static string GetSurfaceOrientation(Element element, string surfaceType)
        {
            // Horizontal surfaces get "H" before any geometry is read.
            if (surfaceType != "WALL") return "H";

            try
            {
                // Try to get orientation from wall curve
                var wall = element as Wall;
                if (wall != null)
                {
                    var locationCurve = wall.Location as LocationCurve;
                    if (locationCurve != null)
                    {
                        var p0 = locationCurve.Curve.GetEndPoint(0);
                        var p1 = locationCurve.Curve.GetEndPoint(1);
                        var direction = wall.Orientation.Normalize();
                        // The angle is measured from the model +Y axis toward +X with no project
                        // rotation applied: (0,1) is 0° N, (1,0) is 90° E, and (-1,0) is -90°,
                        // shifted to 270° W. Sectors are 45° wide and centred on each direction.
                        var angle = Math.Atan2(direction.X, direction.Y) * 180 / Math.PI;
                        if (angle < 0) angle += 360;

                        if (angle >= 337.5 || angle < 22.5) return "N";
                        if (angle >= 22.5 && angle < 67.5) return "NE";
                        if (angle >= 67.5 && angle < 112.5) return "E";
                        if (angle >= 112.5 && angle < 157.5) return "SE";
                        if (angle >= 157.5 && angle < 202.5) return "S";
                        if (angle >= 202.5 && angle < 247.5) return "SW";
                        if (angle >= 247.5 && angle < 292.5) return "W";
                        if (angle >= 292.5 && angle < 337.5) return "NW";
                    }
                }
            }
            catch { }

            // Also reached when the element is not a Wall or has no location curve.
            return "";
        }

        /// <summary>
        /// Prefers the room face's normal flattened to the horizontal plane. A face that cannot be
        /// sampled, or whose normal is vertical, falls back to the wall's own orientation.
        /// </summary>
        private static string GetSurfaceOrientationFromFace(Face face, Element element, string surfaceType)
        {
            if (surfaceType != "WALL")
            {
                return "H";
            }

            if (face != null && TryGetFaceSample(face, out var centerPoint, out var normalVector))
            {
                // Dropping Z keeps only the compass component; a sloped face still yields a
                // direction as long as its normal is not vertical.
                var horizontalNormal = new XYZ(normalVector.X, normalVector.Y, 0);
                if (horizontalNormal.GetLength() > 1e-6)
                {
                    return ConvertVectorToOrientation(horizontalNormal.Normalize());
                }
            }

            return GetSurfaceOrientation(element, surfaceType);
        }

        /// <summary>
        /// Uses the same 45° compass sectors as GetSurfaceOrientation; whatever is left after the
        /// first seven tests, 292.5° up to 337.5°, is NW.
        /// </summary>
        private static string ConvertVectorToOrientation(XYZ direction)
        {
            if (direction == null)
            {
                return "";
            }

            // Atan2(X, Y) measures clockwise from +Y, and negative results are shifted by 360°
            // into the 0 to 360 range.
            var angle = Math.Atan2(direction.X, direction.Y) * 180 / Math.PI;
            if (angle < 0)
            {
                angle += 360;
            }

            if (angle >= 337.5 || angle < 22.5) return "N";
            if (angle >= 22.5 && angle < 67.5) return "NE";
            if (angle >= 67.5 && angle < 112.5) return "E";
            if (angle >= 112.5 && angle < 157.5) return "SE";
            if (angle >= 157.5 && angle < 202.5) return "S";
            if (angle >= 202.5 && angle < 247.5) return "SW";
            if (angle >= 247.5 && angle < 292.5) return "W";
            return "NW";
        }

        /// <summary>
        /// Reads a double parameter. Only the heat transfer coefficient is converted to
        /// BTU/(h·ft²·°F); others, such as SHGC and visible transmittance, are returned as stored.
        /// Missing, empty, non-finite or unreadable values give null.
        /// </summary>
        private static double? GetThermalProperty(Element element, BuiltInParameter parameter)
        {
            try
            {
                var param = element.get_Parameter(parameter);
                if (param != null && param.HasValue)
                {
                    // Convert the internal heat transfer coefficient to BTU/(h·ft²·°F)
                    // for the U.S.-unit web calculation.
                    var value = param.AsDouble();
                    if (!double.IsFinite(value))
                    {
                        return null;
                    }

                    // The conversion depends on which parameter was asked for, not on the
                    // parameter's own unit.
                    return parameter == BuiltInParameter.HOST_HEAT_TRANSFER_COEFFICIENT
                        ? UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.BritishThermalUnitsPerHourSquareFootDegreeFahrenheit)
                        : value;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Collects the openings hosted by an element: windows and doors among its inserts, plus
        /// glass curtain panels when the element is a curtain wall. Other inserts and opaque panels
        /// only add issues, and an exception adds an issue while keeping the openings already
        /// found.
        /// </summary>
        private static List<HvacOpening> ExtractOpeningsFromElement(Element hostElement, Document doc, out List<string> openingIssues)
        {
            var openings = new List<HvacOpening>();
            openingIssues = new List<string>();

            try
            {
                if (hostElement is HostObject hostObject)
                {
                    // All four FindInserts flags are set, so rectangular openings, shadows,
                    // embedded walls and shared embedded inserts are included.
                    var insertIds = hostObject.FindInserts(true, true, true, true);
                    if (insertIds != null)
                    {
                        foreach (var insertId in insertIds)
                        {
                            var insertElement = doc.GetElement(insertId);
                            // Category id 0 is used when the insert or its category is missing,
                            // and that id then goes through the same checks as any other category.
                            var categoryId = insertElement?.Category?.Id.Value ?? 0;
                            // Categories that OpeningGeometryExtractor reports as non-envelope are
                            // dropped without any issue.
                            if (OpeningGeometryExtractor.IsNonEnvelopeCategory(categoryId)) continue;
                            // Curtain wall panels found as inserts are neither turned into
                            // openings nor flagged here; the curtain grid loop below handles
                            // panels.
                            if (categoryId == (int)BuiltInCategory.OST_Windows ||
                                categoryId == (int)BuiltInCategory.OST_Doors)
                            {
                                AddOrMergeOpening(openings, BuildOpeningFromElement(insertElement, doc, null));
                                continue;
                            }
                            // Inserts that are not windows, doors or curtain panels are
                            // flagged for review instead of calculating an invented opening.
                            if (categoryId != (int)BuiltInCategory.OST_CurtainWallPanels)
                                openingIssues.Add(
                                    $"OPENING_CLASSIFICATION_REQUIRED: Insert {insertId} is not a classified window or door; review its thermal role.");
                        }
                    }
                }

                // Non-walls and walls without a curtain grid skip this part.
                var curtainGrid = (hostElement as Wall)?.CurtainGrid;
                if (curtainGrid != null)
                {
                    foreach (var panelId in curtainGrid.GetPanelIds())
                    {
                        var panel = doc.GetElement(panelId);
                        var materials = panel?.GetMaterialIds(false)
                            .Select(id => doc.GetElement(id) as Material)
                            .Where(m => m != null)
                            .ToList();
                        // A panel counts as glazing when any of its materials has the material
                        // class "Glass", ignoring case, and it is then forced to WINDOW whatever
                        // its category.
                        if (materials != null && materials.Any(m =>
                                string.Equals(m.MaterialClass, "Glass", StringComparison.OrdinalIgnoreCase)))
                            AddOrMergeOpening(openings, BuildOpeningFromElement(panel, doc, "WINDOW"));
                        else
                            openingIssues.Add(
                                $"OPAQUE_CURTAIN_PANEL: Panel {panelId} requires a separately classified construction.");
                    }
                }
            }
            catch (Exception ex)
            {
                openingIssues.Add("OPENING_CLASSIFICATION_REQUIRED: Opening extraction failed: " + ex.Message);
            }

            return openings;
        }

        /// <summary>
        /// Converts a window, door, panel or similar element into an HvacOpening with area,
        /// U-value, SHGC, transmittance and family and type names. A forced type overrides category
        /// detection, and non-family elements default to WINDOW and use their category name as the
        /// family name. Null input gives null.
        /// </summary>
        internal static HvacOpening BuildOpeningFromElement(
            Element openingElement,
            Document doc,
            string forcedOpeningType)
        {
            if (openingElement == null)
            {
                return null;
            }

            var familyInstance = openingElement as FamilyInstance;
            var openingType = forcedOpeningType;

            // Detection runs only without a forced type, so curtain panels passed as WINDOW never
            // reach DetermineOpeningType.
            if (string.IsNullOrWhiteSpace(openingType))
            {
                openingType = familyInstance != null ? DetermineOpeningType(familyInstance) : "WINDOW";
            }

            // Family instances use their longer fallback chain and other elements the shorter one;
            // an area that cannot be found becomes 0 in the record.
            var areaFt2 = familyInstance != null
                ? GetOpeningArea(familyInstance)
                : GetOpeningAreaFromElement(openingElement);
            // Thermal values are read from the element itself; GetThermalProperty does not look at
            // the element's type.
            var revitUValue = GetThermalProperty(openingElement, BuiltInParameter.HOST_HEAT_TRANSFER_COEFFICIENT);
            var revitShgc = GetThermalProperty(openingElement, BuiltInParameter.HOST_SHGC_PARAM);
            var vlt = GetThermalProperty(openingElement, BuiltInParameter.HOST_VLT_PARAM);
            var familyName = string.Empty;
            var typeName = string.Empty;

            if (familyInstance != null)
            {
                // FamilyName is preferred, with Family.Name as the second choice, and an empty
                // string when the symbol is missing.
                familyName = familyInstance.Symbol?.FamilyName ?? familyInstance.Symbol?.Family?.Name ?? string.Empty;
                typeName = familyInstance.Symbol?.Name ?? string.Empty;
            }
            else
            {
                familyName = openingElement.Category?.Name ?? string.Empty;
                typeName = DetermineRevitSurfaceTypeName(openingElement, doc);
            }

            // UValueUnit is set only for a positive U-value, while the value itself is copied even
            // when it is not positive.
            return new HvacOpening
            {
                OpeningType = string.IsNullOrWhiteSpace(openingType) ? "WINDOW" : openingType,
                Name = openingElement.Name,
                AreaFt2 = areaFt2 ?? 0d,
                UValue = revitUValue,
                UValueUnit = revitUValue.HasValue && revitUValue.Value > 0 ? "BTU_H_FT2_F" : "",
                Shgc = revitShgc,
                VisibleTransmittance = vlt,
                RevitFamilyName = familyName,
                RevitTypeName = typeName,
                RevitElementId = ElementIdToString(openingElement.Id),
                RevitElementUniqueId = openingElement.UniqueId ?? string.Empty,
                Notes = $"Element ID: {ElementIdToString(openingElement.Id)}"
            };
        }

        /// <summary>
        /// Adds an opening, or merges it into one with the same key, ignoring case; a null list or
        /// opening is ignored. On a merge, area is added only when the candidate names no element,
        /// and blank or non-positive thermal values and blank names are filled from the candidate.
        /// </summary>
        private static void AddOrMergeOpening(List<HvacOpening> openings, HvacOpening candidate)
        {
            if (openings == null || candidate == null)
            {
                return;
            }

            // Negative areas are clamped here, the shared ingestion point,
            // so the JSON never carries them.
            if (candidate.AreaFt2 < 0)
            {
                candidate.AreaFt2 = 0d;
            }

            // A linear search, with the key rebuilt for every existing opening on each call.
            var candidateKey = BuildOpeningMergeKey(candidate);
            var existing = openings.FirstOrDefault(o => BuildOpeningMergeKey(o).Equals(candidateKey, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                openings.Add(candidate);
                return;
            }

            // An identified candidate that matches adds no area, so each distinct element keeps
            // the area of its first appearance.
            if (!IdentifiesElement(candidate)) existing.AreaFt2 += candidate.AreaFt2;

            // Existing values are replaced only when missing or not positive, so the first
            // positive value seen is kept.
            if ((!existing.UValue.HasValue || existing.UValue.Value <= 0) && candidate.UValue.HasValue)
            {
                existing.UValue = candidate.UValue;
                existing.UValueUnit = candidate.UValueUnit;
            }

            if ((!existing.Shgc.HasValue || existing.Shgc.Value <= 0) && candidate.Shgc.HasValue)
            {
                existing.Shgc = candidate.Shgc;
            }

            if ((!existing.VisibleTransmittance.HasValue || existing.VisibleTransmittance.Value <= 0) && candidate.VisibleTransmittance.HasValue)
            {
                existing.VisibleTransmittance = candidate.VisibleTransmittance;
            }

            if (string.IsNullOrWhiteSpace(existing.RevitFamilyName) && !string.IsNullOrWhiteSpace(candidate.RevitFamilyName))
            {
                existing.RevitFamilyName = candidate.RevitFamilyName;
            }

            if (string.IsNullOrWhiteSpace(existing.RevitTypeName) && !string.IsNullOrWhiteSpace(candidate.RevitTypeName))
            {
                existing.RevitTypeName = candidate.RevitTypeName;
            }
        }

        /// <summary>
        /// The category decides the type: windows, doors, and generic models whose lowercased name
        /// contains "skylight". Anything else, and a missing category, defaults to WINDOW.
        /// </summary>
        private static string DetermineOpeningType(FamilyInstance famInst)
        {
            var cat = famInst.Category;
            if (cat != null)
            {
                if (IsBuiltInCategory(cat, BuiltInCategory.OST_Windows)) return "WINDOW";
                if (IsBuiltInCategory(cat, BuiltInCategory.OST_Doors)) return "DOOR";
                if (IsBuiltInCategory(cat, BuiltInCategory.OST_GenericModel) && famInst.Name.ToLower().Contains("skylight")) return "SKYLIGHT";
            }
            return "WINDOW";
        }

        /// <summary>
        /// Compares the text of the category id with the built-in category's integer written as
        /// text; a null category or any exception gives false.
        /// </summary>
        private static bool IsBuiltInCategory(Category category, BuiltInCategory builtInCategory)
        {
            if (category?.Id == null)
            {
                return false;
            }

            try
            {
                // Both sides go through string form, so the comparison does not depend on which
                // numeric ElementId property is available.
                var catIdStr = ElementIdToString(category.Id);
                var builtInIdStr = ((int)builtInCategory).ToString(CultureInfo.InvariantCulture);
                return string.Equals(catIdStr, builtInIdStr, StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Area of a family instance in ft²; the first positive result wins. The order is
        /// HOST_AREA_COMPUTED, named area parameters on the instance, then on its type, then width
        /// × height, then the bounding box. A width of 3 ft and a height of 5 ft give 15 ft².
        /// Exceptions and no result give null.
        /// </summary>
        private static double? GetOpeningArea(FamilyInstance famInst)
        {
            try
            {
                // Internal area units are square feet, so the computed value is returned without
                // conversion.
                var areaParam = famInst.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                if (areaParam != null && areaParam.HasValue)
                {
                    double areaInt = areaParam.AsDouble();
                    if (areaInt > 0)
                    {
                        return areaInt;
                    }
                }

                // Named parameters are tried in the listed order, and the instance is checked
                // before its type.
                var byAreaName = GetPositiveDoubleParameterByName(famInst, "Area", "Glazing Area", "Panel Area", "Vision Area");
                if (byAreaName.HasValue)
                {
                    return byAreaName.Value;
                }

                if (famInst.Symbol != null)
                {
                    var symbolAreaName = GetPositiveDoubleParameterByName(famInst.Symbol, "Area", "Glazing Area", "Panel Area", "Vision Area");
                    if (symbolAreaName.HasValue)
                    {
                        return symbolAreaName.Value;
                    }
                }

                // Each dimension is looked up on the instance first, and only the missing one is
                // taken from the type, so an instance width can pair with a type height.
                var width = GetPositiveDoubleParameterByName(famInst, "Width", "Rough Width", "Window Width", "Door Width");
                var height = GetPositiveDoubleParameterByName(famInst, "Height", "Rough Height", "Window Height", "Door Height");

                if (!width.HasValue || !height.HasValue)
                {
                    if (famInst.Symbol != null)
                    {
                        if (!width.HasValue)
                        {
                            width = GetPositiveDoubleParameterByName(famInst.Symbol, "Width", "Rough Width", "Window Width", "Door Width");
                        }

                        if (!height.HasValue)
                        {
                            height = GetPositiveDoubleParameterByName(famInst.Symbol, "Height", "Rough Height", "Window Height", "Door Height");
                        }
                    }
                }

                // Width and height must both be positive before multiplying, otherwise the
                // bounding box is tried.
                if (width.HasValue && height.HasValue && width.Value > 0 && height.Value > 0)
                {
                    return width.Value * height.Value;
                }

                // Passing a null view asks for the model bounding box rather than a view-specific
                // one.
                var bboxArea = EstimateAreaFromBoundingBox(famInst.get_BoundingBox(null));
                if (bboxArea.HasValue && bboxArea.Value > 0)
                {
                    return bboxArea.Value;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Non-family version of the chain: computed area, then named area parameters, then the
        /// bounding box. It gives null when none is positive or reading throws.
        /// </summary>
        private static double? GetOpeningAreaFromElement(Element element)
        {
            if (element == null)
            {
                return null;
            }

            try
            {
                var areaParam = element.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                if (areaParam != null && areaParam.HasValue)
                {
                    var areaInt = areaParam.AsDouble();
                    if (areaInt > 0)
                    {
                        return areaInt;
                    }
                }

                var byAreaName = GetPositiveDoubleParameterByName(element, "Area", "Glazing Area", "Panel Area", "Vision Area");
                if (byAreaName.HasValue)
                {
                    return byAreaName.Value;
                }

                var bboxArea = EstimateAreaFromBoundingBox(element.get_BoundingBox(null));
                if (bboxArea.HasValue && bboxArea.Value > 0)
                {
                    return bboxArea.Value;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns the first positive double among the named parameters, in the order given. Names
        /// are looked up with LookupParameter, and non-double or non-positive values are passed
        /// over.
        /// </summary>
        private static double? GetPositiveDoubleParameterByName(Element element, params string[] names)
        {
            if (element == null || names == null || names.Length == 0)
            {
                return null;
            }

            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                Parameter p = null;
                try
                {
                    p = element.LookupParameter(name);
                }
                catch
                {
                    p = null;
                }

                // A parameter that has no value or is not stored as a double is skipped even when
                // its name matches.
                if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                {
                    var value = p.AsDouble();
                    if (value > 0)
                    {
                        return value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Area from the two largest bounding-box extents: spans of 4, 0.2 and 6 ft give 6 × 4 = 24
        /// ft². Spans under 1e-6 are ignored, so a box that is flat in two directions gives null.
        /// </summary>
        private static double? EstimateAreaFromBoundingBox(BoundingBoxXYZ bbox)
        {
            if (bbox == null)
            {
                return null;
            }

            try
            {
                // Openings in this app are treated as vertical glazing/panels.
                // We estimate using the two largest bbox extents and ignore thickness.
                var xSpan = Math.Abs(bbox.Max.X - bbox.Min.X);
                var ySpan = Math.Abs(bbox.Max.Y - bbox.Min.Y);
                var zSpan = Math.Abs(bbox.Max.Z - bbox.Min.Z);

                var sortedSpans = new[] { xSpan, ySpan, zSpan }
                    .Where(v => v > 1e-6)
                    .OrderByDescending(v => v)
                    .ToArray();

                // Fewer than two non-zero spans cannot form an area, so null is returned rather
                // than 0.
                if (sortedSpans.Length < 2)
                {
                    return null;
                }

                return sortedSpans[0] * sortedSpans[1];
            }
            catch
            {
                return null;
            }
        }

        private static double? GetWindowProperty(FamilyInstance famInst, string paramName)
        {
            try
            {
                foreach (Parameter p in famInst.Parameters)
                {
                    if (p.Definition.Name.Equals(paramName, StringComparison.OrdinalIgnoreCase) && p.HasValue && p.StorageType == StorageType.Double)
                    {
                        return p.AsDouble();
                    }
                }

                if (famInst.Symbol != null)
                {
                    foreach (Parameter p in famInst.Symbol.Parameters)
                    {
                        if (p.Definition.Name.Equals(paramName, StringComparison.OrdinalIgnoreCase) && p.HasValue && p.StorageType == StorageType.Double)
                        {
                            return p.AsDouble();
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Display name for the window: the file name of the saved path, otherwise the title with
        /// ".rvt" appended when missing, so an unsaved "Project1" becomes "Project1.rvt". A null
        /// document or blank title gives an empty string.
        /// </summary>
        private static string ResolveRevitFileName(Document doc)
        {
            if (doc == null)
            {
                return string.Empty;
            }

            // A saved document uses its path's file name as is, extension included.
            if (!string.IsNullOrWhiteSpace(doc.PathName))
            {
                return Path.GetFileName(doc.PathName);
            }

            var title = doc.Title;
            if (string.IsNullOrWhiteSpace(title))
            {
                return string.Empty;
            }

            // The extension test ignores case, so a title already ending in ".RVT" is left
            // unchanged.
            if (!title.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
            {
                title += ".rvt";
            }

            return title;
        }
    }
}
