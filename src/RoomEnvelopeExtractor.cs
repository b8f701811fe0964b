/*
 * Turns planar Revit boundary faces into envelope evidence. Faces are projected into 2D frames
 * from RoomEnvelopeNormalizer, and the result is either an EnvelopePiece with exposure, openings
 * and construction signature, or a MissingBoundaryObservation carrying diagnostics. Every reader
 * builds each edge loop from the start point of each edge and rejects curved edges. It orders
 * rings by absolute signed area so the largest is the outer ring and the rest are holes. It then
 * checks that the projected area matches the Revit face area within Tolerance. Each internal
 * method catches its own failures and records the message instead of propagating it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariVia;

/// <summary>
/// Stateless helpers; every result is written into the objects passed in or returned, and nothing
/// is shared between calls.
/// </summary>
internal static class RoomEnvelopeExtractor
{
    /// <summary>
    /// Throws for a nonplanar face, a curved edge, a ring under three points, a face with no rings
    /// or an area mismatch, so callers must catch. The frame uses the face normal as stored,
    /// without any outward orientation.
    /// </summary>
    private static EnvelopeGeometry CapturePlanarDiagnosticFrame(Face face)
    {
        if (face is not PlanarFace pf) throw new InvalidOperationException("Face is nonplanar");
        var n = pf.FaceNormal.Normalize();
        var frame = RoomEnvelopeNormalizer.DiagnosticFrame(new[] { n.X, n.Y, n.Z }, new[] { pf.Origin.X, pf.Origin.Y, pf.Origin.Z });
        var loops = new List<List<double[]>>();
        foreach (EdgeArray loop in pf.EdgeLoops)
        {
            var ring = new List<double[]>();
            foreach (Edge edge in loop)
            {
                var c = edge.AsCurveFollowingFace(pf);
                if (c is not Line) throw new InvalidOperationException("Face boundary is curved");
                var p = c.GetEndPoint(0);
                ring.Add(RoomEnvelopeNormalizer.Project(frame, new[] { p.X, p.Y, p.Z }));
            }
            if (ring.Count < 3) throw new InvalidOperationException("Face ring is invalid");
            loops.Add(ring);
        }
        if (loops.Count == 0) throw new InvalidOperationException("Face has no readable ring");
        // Largest absolute area first: rings of 100 ft² and 4 ft² become an outer ring of 100 with
        // one 4 ft² hole, whatever order Revit listed them in.
        loops = loops.OrderByDescending(r => Math.Abs(RoomGeometryMath.SignedArea(r))).ToList();
        frame.Polygons = new() { new EnvelopePolygon { Outer = loops[0], Holes = loops.Skip(1).ToList() } };
        // Diagnostic capture only: retain evidence without presenting it as
        // exact envelope geometry or a measurement-ready area override.
        if (Math.Abs(RoomEnvelopeNormalizer.Area(frame.Polygons) - face.Area) > RoomEnvelopeNormalizer.Tolerance(face.Area))
            throw new InvalidOperationException("Face projection does not conserve area");
        // Normalization runs after the area check, so the check measures the raw projected rings
        // rather than the normalized result.
        frame.Polygons = RoomEnvelopeNormalizer.Polygons(RoomEnvelopeNormalizer.Paths(frame.Polygons));
        return frame;
    }

    /// <summary>Returns uncovered or extending boundary evidence, or null only when the subfaces cover their parent face.</summary>
    internal static MissingBoundaryObservation CheckSubfaceCoverage(Face parent, IEnumerable<Face> pieces)
    {
        // Preset so that every failure path returns this code with the caught message appended to
        // Reason; null is returned only when coverage is proven.
        var observed = new MissingBoundaryObservation { DiagnosticCode = "BOUNDARY_COVERAGE_UNAVAILABLE",
            Reason = "Boundary subfaces do not prove coverage of their parent face" };
        try
        {
            if (parent is not PlanarFace plane) throw new InvalidOperationException("Parent face is nonplanar");
            // Set before any projection so a later failure still reports the parent's area.
            observed.AreaFt2 = parent.Area;
            var n = plane.FaceNormal.Normalize();
            var frame = RoomEnvelopeNormalizer.DiagnosticFrame(new[] { n.X, n.Y, n.Z }, new[] { plane.Origin.X, plane.Origin.Y, plane.Origin.Z });
            // Shared by the parent and every piece. The dot test accepts normals facing either
            // way, as long as they are parallel within 0.999999. Each vertex must also lie within
            // 0.001 ft of the parent plane, so all rings share one frame.
            EnvelopePolygon Capture(Face f)
            {
                if (f is not PlanarFace pf || Math.Abs(pf.FaceNormal.Normalize().DotProduct(n)) < 0.999999)
                    throw new InvalidOperationException("A subface is curved or not coplanar with its parent");
                var loops = new List<List<double[]>>();
                foreach (EdgeArray loop in pf.EdgeLoops)
                {
                    var ring = new List<double[]>();
                    foreach (Edge edge in loop)
                    {
                        var curve = edge.AsCurveFollowingFace(pf);
                        if (curve is not Line) throw new InvalidOperationException("A parent or subface boundary is curved");
                        var p = curve.GetEndPoint(0);
                        if (Math.Abs((p - plane.Origin).DotProduct(n)) > 0.001)
                            throw new InvalidOperationException("A subface lies off the parent plane");
                        ring.Add(RoomEnvelopeNormalizer.Project(frame, new[] { p.X, p.Y, p.Z }));
                    }
                    if (ring.Count < 3) throw new InvalidOperationException("A parent or subface loop is invalid");
                    loops.Add(ring);
                }
                if (loops.Count == 0) throw new InvalidOperationException("A parent or subface has no readable loop");
                loops = loops.OrderByDescending(r => Math.Abs(RoomGeometryMath.SignedArea(r))).ToList();
                var polygon = new EnvelopePolygon { Outer = loops[0], Holes = loops.Skip(1).ToList() };
                if (Math.Abs(RoomEnvelopeNormalizer.Area(new[] { polygon }) - f.Area) > RoomEnvelopeNormalizer.Tolerance(f.Area))
                    throw new InvalidOperationException("Projected face loops do not conserve measured area");
                return polygon;
            }
            // An empty polygon list yields a null frame rather than an empty geometry.
            EnvelopeGeometry Geometry(List<EnvelopePolygon> polygons) => polygons.Count == 0 ? null :
                new EnvelopeGeometry { Origin = frame.Origin, Normal = frame.Normal, AxisU = frame.AxisU, AxisV = frame.AxisV, Polygons = polygons };
            var parentPolygon = Capture(parent);
            // Any single bad piece throws, which sends the whole check to the catch instead of
            // skipping that piece.
            var children = pieces.Select(Capture).ToList();
            // On failure the parent area held in AreaFt2 is replaced by the uncovered area. For
            // example, a 100 ft² parent with 98 ft² covered reports 2.0000 ft² uncovered.
            if (RoomEnvelopeNormalizer.SubfacesCoverParent(new[] { parentPolygon }, children, out var uncovered, out var excess)) return null;
            observed.AreaFt2 = uncovered;
            observed.Reason = FormattableString.Invariant($"Boundary subfaces leave {uncovered:F4} ft² unaccounted and extend {excess:F4} ft² beyond a {parent.Area:F4} ft² parent face");
            // The first list of the difference goes to MeasuredFrame and the second to
            // ExcessFrame; either is null when its list is empty.
            var difference = RoomEnvelopeNormalizer.SubfaceCoverageDifferences(new[] { parentPolygon }, children);
            observed.MeasuredFrame = Geometry(difference.Item1);
            observed.ExcessFrame = Geometry(difference.Item2);
            observed.DiagnosticAreaBasis = "COVERAGE_DIFFERENCE";
            return observed;
        }
        catch (Exception ex) { observed.Reason += "; " + ex.Message; return observed; }
    }

    /// <summary>
    /// Area and a diagnostic frame are captured before the horizontal check, so vertical or sloped
    /// faces still return evidence. Only faces whose |Z normal| is within 1e-6 of 1 get a ROOF or
    /// FLOOR kind and XY polygons. A failure sets Kind to UNKNOWN and clears Polygons, but keeps
    /// AreaFt2, DiagnosticAreaBasis and MeasuredFrame as already set.
    /// </summary>
    internal static MissingBoundaryObservation CaptureMissing(Space space, Face face, string reason)
    {
        var m = new MissingBoundaryObservation { Reason = reason };
        try
        {
            if (face == null) throw new InvalidOperationException("No readable subface geometry");
            m.AreaFt2 = face.Area;
            // A NaN, infinite, zero or negative area leaves DiagnosticAreaBasis unset.
            if (double.IsFinite(m.AreaFt2) && m.AreaFt2 > 0) m.DiagnosticAreaBasis = "MEASURED_FACE";
            // The frame is optional evidence here: a projection failure leaves MeasuredFrame unset
            // and does not abort classification.
            try { m.MeasuredFrame = CapturePlanarDiagnosticFrame(face); } catch { }
            if (face is not PlanarFace pf || Math.Abs(Math.Abs(pf.FaceNormal.Z) - 1.0) > 1e-6)
                throw new InvalidOperationException("The missing face is vertical, sloped or nonplanar");
            var n = pf.FaceNormal.Normalize();
            // Probes the centroids of at most 12 triangles at 0.025, 0.05 and 0.1 ft on both sides
            // of the face, giving up to 36 inside/outside pairs. OrientOutward uses these pairs to
            // choose the outward normal.
            var tri = pf.Triangulate();
            var exposures = new List<(bool Inside, bool Outside)>();
            if (tri != null)
                for (var t = 0; t < tri.NumTriangles && t < 12; t++)
                {
                    var tr = tri.get_Triangle(t);
                    var q = (tr.get_Vertex(0) + tr.get_Vertex(1) + tr.get_Vertex(2)) / 3.0;
                    foreach (var delta in new[] { 0.025, 0.05, 0.1 })
                        exposures.Add((space.IsPointInSpace(q + n * delta), space.IsPointInSpace(q - n * delta)));
                }
            var oriented = RoomEnvelopeNormalizer.OrientOutward(new[] { n.X, n.Y, n.Z }, exposures);
            // An outward normal pointing up means the space lies below the face, so it is a roof;
            // otherwise it is a floor.
            m.Kind = oriented[2] > 0 ? "ROOF" : "FLOOR";

            // Rings keep only X and Y because the face is horizontal; Z values are collected
            // separately to confirm flatness.
            var loops = new List<List<double[]>>(); var zs = new List<double>();
            foreach (EdgeArray loop in pf.EdgeLoops)
            {
                var ring = new List<double[]>();
                foreach (Edge edge in loop)
                {
                    var curve = edge.AsCurveFollowingFace(pf);
                    if (curve is not Line) throw new InvalidOperationException("The missing face has a curved boundary");
                    var p = curve.GetEndPoint(0); ring.Add(new[] { p.X, p.Y }); zs.Add(p.Z);
                }
                if (ring.Count < 3) throw new InvalidOperationException("The missing face has an invalid ring");
                loops.Add(ring);
            }
            // The loop count is tested first, so Max and Min never run on an empty list. Vertices
            // may spread at most 0.001 ft in Z.
            if (loops.Count == 0 || zs.Max() - zs.Min() > 0.001)
                throw new InvalidOperationException("The missing face is not a single horizontal plane");
            loops = loops.OrderByDescending(r => Math.Abs(RoomGeometryMath.SignedArea(r))).ToList();
            m.Polygons = new() { new EnvelopePolygon { Outer = loops[0], Holes = loops.Skip(1).ToList() } };
            // Elevation is the mean Z of all vertices across all rings.
            m.ElevationFt = zs.Average();
            // The area is compared in plan directly, with no frame, since a horizontal face
            // projects onto XY without distortion.
            if (Math.Abs(RoomEnvelopeNormalizer.Area(m.Polygons) - m.AreaFt2) > RoomEnvelopeNormalizer.Tolerance(m.AreaFt2))
                throw new InvalidOperationException("The missing face loops do not conserve its measured area");
        }
        catch (Exception ex) { m.Kind = "UNKNOWN"; m.Polygons.Clear(); m.Reason += "; " + ex.Message; }
        return m;
    }

    /// <summary>
    /// On any failure the piece keeps Surface and Source, and FallbackReason holds the message. A
    /// failure before the frame is stored leaves Geometry unset. The surface passed in is mutated
    /// in place: orientation, boundary condition and surface key.
    /// </summary>
    internal static EnvelopePiece Capture(Document host, Space space, Document doc, Element element,
        RevitLinkInstance link, Face face, HvacSurface surface, List<Space> allSpaces, OpeningGeometryExtractor openings)
    {
        var src = OpeningGeometryExtractor.Reference(host, doc, element, link);
        var piece = new EnvelopePiece { Surface = surface, Source = src };
        try
        {
            // Message prefixes such as NESTED_LINK_OCCURRENCE and NORMAL_ORIENTATION_ are read
            // back in the catch below, so keep them stable.
            if (element is RevitLinkInstance) throw new InvalidOperationException("NESTED_LINK_OCCURRENCE: The complete linked-element occurrence path cannot be resolved. No partial identity was normalized.");
            if (face is not PlanarFace pf) throw new InvalidOperationException("NONPLANAR_FACE: Curved/nonplanar geometry retained on the explicit legacy path.");
            var n = pf.FaceNormal.Normalize();
            var exposures = new List<(bool Inside, bool Outside)>();
            var samples = new List<XYZ>();
            // Samples are the bounding-box midpoint (only if it lies on the face) plus strided
            // triangle centroids, capped at nine in total. With 40 triangles the stride is 5, so
            // indices 0, 5 … 35 give eight centroids. Sampling errors are swallowed because
            // probing below works with whatever samples exist.
            try
            {
                var box = pf.GetBoundingBox();
                if (box != null)
                {
                    var mid = new UV((box.Min.U + box.Max.U) / 2.0, (box.Min.V + box.Max.V) / 2.0);
                    if (pf.IsInside(mid)) samples.Add(pf.Evaluate(mid));
                }
                var triangulation = pf.Triangulate();
                if (triangulation != null && triangulation.NumTriangles > 0)
                {
                    var stride = Math.Max(1, triangulation.NumTriangles / 8);
                    for (var index = 0; index < triangulation.NumTriangles && samples.Count < 9; index += stride)
                    {
                        var triangle = triangulation.get_Triangle(index);
                        samples.Add((triangle.get_Vertex(0) + triangle.get_Vertex(1) + triangle.get_Vertex(2)) / 3.0);
                    }
                }
            }
            catch { /* Point-based probing below remains the measured validation path. */ }
            // Each sample is tested at three depths on both sides; a probe that throws is dropped
            // rather than counted.
            foreach (var sample in samples)
                foreach (var delta in new[] { 0.025, 0.05, 0.1 })
                {
                    try { exposures.Add((space.IsPointInSpace(sample + n * delta), space.IsPointInSpace(sample - n * delta))); } catch { /* Degenerate sample. */ }
                }
            // Orientation is fixed before the frame is built, so the projected rings and later
            // wall probes use the outward normal rather than Revit's face normal.
            var oriented = RoomEnvelopeNormalizer.OrientOutward(new[] { n.X, n.Y, n.Z }, exposures);
            var normal = new XYZ(oriented[0], oriented[1], oriented[2]);
            RoomEnvelopeNormalizer.ApplyOutwardWallOrientation(surface, oriented);
            var origin = pf.Origin;
            var frame = RoomEnvelopeNormalizer.Frame(new[] { normal.X, normal.Y, normal.Z }, new[] { origin.X, origin.Y, origin.Z });
            var loops = new List<List<double[]>>();
            foreach (EdgeArray loop in pf.EdgeLoops)
            {
                var ring = new List<double[]>();
                foreach (Edge edge in loop)
                {
                    var curve = edge.AsCurveFollowingFace(pf);
                    if (curve is not Line) throw new InvalidOperationException("CURVED_BOUNDARY: Curves cannot be marked exact by tessellating them into a normalized plane.");
                    var p = curve.GetEndPoint(0);
                    ring.Add(RoomEnvelopeNormalizer.Project(frame, new[] { p.X, p.Y, p.Z }));
                }
                loops.Add(ring);
            }
            loops = loops.OrderByDescending(r => Math.Abs(RoomGeometryMath.SignedArea(r))).ToList();
            // Ordering an empty list is harmless; the count check afterwards still rejects it.
            if (loops.Count == 0) throw new InvalidOperationException("FACE_LOOPS_UNAVAILABLE: No readable room-face loops.");
            frame.Polygons = new() { new EnvelopePolygon { Outer = loops[0], Holes = loops.Skip(1).ToList() } };
            if (Math.Abs(RoomEnvelopeNormalizer.Area(frame.Polygons) - pf.Area) > RoomEnvelopeNormalizer.Tolerance(pf.Area))
                throw new InvalidOperationException("FACE_AREA_MISMATCH: Projected loops do not conserve the measured Revit subface area.");
            // The JSON round trip stores an independent copy of the frame. Later replacement of
            // frame.Polygons by ReconstructClassifiedFace therefore does not change the recorded
            // wire.
            if (RoomEnvelopeNormalizer.CompleteSourceIdentity(src))
                surface.MeasuredWires.Add(new EnvelopeWireEvidence { SourceIdentity = src.Identity, Geometry = Newtonsoft.Json.JsonConvert.DeserializeObject<EnvelopeGeometry>(Newtonsoft.Json.JsonConvert.SerializeObject(frame))! });

            var provenCompleteFace = false;
            // For walls, a proven complete face is tried first. Only when it fails are same-phase
            // neighbours sampled to set exposure.
            if (surface.SurfaceType == "WALL")
            {
                provenCompleteFace = openings.AdjacentSpaces.ProvesCompleteFace(host, space, element, link, src, frame, allSpaces);
                if (!provenCompleteFace)
                {
                    // Wall samples decide interior, exterior and adjacent-space
                    // exposure.
                    var wallProbeResults = new List<bool>();
                    // Each outer vertex is pulled 20% toward the vertex centroid. Vertex (10, 0)
                    // with centroid (5, 2) becomes (9, 0.4). Points outside the outer ring or
                    // inside a hole are skipped.
                    var ring = loops[0];
                    var boundaryCentroid = new[] { ring.Average(p => p[0]), ring.Average(p => p[1]) };
                    foreach (var p in ring)
                    {
                        // Move materially inside the face boundary while skipping
                        // points that fall within interior loops.
                        var local = new[] { p[0] * 0.8 + boundaryCentroid[0] * 0.2, p[1] * 0.8 + boundaryCentroid[1] * 0.2 };
                        if (!RoomGeometryMath.Contains(loops[0], local) ||
                            loops.Skip(1).Any(h => RoomGeometryMath.Contains(h, local))) continue;
                        var model = RoomEnvelopeNormalizer.ModelPoint(frame, local);
                        var test = new XYZ(model[0], model[1], model[2]);
                        // A probe 0.05 ft behind the face must be inside this space. If it is not,
                        // but the point in front is, the outward normal is contradicted and the
                        // face falls back as assumed exposure. Otherwise the point is just
                        // skipped.
                        if (!space.IsPointInSpace(test - normal * 0.05)) { if (space.IsPointInSpace(test + normal * 0.05)) throw new InvalidOperationException("NORMAL_ORIENTATION_CONFLICT: Exposure samples disagree with the verified outward normal."); continue; }
                        // The probe reaches past the wall's thickness: a 0.5 ft wall is probed
                        // 0.55 ft out, so it lands inside any neighbouring space.
                        var elementProbeDepth = element is Wall probeWall
                            ? Math.Max(0.0, probeWall.Width) + 0.05
                            : 0.05;
                        var probe = test + normal * elementProbeDepth;
                        try
                        {
                            // A neighbour counts only if it is a different space in the same
                            // phase, passes the CouldContain prefilter and contains the probe. A
                            // test that throws aborts the face instead of being read as no
                            // neighbour.
                            wallProbeResults.Add(allSpaces.Any(s => s.Id != space.Id &&
                                s.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() == space.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() &&
                                openings.CouldContain(s, probe) && s.IsPointInSpace(probe)));
                        }
                        catch (Exception ex)
                        { throw new InvalidOperationException("EXPOSURE_REVIEW: A neighboring Space could not be tested; absence of a neighbor has not been assumed.", ex); }
                    }
                    // An InvalidOperationException from the exposure decision marks the surface as
                    // assumed outdoors. The key is rebuilt before rethrowing, so the fallback
                    // piece carries a consistent key.
                    try { RoomEnvelopeNormalizer.ApplySampledWallExposure(surface, wallProbeResults); }
                    catch (InvalidOperationException)
                    {
                        surface.BoundaryCondition = "OUTDOORS";
                        surface.BoundarySource = "ASSUMED";
                        surface.SurfaceKey = RoomGeometryMath.BuildSurfaceKey(surface.BoundaryElementKey, surface.SurfaceType, surface.Orientation, surface.BoundaryCondition);
                        throw new InvalidOperationException("MIXED_EXPOSURE: Same-phase room-adjacency samples disagree or cannot be established on this face; retained for review as assumed outdoors.");
                    }
                }
                // The key is rebuilt from the exposure just decided. For a proven face it is
                // rebuilt again once adjacency is applied.
                surface.SurfaceKey = RoomGeometryMath.BuildSurfaceKey(surface.BoundaryElementKey, surface.SurfaceType, surface.Orientation, surface.BoundaryCondition);
            }
            piece.Geometry = frame;
            // Openings are extracted in this frame and checked against it before proven-wall
            // adjacency uses them together with any ignored host inserts.
            piece.Openings = openings.Extract(host, doc, element, link, frame);
            RoomEnvelopeNormalizer.VerifyWholeAssemblyApertures(frame, piece.Openings);
            if (surface.SurfaceType == "WALL" && provenCompleteFace)
            {
                RoomEnvelopeNormalizer.ApplyProvenWallAdjacency(surface, piece.Openings, openings.HasIgnoredHostInserts(host, doc, element, link));
                surface.SurfaceKey = RoomGeometryMath.BuildSurfaceKey(surface.BoundaryElementKey, surface.SurfaceType, surface.Orientation, surface.BoundaryCondition);
            }
            // Only faces with holes are rebuilt from classified openings; single-ring faces keep
            // their projected polygon.
            if (loops.Count > 1) frame.Polygons = RoomEnvelopeNormalizer.ReconstructClassifiedFace(frame, piece.Openings);
            // The default signature combines document id, type UniqueId and the serialized layer
            // stack. It is replaced by a per-layer array of material, function and width when the
            // type has a compound structure whose every material resolves.
            src.ConstructionSignature = OpeningGeometryExtractor.DocumentId(doc) + "|" + doc.GetElement(element.GetTypeId())?.UniqueId + "|" + Newtonsoft.Json.JsonConvert.SerializeObject(surface.RevitLayerStack);
            if (doc.GetElement(element.GetTypeId()) is HostObjAttributes hostType)
            {
                var compound = hostType.GetCompoundStructure();
                if (compound != null && compound.LayerCount > 0 && compound.GetLayers().All(layer => doc.GetElement(layer.MaterialId) != null))
                    src.ConstructionSignature = Newtonsoft.Json.JsonConvert.SerializeObject(compound.GetLayers().Select(layer => new object[] {
                        OpeningGeometryExtractor.DocumentId(doc), doc.GetElement(layer.MaterialId)?.UniqueId,
                        layer.Function.ToString(), layer.Width }));
            }
            piece.ConstructionSignature = src.ConstructionSignature;
            // Measured from the final polygons, after any reconstruction of faces with holes.
            src.ContributedArea = RoomEnvelopeNormalizer.Area(frame.Polygons);
        }
        catch (Exception ex)
        {
            // Orientation conflicts still yield usable evidence: floors are assumed GROUND and
            // everything else OUTDOORS, with an EXPOSURE_REVIEW reason. Other failures store the
            // raw message and leave the boundary condition as it was.
            if (ex.Message.StartsWith("NORMAL_ORIENTATION_", StringComparison.Ordinal))
            {
                surface.BoundaryCondition = surface.SurfaceType == "FLOOR" ? "GROUND" : "OUTDOORS";
                surface.BoundarySource = "ASSUMED";
                surface.SurfaceKey = RoomGeometryMath.BuildSurfaceKey(surface.BoundaryElementKey, surface.SurfaceType, surface.Orientation, surface.BoundaryCondition);
                piece.FallbackReason = "EXPOSURE_REVIEW: " + ex.Message;
            }
            else piece.FallbackReason = ex.Message;
            // Every failure is logged with the space id and source identity, whichever branch
            // above ran.
            Command.LogMessage($"Space {space.Id}, source {src.Identity}: {ex.Message}");
        }
        return piece;
    }
}
