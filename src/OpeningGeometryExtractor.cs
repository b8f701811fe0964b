/*
 * Gathers the windows, doors, curtain panels and void cutters that affect one host element and
 * turns each into planar footprint polygons projected into a wall frame. Candidates collects
 * insert ids from FindInserts, cutting void instances and curtain grid panels, resolves them in id
 * order and caches the list per host identity, so HasIgnoredHostInserts and Extract share one
 * enumeration. Extract checks each insert's category and materials, walks its fine-detail geometry
 * through CollectFaces, unions the paths and wraps them with a source reference. Curtain panes are
 * then handed on with the host wall's projected curtain cells. Cases that cannot be classified
 * throw InvalidOperationException with a coded message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Clipper2Lib;

namespace BrariVia
{
    /// <summary>Windows, doors, curtain panels, and host-void cutters in a selected wall's coordinate frame.</summary>
    internal sealed class OpeningGeometryExtractor
    {
        /// <summary>
        /// Compares a category id against a fixed set of built-in categories plus one raw id;
        /// callers pass 0 for a missing category, which matches none of them and returns false.
        /// </summary>
        internal static bool IsNonEnvelopeCategory(long category) => category
            is -2008232L
            or (long)BuiltInCategory.OST_Sprinklers
            or (long)BuiltInCategory.OST_LightingDevices
            or (long)BuiltInCategory.OST_FireAlarmDevices
            or (long)BuiltInCategory.OST_DataDevices
            or (long)BuiltInCategory.OST_CommunicationDevices
            or (long)BuiltInCategory.OST_SecurityDevices
            or (long)BuiltInCategory.OST_NurseCallDevices
            or (long)BuiltInCategory.OST_TelephoneDevices
            or (long)BuiltInCategory.OST_PlumbingFixtures
            or (long)BuiltInCategory.OST_LightingFixtures
            or (long)BuiltInCategory.OST_ElectricalFixtures
            or (long)BuiltInCategory.OST_ElectricalEquipment
            or (long)BuiltInCategory.OST_Casework
            or (long)BuiltInCategory.OST_Furniture;
        /// <summary>
        /// Keyed by the host's EnvelopeSource Identity with ordinal comparison; entries are never
        /// removed, so an extractor keeps the inserts as first enumerated.
        /// </summary>
        private readonly Dictionary<string, List<Element>> candidates = new(StringComparer.Ordinal);

        /// <summary>
        /// Caches a null box too, so a space whose bounds failed or were absent is not looked up
        /// again.
        /// </summary>
        private readonly Dictionary<ElementId, BoundingBoxXYZ?> spaceBounds = new();

        /// <summary>
        /// Moves the point into the box's local frame through the inverse transform, then tests
        /// each axis inclusively: with Min (0,0,0), Max (10,10,3) and an identity transform,
        /// (10,5,1) is inside and (10.1,5,1) is not.
        /// </summary>
        internal bool CouldContain(Space space, XYZ point)
        {
            if (!spaceBounds.TryGetValue(space.Id, out var b))
            {
                try { b = space.get_BoundingBox(null); } catch { b = null; }
                spaceBounds[space.Id] = b;
            }
            if (b is null) return true; // unknown extents must not suppress evidence
            var l = b.Transform.Inverse.OfPoint(point);
            return l.X >= b.Min.X && l.X <= b.Max.X && l.Y >= b.Min.Y && l.Y <= b.Max.Y && l.Z >= b.Min.Z && l.Z <= b.Max.Z;
        }

        internal AdjacentSpaceCoverageIndex AdjacentSpaces { get; } = new();

        /// <summary>
        /// Joins the project information UniqueId with the central model GUID when the document is
        /// workshared, separated by a bar.
        /// </summary>
        internal static string DocumentId(Document doc) =>
            doc.ProjectInformation.UniqueId + "|" + (doc.IsWorkshared ? doc.WorksharingCentralGUID : Guid.Empty);

        /// <summary>
        /// Type name falls back to the element's own name when no type resolves; family name falls
        /// back to the category name, then to an empty string.
        /// </summary>
        internal static EnvelopeSource Reference(Document host, Document doc, Element element, RevitLinkInstance link)
        {
            var source = new EnvelopeSource
            {
                DocumentId = DocumentId(doc),
                ElementUniqueId = element.UniqueId, ElementId = element.Id.Value.ToString(CultureInfo.InvariantCulture),
                LegacyLinkName = link?.Name ?? "",
                TypeName = doc.GetElement(element.GetTypeId())?.Name ?? element.Name,
                FamilyName = (element as FamilyInstance)?.Symbol?.FamilyName ?? element.Category?.Name ?? ""
            };
            // For a linked element, records the host document and the link instance it was reached
            // through.
            if (link is not null)
                source.LinkInstancePath.Add(new EnvelopeLinkOccurrence { DocumentId = DocumentId(host), UniqueId = link.UniqueId });
            return source;
        }

        private List<Element> Candidates(Document host, Document doc, Element element, RevitLinkInstance link)
        {
            // The Reference is rebuilt on every call, even when the cache answers.
            var contextKey = Reference(host, doc, element, link).Identity;
            if (candidates.TryGetValue(contextKey, out var cached)) return cached;
            // A set, because one id can come back through more than one of the three routes below.
            var ids = new HashSet<ElementId>();
            // All four FindInserts flags are on, so rectangular openings, shadows, embedded walls
            // and shared embedded inserts are all returned.
            if (element is HostObject hostObject)
                foreach (var id in hostObject.FindInserts(true, true, true, true))
                    ids.Add(id);
            try
            {
                foreach (var id in InstanceVoidCutUtils.GetCuttingVoidInstances(element))
                    ids.Add(id);
            }
            catch (Exception exception)
            {
                // Nothing is cached on this path, so a later call enumerates again.
                throw new InvalidOperationException("OPENING_CLASSIFICATION_REQUIRED: Host void cutters could not be enumerated; its aperture geometry is unknown.", exception);
            }
            // Curtain panels are added only when the element is a wall with a curtain grid.
            if (element is Wall curtainCandidate && curtainCandidate.CurtainGrid is not null)
                foreach (var id in curtainCandidate.CurtainGrid.GetPanelIds())
                    ids.Add(id);
            var resolved = new List<Element>();
            // Sorting by id value makes the result order independent of set order.
            foreach (var id in ids.OrderBy(i => i.Value))
            {
                var candidate = doc.GetElement(id);
                // Ids are resolved in the element's own document; one unresolvable id aborts the
                // whole enumeration.
                if (candidate is null)
                    throw new InvalidOperationException(
                        $"OPENING_CLASSIFICATION_REQUIRED: Hosted insert {id} could not be resolved. Its effect on the wall is unknown.");
                resolved.Add(candidate);
            }
            candidates[contextKey] = resolved;
            return resolved;
        }

        /// <summary>
        /// True when any candidate falls in a category IsNonEnvelopeCategory matches; shares the
        /// cached list with Extract.
        /// </summary>
        internal bool HasIgnoredHostInserts(Document host, Document doc, Element element, RevitLinkInstance link) =>
            Candidates(host, doc, element, link)
                .Any(insert => IsNonEnvelopeCategory(insert.Category?.Id.Value ?? 0L));

        internal List<EnvelopeOpeningPiece> Extract(Document host, Document doc, Element element, RevitLinkInstance link,
            EnvelopeGeometry frame)
        {
            var openings = new List<EnvelopeOpeningPiece>();
            var glass = new List<EnvelopeOpeningPiece>();
            // Maps linked-document coordinates into the host; identity when there is no link.
            var linkTransform = link?.GetTotalTransform() ?? Transform.Identity;
            var hostedInserts = Candidates(host, doc, element, link);
            // Ids of non-envelope inserts go to RequireClassifiedHostedInserts before any geometry
            // is read.
            RoomEnvelopeNormalizer.RequireClassifiedHostedInserts(
                hostedInserts.Where(insert => IsNonEnvelopeCategory(insert.Category?.Id.Value ?? 0L))
                    .Select(insert => insert.Id.Value.ToString(CultureInfo.InvariantCulture)));
            foreach (var inst in hostedInserts)
            {
                var category = inst.Category?.Id.Value ?? 0L;
                bool isWindow = category == (long)BuiltInCategory.OST_Windows;
                bool isDoor = category == (long)BuiltInCategory.OST_Doors;
                bool isCurtainPanel = category == (long)BuiltInCategory.OST_CurtainWallPanels;
                // Any other category reaching here throws, so one unclassified insert stops
                // extraction for the whole host.
                if (!isWindow && !isDoor && !isCurtainPanel)
                    throw new InvalidOperationException(
                        $"OPENING_CLASSIFICATION_REQUIRED: Element {inst.Id} ({inst.Category?.Name}) is a void/insert of unknown thermal class. Classify it in Revit before normalized export.");
                // Ids that do not resolve to a Material are dropped.
                var materials = inst.GetMaterialIds(false).Select(id => doc.GetElement(id) as Material)
                    .Where(m => m is not null).Cast<Material>().ToList();
                // A panel counts as glazing only if at least one of its materials has class Glass,
                // compared case-insensitively.
                if (isCurtainPanel && !materials.Any(m => string.Equals(m.MaterialClass, "Glass", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException(
                        $"OPAQUE_CURTAIN_PANEL: Panel {inst.Id} needs a distinct spandrel construction; its area has not been converted into glazing. Legacy host retained for review.");
                // Curtain panels are built with the WINDOW kind.
                var opening = Command.BuildOpeningFromElement(inst, doc, isDoor ? "DOOR" : "WINDOW");
                var polygons = new PathsD();
                // doorFaces counts door faces that pass the normal test; doorMaterialsOpaque turns
                // false when any such face has no material, fails the opacity check, or its lookup
                // throws.
                int doorFaces = 0; bool doorMaterialsOpaque = true;
                var solidOptions = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
                try
                {
                    var geometry = inst.get_Geometry(solidOptions);
                    // The glass filter runs before the normal test and the door observer after it,
                    // so only frame-aligned door faces are counted and checked.
                    if (geometry is not null) CollectFaces(geometry, linkTransform, frame, polygons, isCurtainPanel
                        ? (f => IsGlassFace(doc.GetElement(f.MaterialElementId) as Material)) : null, isDoor
                        ? face => { doorFaces++; try { var mat = doc.GetElement(face.MaterialElementId) as Material;
                            if (mat is null || !RoomEnvelopeNormalizer.IsProvenOpaqueDoorMaterial(mat.MaterialClass, mat.Transparency)) doorMaterialsOpaque = false; }
                            catch { doorMaterialsOpaque = false; } } : null);
                    // A door with no aligned face is rejected as well, since its opacity is
                    // unproven.
                    if (isDoor && (doorFaces == 0 || !doorMaterialsOpaque))
                        throw new InvalidOperationException(
                            $"OPENING_CLASSIFICATION_REQUIRED: Door {inst.Id} has glazing, transparency, or unknown/unassigned face materials. Its opaque and glazed portions require explicit classification.");
                    // Front and back faces project onto the same outline, so the union merges them
                    // before the area is measured.
                    polygons = RoomEnvelopeNormalizer.Union(polygons);
                    // Absolute value, because the sign of the area depends on loop orientation.
                    if (Math.Abs(Clipper.Area(polygons)) < 1e-8)
                        throw new InvalidOperationException(
                            $"OPENING_FOOTPRINT_UNAVAILABLE: Element {inst.Id} has no reliable planar analytical footprint. A bounding box cannot establish its area.");
                    var source = Reference(host, doc, inst, link);
                    // Instances of the same type in the same document share this signature.
                    source.ConstructionSignature = DocumentId(doc) + "|" + doc.GetElement(inst.GetTypeId())?.UniqueId;
                    var assemblyKey = source.Identity;
                    // A nested family instance takes its parent's identity as assembly key, so its
                    // pieces group with the parent.
                    if (inst is FamilyInstance withParent && withParent.SuperComponent is not null)
                        assemblyKey = Reference(host, doc, withParent.SuperComponent, link).Identity;
                    var piece = new EnvelopeOpeningPiece
                    {
                        Opening = opening,
                        Source = source,
                        AssemblyKey = assemblyKey,
                        Geometry = new OpeningPolygonGeometry
                        {
                            AreaBasis = isCurtainPanel ? "GLASS_ONLY" : (isDoor ? "OPAQUE_DOOR" : "WHOLE_ASSEMBLY"),
                            Polygons = RoomEnvelopeNormalizer.Polygons(polygons)
                        }
                    };
                    openings.Add(piece);
                    if (isCurtainPanel) glass.Add(piece);
                }
                finally { solidOptions?.Dispose(); }
            }
            if (glass.Count > 0)
            {
                // Glass pieces are only produced from panels, which need a curtain grid on a wall
                // host.
                if (element is not Wall curtainHost || curtainHost.CurtainGrid is null)
                    throw new InvalidOperationException("CURTAIN_ASSEMBLY_UNKNOWN: Curtain panes require their actual curtain-cell relationships.");
                var cells = new List<EnvelopePolygon>();
                foreach (CurtainCell cell in curtainHost.CurtainGrid.GetCurtainCells())
                {
                    var loops = new List<List<double[]>>();
                    foreach (CurveArray loop in cell.CurveLoops)
                    {
                        var points = new List<double[]>();
                        foreach (Curve curve in loop)
                        {
                            // Only each line's start point is kept; in a closed loop the end point
                            // is the next line's start.
                            if (curve is not Line) throw new InvalidOperationException("CURVED_CURTAIN_CELL: Exact cell connectivity requires a planar linear cell boundary.");
                            var p = linkTransform.OfPoint(curve.GetEndPoint(0));
                            points.Add(RoomEnvelopeNormalizer.Project(frame, new[] { p.X, p.Y, p.Z }));
                        }
                        // Loops under three points are dropped, and a cell left with no loops is
                        // skipped.
                        if (points.Count >= 3) loops.Add(points);
                    }
                    // The loop with the largest absolute area becomes the outer ring and the rest
                    // holes: areas 12 and 2 give outer 12.
                    loops = loops.OrderByDescending(r => Math.Abs(RoomGeometryMath.SignedArea(r))).ToList();
                    if (loops.Count > 0) cells.Add(new EnvelopePolygon { Outer = loops[0], Holes = loops.Skip(1).ToList() });
                }
                // Cells pass through the same link transform and frame projection as the pane
                // polygons, so both are in one coordinate space.
                RoomEnvelopeNormalizer.AssignCurtainAssemblies(glass, cells, Reference(host, doc, element, link).Identity);
            }
            return openings;
        }

        /// <summary>
        /// Recurses into nested GeometryInstances, composing each instance transform onto the
        /// accumulated one, and appends one polygon per accepted planar solid face to paths.
        /// </summary>
        private static void CollectFaces(GeometryElement geometry, Transform transform, EnvelopeGeometry frame,
            PathsD paths, Func<PlanarFace, bool> filter, Action<PlanarFace> observe)
        {
            foreach (GeometryObject obj in geometry)
            {
                if (obj is GeometryInstance instance)
                {
                    CollectFaces(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform), frame, paths, filter, observe);
                    continue;
                }
                if (obj is not Solid { } solid) continue;
                foreach (Face face in solid.Faces)
                {
                    if (face is not PlanarFace pe) continue;
                    if (filter != null && !filter(pe)) continue;
                    var normal = transform.OfVector(pe.FaceNormal);
                    // Abs keeps faces pointing either way along the frame normal; 0.99999 allows a
                    // tilt of roughly 0.26 degrees.
                    if (Math.Abs(RoomEnvelopeNormalizer.Dot(new[] { normal.X, normal.Y, normal.Z }, frame.Normal)) < 0.99999) continue;
                    observe?.Invoke(pe);
                    var loops = new List<List<double[]>>();
                    foreach (EdgeArray loop in pe.EdgeLoops)
                    {
                        var pts = new List<double[]>();
                        foreach (Edge edge in loop)
                        {
                            // AsCurveFollowingFace orients the edge along the face's loop so
                            // consecutive start points trace the boundary in order.
                            var curve = edge.AsCurveFollowingFace(pe);
                            if (curve is not Line) throw new InvalidOperationException("CURVED_OPENING: Exact curved opening footprint is unsupported; retain legacy host for review.");
                            var p = transform.OfPoint(curve.GetEndPoint(0));
                            pts.Add(RoomEnvelopeNormalizer.Project(frame, new[] { p.X, p.Y, p.Z }));
                        }
                        loops.Add(pts);
                    }
                    if (loops.Count == 0) continue;
                    loops = loops.OrderByDescending(r => Math.Abs(RoomGeometryMath.SignedArea(r))).ToList();
                    // Faces are added separately; overlaps are resolved later by the union in
                    // Extract.
                    paths.AddRange(RoomEnvelopeNormalizer.Paths(new[] { new EnvelopePolygon
                    {
                        Outer = loops[0], Holes = loops.Skip(1).ToList()
                    }}));
                }
            }
        }

        /// <summary>
        /// A null material yields a null class, which does not equal Glass, so the result is false.
        /// </summary>
        internal static bool IsGlassFace(Material material) =>
            string.Equals(material?.MaterialClass, "Glass", StringComparison.OrdinalIgnoreCase);
    }
}
