/*
 * Decides whether a Space's wall face is fully covered by faces of other Spaces in the same phase.
 * For each of those Spaces it measures the vertical wall faces and turns each into a polygon set
 * in its own face frame. It then hands them, with the wall's width, to
 * RoomEnvelopeNormalizer.CompleteAdjacentWallCoverage. Each Space's faces are measured once and
 * cached in the instance, so one index is meant to be reused across all Spaces of one export. Any
 * exception while proving coverage is logged and counts as not proven.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;

namespace BrariVia
{
    /// <summary>
    /// Per-export cache of the other Spaces' measured wall faces, used to prove that opposite
    /// same-phase Space faces cover a wall face completely (RoomEnvelopeNormalizer.CompleteAdjacentWallCoverage).
    /// </summary>
    internal sealed class AdjacentSpaceCoverageIndex
    {
        /// <summary>
        /// Keyed by the other Space's id. An entry holds that Space's readable wall faces and may
        /// be empty.
        /// </summary>
        private readonly Dictionary<ElementId, List<AdjacentWallFaceEvidence>> evidence = new();

        internal bool ProvesCompleteFace(Document host, Space space, Element element, RevitLinkInstance link,
            EnvelopeSource src, EnvelopeGeometry frame, List<Space> allSpaces)
        {
            try
            {
                // Coverage is only attempted for walls, and only when CompleteSourceIdentity
                // accepts the face's source.
                if (element is not Wall wall || !RoomEnvelopeNormalizer.CompleteSourceIdentity(src)) return false;
                var phaseId = space.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId();
                // The phase is compared across Spaces by element id and passed on as its UniqueId.
                // A Space whose phase doesn't resolve can never be proven covered.
                var phase = phaseId == null ? null : host.GetElement(phaseId)?.UniqueId;
                if (string.IsNullOrWhiteSpace(phase)) return false;
                // Candidates are all other Spaces with the same phase element id. A null list
                // yields no evidence, and the result then rests on an empty set.
                var facts = (allSpaces ?? new List<Space>())
                    .Where(other => other.Id != space.Id && other.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() == phaseId)
                    .SelectMany(other => Evidence(host, other, phase));
                return RoomEnvelopeNormalizer.CompleteAdjacentWallCoverage(frame, phase, src.Identity, wall.Width, facts);
            }
            catch (Exception ex)
            {
                Command.LogMessage($"Adjacent coverage for Space {space.Id}: {ex.Message}");
                return false;
            }
        }

        private List<AdjacentWallFaceEvidence> Evidence(Document host, Space other, string phase)
        {
            // The entry is stored before measuring. If measuring throws, the Space stays cached
            // with the faces added so far, possibly none, and is not measured again.
            if (evidence.TryGetValue(other.Id, out var cached)) return cached;
            var facts = new List<AdjacentWallFaceEvidence>();
            evidence[other.Id] = facts;
            var results = new SpatialElementGeometryCalculator(host, new SpatialElementBoundaryOptions
            {
                SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
            }).CalculateSpatialElementGeometry(other);
            foreach (Face face in results.GetGeometry().Faces)
                foreach (var subface in results.GetBoundaryFaceInfo(face))
                {
                    // Keeps only planar subfaces with a normal Z component within 1e-6 of zero,
                    // which are vertical faces, whose boundary element resolves to a Wall.
                    if (subface.GetSubface() is not PlanarFace pf || Math.Abs(pf.FaceNormal.Z) > 1e-6 ||
                        !Command.TryResolveBoundaryElement(host, subface, out var doc, out var element, out var link, out _) ||
                        element is not Wall)
                        continue;
                    try
                    {
                        var n = pf.FaceNormal.Normalize();
                        var box = pf.GetBoundingBox();
                        // Samples the point at the centre of the face's UV bounding box.
                        var sample = pf.Evaluate(new UV((box.Min.U + box.Max.U) / 2.0, (box.Min.V + box.Max.V) / 2.0));
                        // Tests at 0.025, 0.05 and 0.1 along and against the normal whether the
                        // sample point lies inside the Space. OrientOutward uses these pairs to
                        // pick the outward direction.
                        var outward = RoomEnvelopeNormalizer.OrientOutward(new[] { n.X, n.Y, n.Z }, new[] { 0.025, 0.05, 0.1 }
                            .Select(d => (other.IsPointInSpace(sample + n * d), other.IsPointInSpace(sample - n * d))));
                        var frame = RoomEnvelopeNormalizer.Frame(outward, new[] { pf.Origin.X, pf.Origin.Y, pf.Origin.Z });
                        var rings = new List<List<double[]>>();
                        foreach (EdgeArray loop in pf.EdgeLoops)
                        {
                            var ring = new List<double[]>();
                            foreach (Edge edge in loop)
                            {
                                // Each edge adds only its start point, following the face's
                                // orientation, so a loop becomes a ring of vertices without
                                // repeated shared end points.
                                var p = edge.AsCurveFollowingFace(pf).GetEndPoint(0);
                                ring.Add(RoomEnvelopeNormalizer.Project(frame, new[] { p.X, p.Y, p.Z }));
                            }
                            rings.Add(ring);
                        }
                        // The ring with the largest absolute area becomes the outer boundary and
                        // every other ring a hole.
                        rings = rings.OrderByDescending(r => Math.Abs(RoomGeometryMath.SignedArea(r))).ToList();
                        frame.Polygons = RoomEnvelopeNormalizer.Polygons(RoomEnvelopeNormalizer.Paths(new[]
                        {
                            new EnvelopePolygon { Outer = rings[0], Holes = rings.Skip(1).ToList() }
                        }));
                        facts.Add(new AdjacentWallFaceEvidence
                        {
                            PhaseUniqueId = phase,
                            SourceIdentity = OpeningGeometryExtractor.Reference(host, doc, element, link).Identity,
                            Geometry = frame
                        });
                    }
                    catch (InvalidOperationException)
                    {
                        // An unreadable face proves nothing; it simply adds no evidence.
                    }
                }
            return facts;
        }
    }
}
