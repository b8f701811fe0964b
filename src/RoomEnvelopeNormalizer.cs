/*
 * Turns a room's envelope pieces into merged, keyed thermal surfaces and openings, and attaches
 * review issues wherever exposure, openings or provenance cannot be proven. Each face lives in a
 * planar frame (origin, unit normal, U and V axes) with 2D polygons; these are quantized to six
 * decimals, converted to Clipper paths, combined with union, intersect and difference, and turned
 * back into canonical rings. Normalize is the main path: pieces of any source with a failed piece
 * pass through as flagged fallbacks, and the rest are grouped by plane and thermal identity,
 * merged in the first member's frame and split into connected polygons. Each polygon then receives
 * source contributions and clipped openings. Outline helpers match room segments to normalized
 * vertical faces, split or merge segments, and check that loop area is conserved; diagnostic
 * helpers turn missing-boundary observations into hashed records and warning text.
 */
using Clipper2Lib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace BrariVia
{
    public static class RoomEnvelopeNormalizer
    {
        /// <summary>
        /// Version is written to NormalizationVersion on every surface Normalize builds, and
        /// surfaces with other values take the legacy paths. Precision is the decimal-place count
        /// used both by Q and by every Clipper operation here.
        /// </summary>
        public const int Version=1,Precision=6;
        /// <summary>
        /// PlaneToleranceFt is a relative factor (area tolerance per square foot, and collinearity
        /// per foot in CoalesceOutline). OutlineWireToleranceFt bounds distances from a plane and
        /// gaps at segment ends. AreaToleranceFt2 is the floor of Tolerance and also the minimum
        /// accepted wall width.
        /// </summary>
        public const double PlaneToleranceFt=.0001,OutlineWireToleranceFt=.001,AreaToleranceFt2=.01;
        /// <summary>
        /// Partition and the naming step detect virtual boundaries by this prefix with an ordinal
        /// StartsWith, so issue text added for them must keep it exactly.
        /// </summary>
        public const string VirtualBoundaryReview="VIRTUAL_BOUNDARY_REVIEW:";
        /// <summary>
        /// The same text is appended to downgraded diagnostic reasons and later searched for by
        /// PreserveUnavailableDiagnosticWarning, so both depend on this one constant.
        /// </summary>
        const string InvalidDiagnosticPolygon="Diagnostic polygon could not be represented safely";
        /// <summary>
        /// Uses the larger of an absolute floor and a relative share: a 50 ft² area gives max(0.01,
        /// 0.005) = 0.01 ft², and a 1000 ft² area gives 0.1 ft².
        /// </summary>
        public static double Tolerance(double area)=>Math.Max(AreaToleranceFt2,area*PlaneToleranceFt);
        /// <summary>
        /// Works on the absolute area with a 1e-8 floor, so it stays positive for tiny or
        /// negatively signed areas; a 20 ft² aperture gets 0.002 ft².
        /// </summary>
        public static double ApertureTolerance(double area)=>Math.Max(1e-8,Math.Abs(area)*PlaneToleranceFt);
        /// <summary>
        /// Rounds half away from zero to six decimals; adding 0 turns a negative zero into positive
        /// zero, so a value such as -0.0000004 encodes as 0 and not -0 in JSON keys and hashes.
        /// </summary>
        static double Q(double value)=>Math.Round(value,Precision,MidpointRounding.AwayFromZero)+0;
        /// <summary>
        /// Compact JSON is the canonical string used here for ordinal sorting, grouping, hashing
        /// and deep copies, so property order in the serialized types affects every key.
        /// </summary>
        static string Encode(object value)=>JsonConvert.SerializeObject(value,Formatting.None);
        /// <summary>
        /// Keeps the first 8 bytes of a SHA-256 over the JSON encoding, giving 16 lowercase hex
        /// characters; equal encodings always produce equal keys.
        /// </summary>
        public static string Key(object value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Encode(value)))[..8]).ToLowerInvariant();
        /// <summary>
        /// Appends incoming issues in order and skips any already present, including repeats within
        /// incoming itself, because each add is visible to later Contains checks. A null incoming
        /// is treated as empty, but existing must be a list.
        /// </summary>
        public static void MergeIssues(IList<string> existing,IEnumerable<string> incoming)
        { foreach(var issue in incoming??Enumerable.Empty<string>()) if(!existing.Contains(issue)) existing.Add(issue); }
        /// <summary>
        /// Turns the surface into an assumed adiabatic interior boundary that still needs review.
        /// </summary>
        public static void MarkVirtualBoundary(HvacSurface surface)
        {
            surface.BoundaryCondition="INTERIOR_ADIABATIC";
            surface.BoundarySource="ASSUMED";
            // The key must be rebuilt after the boundary condition changes because the condition
            // is one of its inputs; otherwise the surface would keep a key built for its old
            // condition.
            surface.SurfaceKey=RoomGeometryMath.BuildSurfaceKey(surface.BoundaryElementKey,surface.SurfaceType,surface.Orientation,surface.BoundaryCondition);
            surface.NormalizationIssues??=new();
            // Because of the prefix, Partition keeps these surfaces apart from ordinary walls, and
            // the final naming calls them virtual boundaries.
            MergeIssues(surface.NormalizationIssues,new[]{VirtualBoundaryReview+" Revit room/space separation line is a virtual boundary, not an opaque wall. Review adjacent conditions and explicitly accept an adiabatic approximation before calculating."});
        }
        /// <summary>
        /// Exports outdoor or ground surfaces (case-insensitive) and any surface carrying at least
        /// one issue; a null surface, or an interior surface with no issues, is not exported.
        /// </summary>
        public static bool ShouldExportSurface(HvacSurface surface)
        { return surface!=null&&(string.Equals(surface.BoundaryCondition,"OUTDOORS",StringComparison.OrdinalIgnoreCase)||string.Equals(surface.BoundaryCondition,"GROUND",StringComparison.OrdinalIgnoreCase)||(surface.NormalizationIssues?.Count??0)>0); }
        /// <summary>
        /// Only surfaces at a version other than the current one that carry openings get the issue;
        /// null, current-version and opening-free surfaces are left unchanged.
        /// </summary>
        public static void MarkLegacyOpeningReview(HvacSurface surface)
        { if(surface==null||surface.NormalizationVersion==RoomEnvelopeNormalizer.Version||surface.Openings==null||surface.Openings.Count==0)return; surface.NormalizationIssues??=new(); MergeIssues(surface.NormalizationIssues,new[]{"OPENING_CLASSIFICATION_REQUIRED: This fallback surface has host-wide openings without verified room-clipped footprints. Review the opening geometry and classification before calculating."}); }
        /// <summary>
        /// Throws if any unresolved ID exists; a null sequence counts as empty and returns
        /// normally.
        /// </summary>
        public static void RequireClassifiedHostedInserts(IEnumerable<string> unresolvedIds)
        {
            // Ordinal sorting keeps the exception message identical for the same set of IDs
            // whatever the input order.
            var ids=(unresolvedIds?? Enumerable.Empty<string>()).OrderBy(id=>id,StringComparer.Ordinal).ToList();
            if(ids.Count>0) throw new InvalidOperationException("OPENING_CLASSIFICATION_REQUIRED: Hosted elements "+string.Join(", ",ids)+" may cut the host, but their aperture and thermal classification are unverified. Review these elements before normalized export.");
        }
        /// <summary>
        /// Only a WALL with verified adjacency becomes INTERIOR_ADIABATIC; a FLOOR becomes GROUND,
        /// and every other kind, including an unverified wall or a roof, becomes OUTDOORS. The
        /// source is ASSUMED in every case, and the kind match is case-sensitive.
        /// </summary>
        public static (string,string) ClassifyExposure(string kind,bool verifiedWallAdjacency)
        { if(kind=="WALL"&&verifiedWallAdjacency) return("INTERIOR_ADIABATIC","ASSUMED"); return(kind=="FLOOR"?"GROUND":"OUTDOORS","ASSUMED"); }
        /// <summary>
        /// Records geometrically proven adjacency as an adiabatic interior wall, yet still leaves a
        /// review issue, because adjacent temperature remains unknown.
        /// </summary>
        public static void MarkProvenWallAdjacency(HvacSurface surface)
        {
            if(surface==null) throw new ArgumentNullException(nameof(surface));
            var exposure=ClassifyExposure("WALL",true);
            surface.BoundaryCondition=exposure.Item1;
            surface.BoundarySource=exposure.Item2;
            surface.NormalizationIssues??=new();
            // Earlier issues that rested only on the wall type saying Interior are removed before
            // the stronger evidence message is added, so the two do not both remain.
            surface.NormalizationIssues.RemoveAll(issue=>issue.StartsWith("EXPOSURE_REVIEW: Wall type says Interior,",StringComparison.Ordinal));
            MergeIssues(surface.NormalizationIssues,new[]{"EXPOSURE_REVIEW: Opposite same-phase Space faces cover this wall, establishing interior adjacency. Adjacent temperature is not established; explicitly review and accept the proposed adiabatic approximation before calculating."});
        }
        /// <summary>
        /// Proof of opposite faces covers only wall material; any opening piece or ignored hosted
        /// insert sends the wall to OUTDOORS with a review issue instead of calling it adjacent.
        /// </summary>
        public static void ApplyProvenWallAdjacency(HvacSurface surface,IEnumerable<EnvelopeOpeningPiece> openings,bool hasIgnoredHostInserts=false)
        {
            if(surface==null) throw new ArgumentNullException(nameof(surface));
            // A null openings sequence counts as empty, so a null together with
            // hasIgnoredHostInserts false reaches MarkProvenWallAdjacency.
            if(hasIgnoredHostInserts||(openings??Enumerable.Empty<EnvelopeOpeningPiece>()).Any())
            {
                var exposure=ClassifyExposure("WALL",false);
                surface.BoundaryCondition=exposure.Item1;
                surface.BoundarySource=exposure.Item2;
                surface.NormalizationIssues??=new();
                MergeIssues(surface.NormalizationIssues,new[]{"EXPOSURE_REVIEW: Opposite Space faces cover the measured wall material, but opening regions or unclassified hosted cuts are not proven adjacent. Review the wall and hosted elements before calculating."});
                return;
            }
            MarkProvenWallAdjacency(surface);
        }
        /// <summary>
        /// Returns true only when evidence faces of the same phase and source, facing the opposite
        /// way and offset by the wall width, together cover the whole target polygon area once
        /// projected into the target frame.
        /// </summary>
        public static bool CompleteAdjacentWallCoverage(EnvelopeGeometry target,string phaseUniqueId,string sourceIdentity,double wallWidthFt,IEnumerable<AdjacentWallFaceEvidence> evidence)
        {
            // Targets with holes, blank identities, and widths outside (0.01, 10] ft or not finite
            // are refused up front; reaching the end of a check is never a substitute for these
            // guards.
            if(target==null||target.Polygons==null||target.Polygons.Any(p=>p?.Holes==null||p.Holes.Count>0)||string.IsNullOrWhiteSpace(phaseUniqueId)||string.IsNullOrWhiteSpace(sourceIdentity)||!double.IsFinite(wallWidthFt)||wallWidthFt<=AreaToleranceFt2||wallWidthFt>10) return false;
            // Any exception inside, such as a degenerate normal from Unit or a missing vertex
            // array, results in false and is never thrown.
            try
            {
                var normal=Unit(target.Normal);
                var targetArea=Union(Paths(target.Polygons));
                // A target with effectively zero area cannot be covered in a meaningful way, so it
                // is refused.
                if(Math.Abs(Clipper.Area(targetArea))<=1e-8)return false;
                var covered=new PathsD();
                foreach(var fact in evidence?? Enumerable.Empty<AdjacentWallFaceEvidence>())
                {
                    if(fact?.Geometry==null||fact.PhaseUniqueId!=phaseUniqueId||fact.SourceIdentity!=sourceIdentity)continue;
                    var other=fact.Geometry;
                    var otherNormal=Unit(other.Normal);
                    // Requires anti-parallel normals within about 0.08 degrees, since
                    // acos(0.999999) is roughly 0.0014 rad; same-direction or oblique faces are
                    // skipped.
                    if(Dot(normal,otherNormal)>-.999999)continue;
                    // delta is the other frame origin's signed offset along the target normal. It
                    // must be positive, meaning on the side the normal points to, and within 0.001
                    // ft of the width: for a 0.5 ft wall, 0.5004 passes and 0.502 fails.
                    var delta=Dot(other.Origin.Zip(target.Origin,(a,b)=>a-b).ToArray(),normal);
                    if(delta<=0||Math.Abs(delta-wallWidthFt)>OutlineWireToleranceFt)continue;
                    // Every vertex of the evidence face, rebuilt in model space, must also sit at
                    // the wall-width offset, so a face whose origin fits but whose vertices leave
                    // that plane is skipped.
                    if(other.Polygons.SelectMany(p=>p.Holes.Prepend(p.Outer)).SelectMany(ring=>ring).Any(v=>{double reconstructed=Dot(ModelPoint(other,v).Zip(target.Origin,(a,b)=>a-b).ToArray(),normal);return !double.IsFinite(reconstructed)||Math.Abs(reconstructed-wallWidthFt)>OutlineWireToleranceFt;}))continue;
                    // Evidence polygons are carried through model space into the target's U/V
                    // frame so they can be compared with the target paths directly.
                    var projected=other.Polygons.Select(p=>new EnvelopePolygon{Outer=p.Outer.Select(v=>Project(target,ModelPoint(other,v))).ToList(),Holes=p.Holes.Select(h=>h.Select(v=>Project(target,ModelPoint(other,v))).ToList()).ToList()}).ToList();
                    covered.AddRange(Paths(projected));
                }
                // With no usable evidence there is nothing to prove coverage, so the result is
                // false.
                if(covered.Count==0)return false;
                // Only uncovered target area counts: evidence extending past the target is
                // ignored, and more than 1e-10 ft² of leftover target area makes the result false.
                return Math.Abs(Clipper.Area(Difference(targetArea,Union(covered))))<=1e-10;
            }
            catch { return false; }
        }
        /// <summary>
        /// Needs at least three samples, all with the same value, and returns that shared value;
        /// fewer samples or any disagreement throws MIXED_EXPOSURE.
        /// </summary>
        public static bool VerifiedWallAdjacency(IReadOnlyList<bool> samples)
        {
            if(samples==null||samples.Count<3||samples.Any(value=>value!=samples[0])) throw new InvalidOperationException("MIXED_EXPOSURE: At least three consistent same-face adjacency samples are required.");
            return samples[0];
        }
        /// <summary>
        /// Point samples never prove full-face adjacency, so the wall is always classified as
        /// OUTDOORS, and the sample result only chooses which review message is added.
        /// </summary>
        public static void ApplySampledWallExposure(HvacSurface surface,IReadOnlyList<bool> samples)
        {
            if(surface==null) throw new ArgumentNullException(nameof(surface));
            // Called before the surface is touched, so inconsistent samples throw and leave the
            // surface unchanged.
            var verified=VerifiedWallAdjacency(samples);
            var exposure=ClassifyExposure("WALL",false);
            surface.BoundaryCondition=exposure.Item1;
            surface.BoundarySource=exposure.Item2;
            surface.NormalizationIssues??=new();
            MergeIssues(surface.NormalizationIssues,new[]{verified?"EXPOSURE_REVIEW: Neighboring Spaces were found at sampled points, but full-face adjacency was not proven. Confirm the boundary before calculating.":"EXPOSURE_REVIEW: No neighboring Space was found at sampled points; this does not prove full-face outdoor exposure. Confirm the boundary before calculating."});
        }
        /// <summary>
        /// Zip stops at the shorter array, so mixing 2D and 3D vectors silently uses only the
        /// shared components.
        /// </summary>
        public static double Dot(double[] a,double[] b) => a.Zip(b,(x,y)=>x*y).Sum();
        /// <summary>
        /// Standard 3D cross product; the inputs must have at least three components.
        /// </summary>
        public static double[] Cross(double[] a,double[] b)=> new[]{a[1]*b[2]-a[2]*b[1],a[2]*b[0]-a[0]*b[2],a[0]*b[1]-a[1]*b[0]};
        public static double[] Unit(double[] a)
        {
            // Rejects NaN, infinite or near-zero lengths (below 1e-10) instead of dividing and
            // spreading NaN into frames.
            var length=Math.Sqrt(Dot(a,a)); if (!double.IsFinite(length)||length<1e-10) throw new InvalidOperationException("Invalid envelope normal."); return a.Select(v=>v/length).ToArray();
        }
        /// <summary>
        /// Each sample whose two flags differ votes: MovedOutside true keeps the candidate
        /// direction (+1), and false flips it (-1). Samples with equal flags carry no information
        /// and are skipped.
        /// </summary>
        public static double[] OrientOutward(double[] candidate,IEnumerable<(bool RoomInside,bool MovedOutside)> samples)
        {
            int sign=0;
            foreach(var sample in samples)
            {
                if(sample.RoomInside==sample.MovedOutside) continue;
                int next=sample.MovedOutside?1:-1;
                // Any two disagreeing votes throw, so one contrary sample is enough to block
                // orientation.
                if(sign!=0&&sign!=next) throw new InvalidOperationException("NORMAL_ORIENTATION_CONFLICT: Room-side samples disagree on the face normal; review this boundary.");
                sign=next;
            }
            // If every sample was skipped, no vote exists and the side cannot be chosen.
            if(sign==0) throw new InvalidOperationException("NORMAL_ORIENTATION_UNRESOLVED: No sample established which side of the boundary belongs to the Space.");
            return Unit(candidate).Select(value=>value*sign).ToArray();
        }
        /// <summary>
        /// Non-wall or null surfaces are ignored; walls need a finite 3-component outward vector
        /// with a measurable horizontal part.
        /// </summary>
        public static void ApplyOutwardWallOrientation(HvacSurface surface,double[] outward)
        {
            if(surface==null||surface.SurfaceType!="WALL") return;
            if(outward==null||outward.Length!=3||outward.Any(v=>!double.IsFinite(v))||Math.Sqrt(outward[0]*outward[0]+outward[1]*outward[1])<1e-10) throw new InvalidOperationException("NORMAL_ORIENTATION_UNRESOLVED: The wall has no measurable horizontal outward direction.");
            // Atan2(x, y) measures the angle from +Y toward +X in degrees: (1,0,0) gives 90,
            // (0,-1,0) gives 180 and (-1,0,0) gives -90.
            double angle=Math.Atan2(outward[0],outward[1])*180/Math.PI;
            surface.Orientation=RoomGeometryMath.Orientation(angle);
            // The key includes the orientation, so it is rebuilt right after the orientation is
            // assigned.
            surface.SurfaceKey=RoomGeometryMath.BuildSurfaceKey(surface.BoundaryElementKey,surface.SurfaceType,surface.Orientation,surface.BoundaryCondition);
        }
        /// <summary>
        /// Builds an orthonormal, right-handed frame (U, V, N). The origin is the point's
        /// projection onto the normal line through the world origin, so every point on the same
        /// plane yields the same origin.
        /// </summary>
        public static EnvelopeGeometry Frame(double[] normal,double[] point)
        {
            normal=Unit(normal);
            // The helper axis is world Z unless the normal is nearly vertical (|nz| >= 0.99),
            // where Y avoids a near-zero cross product. For normal (1,0,0), U = Z x N = (0,1,0).
            var axisU=Unit(Cross(Math.Abs(normal[2])<.99?new[]{0,0,1.0}:new[]{0,1.0,0},normal));
            // Continuing the example with point (5,3,2): the origin is (5,0,0) and V = N x U =
            // (0,0,1).
            return new EnvelopeGeometry{Normal=normal,Origin=normal.Select(n=>n*Dot(point,normal)).ToArray(),AxisU=axisU,AxisV=Cross(normal,axisU)};
        }
        /// <summary>
        /// Flips the normal so its first component larger than 1e-12 in magnitude is positive;
        /// opposite-facing inputs of one plane then give the same frame and the same diagnostic
        /// encoding.
        /// </summary>
        public static EnvelopeGeometry DiagnosticFrame(double[] normal,double[] point)
        {
            var canonical=Unit(normal);
            // After Unit, at least one component has magnitude of 1/sqrt(3) or more, so First
            // always finds a value.
            if(canonical.First(value=>Math.Abs(value)>1e-12)<0) canonical=canonical.Select(value=>-value).ToArray();
            return Frame(canonical,point);
        }
        /// <summary>
        /// Subtracts the frame origin and keeps only the in-plane U and V components, quantized;
        /// any offset along the normal is dropped.
        /// </summary>
        public static double[] Project(EnvelopeGeometry frame,double[] point)
        {
            var d=point.Zip(frame.Origin,(x,o)=>x-o).ToArray(); return new[]{Q(Dot(d,frame.AxisU)),Q(Dot(d,frame.AxisV))}; }
        /// <summary>
        /// Inverse of Project for in-plane points: origin + u*U + v*V, exact up to Project's
        /// quantization.
        /// </summary>
        public static double[] ModelPoint(EnvelopeGeometry frame,double[] p)=>Enumerable.Range(0,3).Select(i=>frame.Origin[i]+p[0]*frame.AxisU[i]+p[1]*frame.AxisV[i]).ToArray();
        /// <summary>
        /// Quantizes the vertices and reverses the ring when needed, so outer rings are always
        /// positive and holes negative whatever the input winding; NonZero filling depends on these
        /// signs to subtract holes.
        /// </summary>
        static PathD Path(IList<double[]> points,bool outer)
        { var p=new PathD(points.Select(p=>new PointD(Q(p[0]),Q(p[1])))); if(Clipper.IsPositive(p)!=outer){p.Reverse();} return p; }
        /// <summary>
        /// Flattens polygons into one path list with outer and hole orientation enforced, ready for
        /// the Clipper calls below.
        /// </summary>
        public static PathsD Paths(IEnumerable<EnvelopePolygon> polygons)
        { var result=new PathsD(); foreach(var p in polygons){result.Add(Path(p.Outer,true)); foreach(var hole in p.Holes)result.Add(Path(hole,false));} return result; }
        /// <summary>
        /// Sums the signed areas of the converted paths without a union, so holes subtract while
        /// separate polygons that overlap add their areas.
        /// </summary>
        public static double Area(IEnumerable<EnvelopePolygon> polygons)=>Math.Abs(Clipper.Area(Paths(polygons)));
        /// <summary>
        /// Union of a single path set under NonZero, which also resolves overlaps and self-overlaps
        /// into simple outer and hole paths.
        /// </summary>
        public static PathsD Union(PathsD paths)=>Clipper.Union(paths,new PathsD(),FillRule.NonZero,Precision);
        public static PathsD Intersect(PathsD a,PathsD b)=>Clipper.Intersect(a,b,FillRule.NonZero,Precision);
        static PathsD Difference(PathsD a,PathsD b)=>Clipper.Difference(a,b,FillRule.NonZero,Precision);
        /// <summary>
        /// Compares parent and pieces both ways. For a 100 ft² parent the tolerance is 0.01 ft², so
        /// a 0.005 ft² gap passes and a 0.02 ft² gap fails; a zero-area parent always fails.
        /// </summary>
        public static bool SubfacesCoverParent(IEnumerable<EnvelopePolygon> parent,IEnumerable<EnvelopePolygon> pieces,
            out double missingArea,out double excessArea)
        {
            var source=Union(Paths(parent)); var covered=Union(Paths(pieces));
            double sourceArea=Math.Abs(Clipper.Area(source));
            missingArea=Math.Abs(Clipper.Area(Difference(source,covered)));
            excessArea=Math.Abs(Clipper.Area(Difference(covered,source)));
            return sourceArea>0 && missingArea<=Tolerance(sourceArea) && excessArea<=Tolerance(sourceArea);
        }
        /// <summary>
        /// Returns the same two differences as canonical polygons, so the regions behind a failed
        /// SubfacesCoverParent can be reported.
        /// </summary>
        public static (List<EnvelopePolygon> Missing,List<EnvelopePolygon> Excess) SubfaceCoverageDifferences(
            IEnumerable<EnvelopePolygon> parent,IEnumerable<EnvelopePolygon> pieces)
        {
            var source=Union(Paths(parent)); var covered=Union(Paths(pieces));
            return(Polygons(Difference(source,covered)),Polygons(Difference(covered,source)));
        }

        /// <summary>Validates that a diagnostic frame's polygons form a bounded,
        /// simple planar topology that can be represented safely.</summary>
        public static bool ValidDiagnosticPolygons(EnvelopeGeometry frame)
        {
            try
            {
                // Limits are applied before any quadratic work: at most 4096 polygons and 4096
                // vertices in total.
                if(frame?.Polygons==null||frame.Polygons.Count==0) return false;
                if(frame.Polygons.Count>4096) return false;
                var rings=new List<List<double[]>>();
                foreach(var polygon in frame.Polygons)
                {
                    if(polygon?.Outer==null||polygon.Holes==null) return false;
                    rings.Add(polygon.Outer);
                    rings.AddRange(polygon.Holes);
                }
                // The vertex total bounds the pairwise edge test below, which compares each edge
                // with every later edge.
                if(rings.Sum(r=>r?.Count??0)>4096) return false;
                foreach(var ring in rings)
                {
                    // Every ring must have three or more 2D points with finite coordinates of
                    // magnitude up to 1e9.
                    if(ring==null||ring.Count<3||ring.Count>16384||ring.Any(p=>p==null||p.Length!=2||p.Any(v=>!double.IsFinite(v)||Math.Abs(v)>1e9))) return false;
                    // Path reorients the ring, so only the magnitude matters; rings whose area is
                    // at most 1e-10 are rejected as degenerate.
                    if(Math.Abs(Clipper.Area(Path(ring,true)))<=1e-10) return false;
                }
                // Validate the topology here rather than relying on Clipper's
                // acceptance of self-intersecting rings.
                bool On(double[] a,double[] b,double[] point)=>Q(point[0])>=Math.Min(Q(a[0]),Q(b[0]))&&Q(point[0])<=Math.Max(Q(a[0]),Q(b[0]))&&Q(point[1])>=Math.Min(Q(a[1]),Q(b[1]))&&Q(point[1])<=Math.Max(Q(a[1]),Q(b[1]));
                // Orientation value of c relative to the directed line a→b, computed in decimal
                // from quantized values, so the sign and zero tests below use decimal arithmetic
                // rather than binary doubles.
                decimal Cross(double[] a,double[] b,double[] c)=>((decimal)Q(b[0])-(decimal)Q(a[0]))*((decimal)Q(c[1])-(decimal)Q(a[1]))-((decimal)Q(b[1])-(decimal)Q(a[1]))*((decimal)Q(c[0])-(decimal)Q(a[0]));
                // Dot product of b→a and b→c; a positive value means the angle at b is below 90
                // degrees.
                decimal VertexDot(double[] a,double[] b,double[] c)=>((decimal)Q(a[0])-(decimal)Q(b[0]))*((decimal)Q(c[0])-(decimal)Q(b[0]))+((decimal)Q(a[1])-(decimal)Q(b[1]))*((decimal)Q(c[1])-(decimal)Q(b[1]));
                // Treats touching as intersecting: an endpoint lying on the other segment returns
                // true, and otherwise a proper crossing needs each segment to split the other's
                // endpoints.
                bool Intersects(double[] a1,double[] a2,double[] b1,double[] b2)
                {
                    // Segments whose bounding boxes are disjoint cannot meet, so the orientation
                    // work is skipped.
                    if(Math.Max(Q(a1[0]),Q(a2[0]))<Math.Min(Q(b1[0]),Q(b2[0]))||Math.Max(Q(b1[0]),Q(b2[0]))<Math.Min(Q(a1[0]),Q(a2[0]))||Math.Max(Q(a1[1]),Q(a2[1]))<Math.Min(Q(b1[1]),Q(b2[1]))||Math.Max(Q(b1[1]),Q(b2[1]))<Math.Min(Q(a1[1]),Q(a2[1]))) return false;
                    var d1=Cross(a1,a2,b1);
                    var d2=Cross(a1,a2,b2);
                    var d3=Cross(b1,b2,a1);
                    var d4=Cross(b1,b2,a2);
                    bool firstSplits=d1>0!=d2>0;
                    bool secondSplits=d3>0!=d4>0;
                    // The zero-orientation cases come before the split test, since a value of
                    // exactly zero counts as not positive and would otherwise be missed.
                    if(d1==0&&On(a1,a2,b1)||d2==0&&On(a1,a2,b2)||d3==0&&On(b1,b2,a1)||d4==0&&On(b1,b2,a2)) return true;
                    return firstSplits&&secondSplits;
                }
                // Every edge is checked against later edges of its own ring and all edges of later
                // rings, so holes touching outer rings or other holes are also rejected.
                for(int r=0;r<rings.Count;r++)
                {
                    for(int i=0;i<rings[r].Count;i++)
                    {
                        var a1=rings[r][i];var a2=rings[r][(i+1)%rings[r].Count];
                        // A collapsed edge or a collinear spike is not a valid
                        // boundary edge.
                        if(Q(a1[0])==Q(a2[0])&&Q(a1[1])==Q(a2[1])) return false;
                        var a3=rings[r][(i+2)%rings[r].Count];
                        // A collinear third vertex with a positive VertexDot turns back on the
                        // edge: a1 (0,0), a2 (1,0), a3 (0.5,0) gives cross 0 and dot 0.5, a spike.
                        // A straight continuation to (2,0) gives dot -1 and is allowed.
                        if(Cross(a1,a2,a3)==0&&VertexDot(a1,a2,a3)>0) return false;
                        for(int other=r;other<rings.Count;other++)
                            for(int j=other==r?i+1:0;j<rings[other].Count;j++)
                        {
                            // Skips the edges that share a vertex with edge i: the next edge, and
                            // for the first edge also the last edge that closes the ring.
                            if(other==r&&(j==i+1||(i==0&&j==rings[r].Count-1))) continue;
                            if(Intersects(a1,a2,rings[other][j],rings[other][(j+1)%rings[other].Count])) return false;
                        }
                    }
                }
                // Once no edges touch, each ring is wholly inside or wholly outside another, so
                // testing one vertex decides containment.
                foreach(var polygon in frame.Polygons)
                    for(int i=0;i<polygon.Holes.Count;i++)
                {
                    // A hole's first vertex must lie inside its outer ring and
                    // no two holes may contain one another.
                    if(!InsideRing(polygon.Holes[i][0],polygon.Outer)) return false;
                    for(int j=i+1;j<polygon.Holes.Count;j++)
                        if(InsideRing(polygon.Holes[i][0],polygon.Holes[j])||InsideRing(polygon.Holes[j][0],polygon.Holes[i])) return false;
                }
                // One polygon's outer ring may lie inside another's only if it also lies inside
                // one of that polygon's holes, as an island within a hole.
                for(int i=0;i<frame.Polygons.Count;i++)
                    for(int j=i+1;j<frame.Polygons.Count;j++)
                {
                    var a=frame.Polygons[i];var b=frame.Polygons[j];
                    if(InsideRing(a.Outer[0],b.Outer)&&!b.Holes.Any(h=>InsideRing(a.Outer[0],h))) return false;
                    if(InsideRing(b.Outer[0],a.Outer)&&!a.Holes.Any(h=>InsideRing(b.Outer[0],h))) return false;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Quantizes the point and ring, then counts only strict interior: a point on the ring's
        /// boundary is not inside.
        /// </summary>
        internal static bool InsideRing(double[] p,List<double[]> ring) => Clipper.PointInPolygon(new PointD(Q(p[0]),Q(p[1])),Path(ring,true),Precision)==PointInPolygonResult.IsInside;

        /// <summary>
        /// If any diagnostic's reason carries the invalid-polygon text, adds one warning to the
        /// room; MergeIssues stops repeated calls from duplicating it.
        /// </summary>
        public static void PreserveUnavailableDiagnosticWarning(HvacSpaceGeometry geometry,IEnumerable<BoundaryDiagnostic> diagnostics)
        {
            if((diagnostics??Enumerable.Empty<BoundaryDiagnostic>()).Any(d=>d.Reason?.Contains(InvalidDiagnosticPolygon,StringComparison.Ordinal)??false))
                MergeIssues(geometry.Warnings,new[]{"UNRESOLVED_BOUNDARY_SOURCE: "+InvalidDiagnosticPolygon+"; measured coverage is unavailable and must be reviewed before calculating."});
        }

        /// <summary>Converts missing-boundary observations into deduplicated
        /// room boundary diagnostics without adding diagnostic details to any
        /// area or parent-source contribution basis.</summary>
        public static List<BoundaryDiagnostic> BuildBoundaryDiagnostics(IEnumerable<MissingBoundaryObservation> observations)
        {
            // Diagnostics are keyed by a full-content hash, so identical observations merge into
            // one record instead of repeating.
            var diagnostics=new Dictionary<string,BoundaryDiagnostic>(StringComparer.Ordinal);
            foreach(var observation in observations??Enumerable.Empty<MissingBoundaryObservation>())
            {
                // Keeps only sources with complete identities, takes the first of each Identity in
                // input order, sorts them ordinally, and copies only document, link path and
                // element IDs, so contributed areas never enter a diagnostic.
                var related=(observation.RelatedParentSources??new List<EnvelopeSource>())
                    .Where(CompleteSourceIdentity).GroupBy(s=>s.Identity,StringComparer.Ordinal)
                    .OrderBy(g=>g.Key,StringComparer.Ordinal).Select(g=>g.First())
                    .Select(s=> new BoundaryDiagnosticSource{DocumentId=s.DocumentId,LinkInstancePath=s.LinkInstancePath.Select(link=> new EnvelopeLinkOccurrence{DocumentId=link.DocumentId,UniqueId=link.UniqueId}).ToList(),ElementUniqueId=s.ElementUniqueId,ElementId=s.ElementId}).ToList();
                // Builds one diagnostic for the current observation and either stores it or counts
                // it against an identical one already stored.
                void add(string code,EnvelopeGeometry frame,string basis,double? area)
                {
                    string reason=observation.Reason??"Boundary provenance is unavailable";
                    // A frame whose polygons fail validation is dropped, and the diagnostic is
                    // downgraded to an unmeasured record whose reason explains why.
                    if(frame!=null&&!ValidDiagnosticPolygons(frame))
                    {
                        string fallbackDetail=area is double candidateArea&&double.IsFinite(candidateArea)&&candidateArea>0?
                            " Candidate area "+candidateArea.ToString("R",CultureInfo.InvariantCulture)+" ft² is unverified.":string.Empty;
                        string invalidPolygonDetail="; "+InvalidDiagnosticPolygon+"."+fallbackDetail;
                        // Keeps the final reason within 1000 characters: a 990-character reason
                        // with a 70-character detail is cut to 930 characters before the detail is
                        // appended.
                        if(reason.Length+invalidPolygonDetail.Length>1000)
                            reason=reason[..Math.Max(0,1000-invalidPolygonDetail.Length)];
                        reason+=invalidPolygonDetail;
                        // The downgraded code follows the original basis, and frame, basis and
                        // area are cleared together so the status below becomes UNAVAILABLE.
                        code=basis=="COVERAGE_DIFFERENCE"?"BOUNDARY_COVERAGE_UNAVAILABLE":"BOUNDARY_SOURCE_UNAVAILABLE";
                        frame=null;
                        basis="UNKNOWN";
                        area=null;
                    }
                    // The area is kept only when positive and finite, and it is quantized so equal
                    // areas hash equally.
                    var candidate=new BoundaryDiagnostic{Code=code,Reason=reason,
                        MeasurementStatus=frame==null?"UNAVAILABLE":"PLANAR_MEASURED",AreaBasis=basis,
                        AreaFt2=area is double value&&double.IsFinite(value)&&value>0?Q(value):null,
                        Frame=frame,RelatedParentSources=related};
                    // The hash covers every field but the ID and the occurrence count, so
                    // diagnostics with the same content share an ID whatever their input order.
                    var properties=Encode(new{candidate.Code,candidate.Reason,candidate.MeasurementStatus,candidate.AreaBasis,candidate.AreaFt2,candidate.Frame,candidate.RelatedParentSources});
                    // Uses the full 64-character SHA-256 hex, unlike the 16-character Key.
                    candidate.DiagnosticId=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(properties))).ToLowerInvariant();
                    // A repeat raises OccurrenceCount on the first stored instance and does not
                    // add a second record.
                    if(diagnostics.TryGetValue(candidate.DiagnosticId,out var existing))existing.OccurrenceCount++;
                    else diagnostics.Add(candidate.DiagnosticId,candidate);
                }
                // Any failure while measuring becomes a null area, so add records the frame
                // without an area instead of throwing.
                double? Measured(EnvelopeGeometry frame){try{return Area(frame.Polygons);}catch(Exception){return null;}}
                // A coverage difference can yield a gap record, an excess record, both, or a
                // single unavailable record when neither frame is present.
                if(observation.DiagnosticAreaBasis=="COVERAGE_DIFFERENCE")
                {
                    if(observation.MeasuredFrame!=null)add("BOUNDARY_GAP",observation.MeasuredFrame,"COVERAGE_DIFFERENCE",Measured(observation.MeasuredFrame));
                    if(observation.ExcessFrame!=null)add("BOUNDARY_EXCESS",observation.ExcessFrame,"COVERAGE_DIFFERENCE",Measured(observation.ExcessFrame));
                    if(observation.MeasuredFrame==null&&observation.ExcessFrame==null)add("BOUNDARY_COVERAGE_UNAVAILABLE",null,"UNKNOWN",null);
                }
                else
                    add(observation.DiagnosticCode??"BOUNDARY_SOURCE_UNAVAILABLE",observation.MeasuredFrame,observation.DiagnosticAreaBasis,observation.DiagnosticAreaBasis=="MEASURED_FACE"?observation.AreaFt2:null);
            }
            // Ordinal ordering by ID makes the output order independent of the observation order.
            return diagnostics.Values.OrderBy(d=>d.DiagnosticId,StringComparer.Ordinal).ToList();
        }
        /// <summary>Builds advisory warnings for unsourced boundary faces. Only
        /// floor or roof coverage that exactly matches the finite room outline
        /// at the expected elevation receives the whole-face warning.</summary>
        public static List<string> MissingBoundaryWarnings(HvacSpaceGeometry room,IEnumerable<MissingBoundaryObservation> missingFaces,IEnumerable<HvacSurface> knownSurfaces)
        {
            // Formats area to two decimals, or says it is unavailable when it is not finite or not
            // positive.
            static string Detail(MissingBoundaryObservation item)
            {
                var raw=double.IsFinite(item.AreaFt2)&&item.AreaFt2>0?item.AreaFt2.ToString("F2",CultureInfo.InvariantCulture)+" ft²":"area unavailable";
                return item.Kind+" face, "+raw+": "+item.Reason+".";
            }
            var output=new List<string>();
            var missing=(missingFaces??Enumerable.Empty<MissingBoundaryObservation>()).ToList();
            var known=(knownSurfaces??Enumerable.Empty<HvacSurface>()).ToList();
            // Non-horizontal missing faces are always reported one by one as unresolved.
            foreach(var item in missing.Where(item=>item.Kind!="FLOOR"&&item.Kind!="ROOF"))
                output.Add("UNRESOLVED_BOUNDARY_SOURCE: "+Detail(item));
            // For each horizontal kind, all of its faces together either earn one whole-face
            // warning or each receive an unresolved warning with the reason the whole-face check
            // failed.
            foreach(var kind in new[]{"FLOOR","ROOF"})
            {
                var faces=missing.Where(item=>item.Kind==kind).ToList();
                if(faces.Count==0)continue;
                try
                {
                    // Needs exactly one outer loop, straight segments only, no same-kind known
                    // surface and no approximation warnings; any failure throws into the catch
                    // below, which turns it into per-face warnings.
                    if(room==null||room.Loops.Count(loop=>loop.IsOuter)!=1||known.Any(s=>s.SurfaceType==kind)||room.Segments.Any(s=>s.CurveType!="LINE")||room.Warnings.Any(w=>w.StartsWith("BOUNDARY_BBOX_FALLBACK:")||w.StartsWith("BOUNDARY_CURVE_APPROXIMATED:")||w.StartsWith("ARC_SAMPLE_LIMIT:")||w.StartsWith("BOUNDARY_PRECISION_6:")))
                        throw new InvalidOperationException("A unique exact room outline and no same-kind source surfaces are required");
                    var outline=room.Loops.Single(loop=>loop.IsOuter);
                    // Room loop vertices are relative to the room origin and are shifted to model
                    // XY here so they can be compared with the missing faces' polygons.
                    List<double[]> ToModel(IEnumerable<double[]> points)=>points.Select(p=>new[]{p[0]+room.OriginXFt,p[1]+room.OriginYFt}).ToList();
                    var outlinePaths=Union(Paths(new[]{new EnvelopePolygon{Outer=ToModel(outline.Vertices),
                        Holes=room.Loops.Where(loop=>!loop.IsOuter).Select(loop=>ToModel(loop.Vertices)).ToList()}}));
                    var outlineArea=Math.Abs(Clipper.Area(outlinePaths));
                    if(!double.IsFinite(outlineArea)||outlineArea<=0) throw new InvalidOperationException("Room outline area is invalid");
                    // A floor is expected at the floor elevation and a roof at floor plus
                    // structural height: floor 10 ft and height 12 ft give 22 ft, where a face at
                    // 22.015 passes and one at 22.03 fails.
                    double expectedElevation=room.FloorElevationFt+(kind=="ROOF"?room.StructuralHeightFt:0);
                    if(!double.IsFinite(expectedElevation)||faces.Any(item=>!double.IsFinite(item.ElevationFt)||Math.Abs(item.ElevationFt-expectedElevation)>.02||item.Polygons.Count==0)) throw new InvalidOperationException("The missing face elevation does not match the room plane");
                    var facePaths=Union(Paths(faces.SelectMany(item=>item.Polygons)));
                    double faceArea=Math.Abs(Clipper.Area(facePaths));
                    double tolerance=Tolerance(outlineArea);
                    // Three checks: reported areas must sum to the union area (overlapping faces
                    // would exceed it), and no outline area may be uncovered and no face area may
                    // lie outside it. Writing them as !(x <= tolerance) also makes NaN fail.
                    if(!(Math.Abs(faces.Sum(item=>item.AreaFt2)-faceArea)<=tolerance)||!(Math.Abs(Clipper.Area(Difference(outlinePaths,facePaths)))<=tolerance)||!(Math.Abs(Clipper.Area(Difference(facePaths,outlinePaths)))<=tolerance))
                        throw new InvalidOperationException("The missing face is partial, overlapping or does not match the whole room outline");
                    output.Add($"MISSING_SOURCE_WHOLE_{kind}: Unsourced horizontal face coverage matches the entire room outline ({outlineArea.ToString("F2",CultureInfo.InvariantCulture)} ft² at {expectedElevation.ToString("F3",CultureInfo.InvariantCulture)} ft). The construction and adjacent condition are unknown; an explicit adiabatic approximation is required.");
                }
                catch(Exception ex)
                {
                    // The exception message states which requirement failed and is appended to
                    // each face's warning.
                    foreach(var item in faces) output.Add("UNRESOLVED_BOUNDARY_SOURCE: "+Detail(item)+" "+ex.Message+".");
                }
            }
            return output;
        }
        /// <summary>
        /// Needs a transparency of exactly 0 (null fails) and a material class that, once trimmed,
        /// matches the list case-insensitively.
        /// </summary>
        public static bool IsProvenOpaqueDoorMaterial(string materialClass,int? transparency)
        {
            return transparency==0&&!string.IsNullOrWhiteSpace(materialClass)&&new[]{"Metal","Wood","Concrete","Masonry","Stone","Ceramic","Plastic"}.Contains(materialClass.Trim(),StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Each whole-assembly or opaque-door projection near the face must fit inside the face's
        /// measured holes, and an opaque door must also equal one rectangular hole. Any violation
        /// throws, and returning means every candidate passed.
        /// </summary>
        public static void VerifyWholeAssemblyApertures(EnvelopeGeometry face,IEnumerable<EnvelopeOpeningPiece> openings)
        {
            if(face?.Polygons==null||face.Polygons.Count!=1||face.Polygons[0].Outer.Count<3) throw new InvalidOperationException("OPENING_CLASSIFICATION_REQUIRED: Room-face aperture evidence is unavailable.");
            var source=face.Polygons[0];
            var minU=source.Outer.Min(p=>p[0]);
            var maxU=source.Outer.Max(p=>p[0]);
            var minV=source.Outer.Min(p=>p[1]);
            var maxV=source.Outer.Max(p=>p[1]);
            // The broad-phase region is the axis-aligned U/V bounding box of the face's outer
            // ring.
            var broadPhase=Paths(new[]{new EnvelopePolygon{Outer=new List<double[]>{new[]{minU,minV},new[]{maxU,minV},new[]{maxU,maxV},new[]{minU,maxV}}}});
            // Each hole ring becomes an outer polygon, so the union covers the aperture regions
            // and not the wall around them.
            var apertures=Union(Paths(source.Holes.Select(h=>new EnvelopePolygon{Outer=h})));
            foreach(var opening in openings??Enumerable.Empty<EnvelopeOpeningPiece>())
            {
                // Other area bases, and null openings or geometry, are skipped, because the
                // null-conditional yields null, which matches neither string.
                if(opening?.Geometry?.AreaBasis!="WHOLE_ASSEMBLY"&&opening?.Geometry?.AreaBasis!="OPAQUE_DOOR") continue;
                // Opening polygons are used in the face's 2D coordinates as given.
                var projection=Union(Paths(opening.Geometry.Polygons));
                // Only a candidate that overlaps the face's bounding box may
                // cut the face; remote extents never invalidate an otherwise
                // complete surface.
                var nearby=Intersect(projection,broadPhase);
                double nearbyArea=Math.Abs(Clipper.Area(nearby));
                if(nearbyArea<1e-8) continue;
                // A projection extending beyond the measured apertures cannot
                // establish exact glazing or door area: refuse instead of
                // reporting less glazing or more wall than the assembly provides.
                if(Math.Abs(Clipper.Area(Difference(nearby,apertures)))>ApertureTolerance(nearbyArea)) throw new InvalidOperationException("OPENING_CLASSIFICATION_REQUIRED: A window or door projection extends beyond the actual room-face aperture, or the aperture is not available. Family casing or an edge-crossing opening cannot establish exact glazing/door area; review before calculating.");
                // A door must also be one complete opaque leaf that matches a single measured
                // aperture.
                if(opening.Geometry.AreaBasis=="OPAQUE_DOOR")
                {
                    var components=Polygons(nearby);
                    if(components.Count!=1||components[0].Holes.Count!=0) throw new InvalidOperationException("OPENING_CLASSIFICATION_REQUIRED: Door family geometry does not form one complete opaque leaf; review missing or glazed door components.");
                    var outer=components[0].Outer;
                    var oMinU=outer.Min(p=>p[0]);
                    var oMaxU=outer.Max(p=>p[0]);
                    var oMinV=outer.Min(p=>p[1]);
                    var oMaxV=outer.Max(p=>p[1]);
                    // The bounding-box area must equal the component area: a 3 × 7 ft leaf (21
                    // ft²) passes, while an L-shaped 18 ft² leaf in the same box fails, as does
                    // any rotated rectangle.
                    double rectangleArea=(oMaxU-oMinU)*(oMaxV-oMinV);
                    if(rectangleArea<=0||Math.Abs(rectangleArea-nearbyArea)>ApertureTolerance(rectangleArea)) throw new InvalidOperationException("OPENING_CLASSIFICATION_REQUIRED: The projected door is not a complete rectangular leaf; a frame or irregular/mixed door needs explicit review.");
                    // A hole, clipped to the broad phase, must match the leaf within tolerance in
                    // both directions, so a leaf covering two holes or half of one is rejected.
                    if(!source.Holes.Any(hole=>
                    {
                        var paths=Intersect(Paths(new[]{new EnvelopePolygon{Outer=hole}}),broadPhase);
                        return Math.Abs(Clipper.Area(Difference(nearby,paths)))<=ApertureTolerance(nearbyArea)&&
                               Math.Abs(Clipper.Area(Difference(paths,nearby)))<=ApertureTolerance(Math.Abs(Clipper.Area(paths)));
                    })) throw new InvalidOperationException("OPENING_CLASSIFICATION_REQUIRED: A door leaf must match one independently measured room-face aperture; combined or incomplete cuts need review.");
                }
            }
        }
        /// <summary>
        /// Fills the face's holes back with classified opening regions to give the gross face
        /// outline; any hole not explained by openings throws instead of being treated as wall or
        /// glass.
        /// </summary>
        public static List<EnvelopePolygon> ReconstructClassifiedFace(EnvelopeGeometry face,IEnumerable<EnvelopeOpeningPiece> openings)
        {
            if(face?.Polygons==null||face.Polygons.Count!=1||face.Polygons[0].Outer.Count<3) throw new InvalidOperationException("UNCLASSIFIED_FACE_VOID: Face geometry is unavailable for aperture reconstruction.");
            var source=face.Polygons[0];
            var outer=Paths(new[]{new EnvelopePolygon{Outer=source.Outer}});
            // Null openings or openings without polygons are skipped; the rest are unioned into
            // one coverage region.
            var openingPaths=new PathsD(); foreach(var opening in openings??Enumerable.Empty<EnvelopeOpeningPiece>()) if(opening?.Geometry?.Polygons!=null) openingPaths.AddRange(Paths(opening.Geometry.Polygons));
            openingPaths=Union(openingPaths);
            foreach(var hole in source.Holes)
            {
                var holePaths=Paths(new[]{new EnvelopePolygon{Outer=hole}});
                double holeArea=Math.Abs(Clipper.Area(holePaths));
                // Each hole must be covered by the openings up to ApertureTolerance of its own
                // area.
                if(Math.Abs(Clipper.Area(Difference(holePaths,openingPaths)))>ApertureTolerance(holeArea)) throw new InvalidOperationException("UNCLASSIFIED_FACE_VOID: Face holes are not fully explained by classified openings; no hole was invented as opaque wall/glass.");
            }
            var allPaths=Paths(face.Polygons);
            // Openings are clipped to the face's outer ring before the union, so no opening can
            // extend the face beyond its outline.
            allPaths.AddRange(Intersect(openingPaths,outer));
            return Polygons(Union(allPaths));
        }
        /// <summary>
        /// Gives each curtain pane a key for the connected group of curtain cells that contains it,
        /// so panes in the same group share one AssemblyKey.
        /// </summary>
        public static void AssignCurtainAssemblies(IList<EnvelopeOpeningPiece> panes,IEnumerable<EnvelopePolygon> cells,string hostIdentity)
        {
            // An empty pane list returns before the cells are enumerated.
            if(panes.Count==0) return;
            // Cell rings pass through the canonical ring→Path conversion so
            // clockwise cells are oriented as outer rings, not holes.
            var cellPaths=cells.Select(cell=>Paths(new[]{cell})).Where(path=>Math.Abs(Clipper.Area(path))>1e-8).ToList();
            // panePaths keeps the same indexes as panes, which the loop below relies on.
            var panePaths=panes.Select(pane=>Union(Paths(pane.Geometry.Polygons))).ToList();
            var connected=new PathsD();
            // Only cells overlapping some pane by more than 1e-7 ft² join the union; cells that
            // touch or overlap merge into one component when Polygons unions them.
            foreach(var cell in cellPaths) if(panePaths.Any(pane=>Math.Abs(Clipper.Area(Intersect(cell,pane)))>1e-7)) connected.AddRange(cell);
            var connectedCells=Polygons(connected);
            // A curtain panel may overlap several mullion cells; its complete
            // footprint still belongs to the unique connected assembly that
            // owns it. Conflicting assemblies are rejected.
            for(int i=0;i<panes.Count;i++)
            {
                double paneArea=Math.Abs(Clipper.Area(panePaths[i]));
                var connectedOverlap=connectedCells.Where(component=>
                    Math.Abs(Clipper.Area(Intersect(Paths(new[]{component}),panePaths[i])))>Tolerance(paneArea)).ToList();
                // A pane must overlap exactly one component by more than its tolerance and be
                // almost entirely inside it; a pane straddling two components or hanging outside
                // one throws.
                if(connectedOverlap.Count!=1||Math.Abs(Clipper.Area(Intersect(Paths(new[]{connectedOverlap[0]}),panePaths[i])))<paneArea-Tolerance(paneArea))
                    throw new InvalidOperationException("CURTAIN_CELL_MAPPING: Glass footprint does not resolve to one connected curtain-cell assembly; review the curtain grid before normalized export.");
                // The key comes from the component's canonical encoding, so it depends on the cell
                // geometry and not on the order of panes or cells.
                panes[i].AssemblyKey=hostIdentity+"|cells:"+Key(connectedOverlap[0]);
            }
        }
        /// <summary>
        /// Turns a Clipper path into a canonical ring: quantized, with straight-through vertices
        /// removed, oriented for its role, and starting at the lowest x, then lowest y.
        /// </summary>
        static List<double[]> Ring(PathD path,bool outer)
        {
            var result=path.Select(p=>new[]{Q(p.x),Q(p.y)}).ToList(); bool removed=true;
            // While more than three vertices remain, removes one vertex at a time whose neighbours
            // are collinear and continue forward (dot >= 0), restarting after each removal:
            // (0,0),(1,0),(2,0),(2,2),(0,2) loses (1,0). Reversing spikes have a negative dot and
            // stay.
            while(removed&&result.Count>3){removed=false; for(int i=0;i<result.Count;i++){var a=result[(i+result.Count-1)%result.Count];var b=result[i];var c=result[(i+1)%result.Count]; if(Math.Abs((b[0]-a[0])*(c[1]-b[1])-(b[1]-a[1])*(c[0]-b[0]))<1e-10&&(b[0]-a[0])*(c[0]-b[0])+(b[1]-a[1])*(c[1]-b[1])>=0){result.RemoveAt(i);removed=true;break;}}}
            // The ring is reversed when the sign of RoomGeometryMath.SignedArea does not match the
            // requested role.
            if((RoomGeometryMath.SignedArea(result)>0)!=outer) result.Reverse();
            // Rotating to the minimum vertex makes equal rings encode identically whatever vertex
            // Clipper started from.
            int rotation=Enumerable.Range(0,result.Count).OrderBy(i=>result[i][0]).ThenBy(i=>result[i][1]).First();
            return result.Skip(rotation).Concat(result.Take(rotation)).ToList();
        }
        public static List<EnvelopePolygon> Polygons(PathsD paths)
        {
            // After a union, positive paths are outer rings and negative paths are holes.
            var simple=Union(paths); var output=simple.Where(Clipper.IsPositive).Select(p=>new EnvelopePolygon{Outer=Ring(p,true)}).ToList();
            foreach(var hole in simple.Where(p=>!Clipper.IsPositive(p)))
            {
                // Each hole goes to the smallest-area outer ring that contains its first vertex or
                // has it on its boundary, so nested islands get the right holes.
                var target=output.Where(p=>Clipper.PointInPolygon(hole[0],Path(p.Outer,true),Precision)!=PointInPolygonResult.IsOutside).OrderBy(p=>Math.Abs(RoomGeometryMath.SignedArea(p.Outer))).FirstOrDefault();
                // A hole with no containing outer ring throws.
                if(target==null) throw new InvalidOperationException("Unassigned envelope hole."); target.Holes.Add(Ring(hole,false));
            }
            // Holes and polygons are sorted by their JSON encoding, which makes the output order
            // and every key derived from it deterministic.
            foreach(var p in output)p.Holes=p.Holes.OrderBy(Encode,StringComparer.Ordinal).ToList();
            return output.OrderBy(p=>Encode(p.Outer),StringComparer.Ordinal).ToList();
        }
        /// <summary>
        /// Deep copy through a JSON round trip, so normalized surfaces share no mutable lists with
        /// their input pieces.
        /// </summary>
        static HvacSurface Copy(HvacSurface surface)=>JsonConvert.DeserializeObject<HvacSurface>(Encode(surface));
        /// <summary>
        /// Copies the source the same way and sets its contributed area, quantized to six decimals.
        /// </summary>
        static EnvelopeSource Source(EnvelopeSource source,double area){var value=JsonConvert.DeserializeObject<EnvelopeSource>(Encode(source));value.ContributedArea=Q(area);return value;}
        /// <summary>
        /// Pieces merge only when this key matches: type, virtual-boundary flag, quantized normal,
        /// origin rounded to four decimals, wall height range, construction, U-value and unit, and
        /// boundary condition and source.
        /// </summary>
        static string Partition(EnvelopePiece p)
        {
            var g=p.Geometry;
            // For walls the key includes the lowest and highest model z of the outer rings, so
            // coplanar walls spanning 0–10 ft and 0–12 ft stay in separate groups; other types get
            // an empty extent.
            var extent=p.Surface.SurfaceType=="WALL"
                ? new[]{p.Geometry.Polygons.SelectMany(v=>v.Outer).Min(v=>ModelPoint(g,v)[2]),
                        p.Geometry.Polygons.SelectMany(v=>v.Outer).Max(v=>ModelPoint(g,v)[2])}
                : Array.Empty<double>();
            bool virtualBoundary=p.Surface.NormalizationIssues?.Any(issue=>issue.StartsWith(VirtualBoundaryReview,StringComparison.Ordinal))??false;
            return Encode(new object[]{p.Surface.SurfaceType,virtualBoundary,g.Normal.Select(Q),g.Origin.Select(v=>Math.Round(v,4)),extent.Select(v=>Math.Round(v,4)),p.ConstructionSignature,p.Surface.UValue,p.Surface.UValueUnit,p.Surface.BoundaryCondition,p.Surface.BoundarySource});
        }
        /// <summary>
        /// Re-expresses a piece's polygons in another frame by passing each vertex through model
        /// space.
        /// </summary>
        static PathsD InFrame(EnvelopePiece piece,EnvelopeGeometry frame)=>Paths(piece.Geometry.Polygons.Select(p=>new EnvelopePolygon{Outer=p.Outer.Select(v=>Project(frame,ModelPoint(piece.Geometry,v))).ToList(),Holes=p.Holes.Select(h=>h.Select(v=>Project(frame,ModelPoint(piece.Geometry,v))).ToList()).ToList()}));
        /// <summary>
        /// The link path must exist but may be empty, since All over an empty list is true; every
        /// link present needs both IDs.
        /// </summary>
        internal static bool CompleteSourceIdentity(EnvelopeSource source)=>source!=null&&!string.IsNullOrWhiteSpace(source.DocumentId)&&!string.IsNullOrWhiteSpace(source.ElementUniqueId)&&source.LinkInstancePath!=null&&source.LinkInstancePath.All(link=>link!=null&&!string.IsNullOrWhiteSpace(link.DocumentId)&&!string.IsNullOrWhiteSpace(link.UniqueId));
        /// <summary>
        /// Appends all of the incoming wires without deduplicating them; if either surface is null
        /// nothing happens.
        /// </summary>
        internal static void MergeMeasuredWires(HvacSurface target,HvacSurface incoming)
        {
            if(target is not null&&incoming is not null)target.MeasuredWires.AddRange(incoming.MeasuredWires);
        }
        /// <summary>
        /// Both surfaces must be version 0, share a non-blank element key, and have equal type,
        /// orientation and boundary condition compared ordinally; anything else throws before any
        /// merge.
        /// </summary>
        internal static void AssertLegacyMergeIdentity(HvacSurface existing,HvacSurface incoming)
        {
            if(existing==null||incoming==null||existing.NormalizationVersion!=0||incoming.NormalizationVersion!=0||
                string.IsNullOrWhiteSpace(existing.BoundaryElementKey)||string.IsNullOrWhiteSpace(incoming.BoundaryElementKey)||
                !string.Equals(existing.BoundaryElementKey,incoming.BoundaryElementKey,StringComparison.Ordinal)||
                !string.Equals(existing.SurfaceType,incoming.SurfaceType,StringComparison.Ordinal)||
                !string.Equals(existing.Orientation,incoming.Orientation,StringComparison.Ordinal)||
                !string.Equals(existing.BoundaryCondition,incoming.BoundaryCondition,StringComparison.Ordinal))
                throw new InvalidOperationException("SURFACE_KEY_COLLISION: A legacy surface key identifies different source or boundary tuples; no areas or openings were combined.");
        }
        /// <summary>
        /// Uses the surface's own geometry to test whether it covers the whole segment.
        /// </summary>
        public static bool MatchesSegment(HvacSurface surface,HvacSpaceGeometry room,HvacBoundarySegment segment)
            => MatchesSegmentGeometry(surface.GeometryData,room,segment);
        /// <summary>
        /// Accepts a face only if it covers the segment as one span that reaches within 0.001 ft of
        /// both ends: on a 10 ft segment, (0.00005, 0.99995) passes and (0, 0.9) leaves a 1 ft gap
        /// and fails.
        /// </summary>
        internal static bool MatchesSegmentGeometry(EnvelopeGeometry frame,HvacSpaceGeometry room,HvacBoundarySegment segment)
        {
            var coverage=SegmentCoverageGeometry(frame,room,segment); if(coverage.Count==0)return false;
            // Single throws if the loop index is missing or occurs more than once.
            var outline=room.Loops.Single(l=>l.LoopIndex==segment.LoopIndex).Vertices;
            var a=outline[segment.SegmentIndex];var b=outline[(segment.SegmentIndex+1)%outline.Count];
            double length=RoomGeometryMath.Distance(a,b);
            return length>0&&coverage.Count==1&&coverage[0].Start*length<=OutlineWireToleranceFt&&(1-coverage[0].End)*length<=OutlineWireToleranceFt;
        }
        /// <summary>
        /// Current-version surfaces are matched by their own geometry; others only through a
        /// measured wire from the segment's source identity that covers the segment. Zero or
        /// several matches return null.
        /// </summary>
        public static HvacSurface SelectMeasuredSurface(IEnumerable<HvacSurface> candidates,HvacSpaceGeometry room,HvacBoundarySegment segment)
        {
            var matches=candidates.Where(s=>s.NormalizationVersion!=Version
                ?(!string.IsNullOrWhiteSpace(segment.BoundarySourceIdentity)&&s.MeasuredWires.Any(e=>e.SourceIdentity==segment.BoundarySourceIdentity&&MatchesSegmentGeometry(e.Geometry,room,segment)))
                :MatchesSegment(s,room,segment)).ToList();
            return matches.Count==1?matches[0]:null;
        }
        internal static void AssignMeasuredSurface(HvacBoundarySegment segment,HvacSurface surface,bool exported)
        {
            segment.SurfaceKey=surface.SurfaceKey; segment.SurfaceMatch=exported?"MATCHED":"NO_SURFACE_EXPORTED";
            // Only OUTDOORS makes a segment exterior; GROUND and other conditions do not.
            segment.IsExterior=string.Equals(surface.BoundaryCondition,"OUTDOORS",StringComparison.OrdinalIgnoreCase);
        }
        public static List<(double Start,double End)> SegmentCoverage(HvacSurface surface,HvacSpaceGeometry room,HvacBoundarySegment segment)
            => SegmentCoverageGeometry(surface.GeometryData,room,segment);
        /// <summary>
        /// Returns the parameter spans in [0,1] along the segment that lie inside the face's
        /// polygons and outside its holes, at the face's mid-height.
        /// </summary>
        internal static List<(double Start,double End)> SegmentCoverageGeometry(EnvelopeGeometry frame,HvacSpaceGeometry room,HvacBoundarySegment segment)
        {
            var result=new List<(double Start,double End)>();
            // Non-vertical faces (|nz| > 1e-6) cannot cover a segment of the outline, so they
            // yield no spans.
            if(frame==null||frame.Polygons.Count==0||Math.Abs(frame.Normal[2])>1e-6)return result;
            // Only vertical faces can cover a span of the room outline.
            var outline=room.Loops.Single(l=>l.LoopIndex==segment.LoopIndex).Vertices;
            var a=outline[segment.SegmentIndex];var b=outline[(segment.SegmentIndex+1)%outline.Count];
            var zs=frame.Polygons.SelectMany(p=>p.Outer).Select(p=>ModelPoint(frame,p)[2]).ToList();
            // The segment is lifted to the middle of the face's height range, e.g. 5 ft for a face
            // from 0 to 10 ft, so the test line crosses the face's side edges rather than running
            // along its top or bottom.
            double z=(zs.Min()+zs.Max())/2;
            var pa=new[]{a[0]+room.OriginXFt,a[1]+room.OriginYFt,z};var pb=new[]{b[0]+room.OriginXFt,b[1]+room.OriginYFt,z};
            // Both lifted ends must lie within 0.001 ft of the face plane; otherwise the face is
            // treated as not on this segment.
            foreach(var point in new[]{pa,pb})if(Math.Abs(Dot(point.Zip(frame.Origin,(p,o)=>p-o).ToArray(),frame.Normal))>OutlineWireToleranceFt)return result;
            var start=Project(frame,pa);var end=Project(frame,pb);
            double dx=end[0]-start[0],dy=end[1]-start[1];var ts=new List<double>{0,1};
            foreach(var poly in frame.Polygons)foreach(var ring in new[]{poly.Outer}.Concat(poly.Holes))
                for(int i=0;i<ring.Count;i++){var p=ring[i];var q=ring[(i+1)%ring.Count];
                    // Edges parallel to the segment have a near-zero denominator and give no
                    // crossing.
                    double sx=q[0]-p[0],sy=q[1]-p[1],den=dx*sy-dy*sx;if(Math.Abs(den)<1e-12)continue;
                    // t is the crossing parameter along the segment and u along the ring edge;
                    // only interior t values are added, while u has a small slack so crossings at
                    // edge vertices count.
                    double t=((p[0]-start[0])*sy-(p[1]-start[1])*sx)/den;
                    double u=((p[0]-start[0])*dy-(p[1]-start[1])*dx)/den;
                    if(t>0&&t<1&&u>=-1e-9&&u<=1+1e-9)ts.Add(t);}ts=ts.Distinct().OrderBy(t=>t).ToList();
            // Each interval between consecutive crossings is tested at its midpoint. A face
            // spanning x 2–8 on a 0–10 ft segment gives breakpoints 0, 0.2, 0.8, 1, and only the
            // middle interval is inside, giving (0.2, 0.8).
            for(int i=0;i<ts.Count-1;i++){double mid=(ts[i]+ts[i+1])/2;var pt=new[]{start[0]+dx*mid,start[1]+dy*mid};
                // Adjacent inside intervals whose ends meet within 1e-9 are merged into one span.
                if(frame.Polygons.Any(p=>RoomGeometryMath.Contains(p.Outer,pt)&&!p.Holes.Any(h=>RoomGeometryMath.Contains(h,pt)))){if(result.Count>0&&ts[i]-result.Last().End<1e-9)result[^1]=(result.Last().Start,ts[i+1]);else result.Add((ts[i],ts[i+1]));}}
            return result;
        }
        /// <summary>
        /// Splits straight outline segments where normalized faces begin or end along them, then
        /// rebuilds the loops and checks that total signed area is unchanged.
        /// </summary>
        public static void SplitNormalizedSegments(HvacSpaceGeometry geometry,IReadOnlyDictionary<string,List<HvacSurface>> byElement)
        {
            var updated=new List<IList<GeometryCurve>>(); bool split=false;
            foreach(var loop in geometry.Loops)
            {
                var curves=new List<GeometryCurve>();
                foreach(var segment in geometry.Segments.Where(s=>s.LoopIndex==loop.LoopIndex).OrderBy(s=>s.SegmentIndex))
                {
                    var a=loop.Vertices[segment.SegmentIndex];var b=loop.Vertices[(segment.SegmentIndex+1)%loop.Vertices.Count];double length=RoomGeometryMath.Distance(a,b);
                    var cuts=new List<double>{0,1};
                    // Only straight segments of positive length with current-version surfaces for
                    // their element key get cuts; cuts within 0.002 ft of either segment end are
                    // ignored.
                    if(length>0&&segment.CurveType=="LINE"&&byElement.TryGetValue(segment.BoundaryElementKey,out var candidates))
                        foreach(var surface in candidates.Where(s=>s.NormalizationVersion==Version))
                            foreach(var span in SegmentCoverage(surface,geometry,segment))
                                foreach(var end in new[]{span.Start,span.End})
                                    if(end*length>.002&&(1-end)*length>.002)cuts.Add(end);
                    // Sorts the cuts and drops any within 0.002 ft of the previous kept cut: on a
                    // 10 ft segment, 0.3001 after 0.3 is only 0.001 ft away and is dropped.
                    cuts=cuts.OrderBy(t=>t).Aggregate(new List<double>(),(list,t)=>{if(list.Count==0||(t-list.Last())*length>.002)list.Add(t);return list;});
                    if(cuts.Last()<1)cuts.Add(1);split|=cuts.Count>2;
                    // New curve points are in model XY, so the room origin is added back.
                    Func<double,double[]> point=t=>new[]{a[0]+(b[0]-a[0])*t+geometry.OriginXFt,a[1]+(b[1]-a[1])*t+geometry.OriginYFt};
                    // Each piece carries a copy of the original segment's data, so the pieces keep
                    // its element key and type.
                    for(int i=0;i<cuts.Count-1;i++)curves.Add(new GeometryCurve{Points=new(){point(cuts[i]),point(cuts[i+1])},Segment=segment.Copy()});
                }
                updated.Add(curves);
            }
            // With no segment split, the loops are left exactly as they were.
            if(!split)return;
            // The expected area is taken before BuildLoops replaces the loops, then compared with
            // the rebuilt total within Tolerance.
            double expected=geometry.Loops.Sum(l=>l.SignedAreaFt2);RoomGeometryMath.BuildLoops(geometry,updated);
            if(Math.Abs(geometry.Loops.Sum(l=>l.SignedAreaFt2)-expected)>Tolerance(Math.Abs(expected)))throw new InvalidOperationException("WALL_SPLIT_AREA_MISMATCH: Source-face transitions changed the room outline area.");
        }
        /// <summary>
        /// Merges consecutive straight segments that share the same normalized surface key and
        /// match status and are collinear, reversing splits that no longer separate distinct faces.
        /// </summary>
        public static void CoalesceOutline(HvacSpaceGeometry geometry,ISet<string> normalizedKeys)
        {
            // An empty key set means nothing can merge, so the loops are not rebuilt.
            if(normalizedKeys.Count==0)return;
            var updated=new List<IList<GeometryCurve>>();
            foreach(var loop in geometry.Loops)
            {
                // Works on copies, so the geometry stays untouched until BuildLoops receives the
                // merged curves.
                var vertices=loop.Vertices.Select(v=>v.ToArray()).ToList();
                var segments=geometry.Segments.Where(s=>s.LoopIndex==loop.LoopIndex).OrderBy(s=>s.SegmentIndex).Select(s=>s.Copy()).ToList();
                bool changed=true;
                while(changed&&vertices.Count>3)
                {
                    changed=false;
                    for(int i=0;i<vertices.Count;i++)
                    {
                        int next=(i+1)%vertices.Count;int afterNext=(i+2)%vertices.Count;
                        // Segment i runs from vertex i to vertex i+1, so both segments meeting at
                        // vertex next must qualify.
                        if(!normalizedKeys.Contains(segments[i].SurfaceKey)||segments[i].SurfaceKey!=segments[next].SurfaceKey||
                            segments[i].SurfaceMatch!=segments[next].SurfaceMatch||segments[i].CurveType!="LINE"||segments[next].CurveType!="LINE")continue;
                        var a=vertices[i];var b=vertices[next];var c=vertices[afterNext];
                        // Collinearity scales with span length: a (0,0), b (5,0.0001), c (10,0)
                        // gives a cross value of 0.001 against a limit of 0.0001 × 10 = 0.001, so
                        // b is removed; a non-positive forward dot means a turn-back and blocks
                        // the merge.
                        if(Math.Abs((b[0]-a[0])*(c[1]-b[1])-(b[1]-a[1])*(c[0]-b[0]))>PlaneToleranceFt*RoomGeometryMath.Distance(a,c)||
                            ((b[0]-a[0])*(c[0]-b[0])+(b[1]-a[1])*(c[1]-b[1]))<=0)continue;
                        // Removing vertex next also removes its segment, so segment i now spans
                        // a→c; the scan restarts after each merge.
                        vertices.RemoveAt(next);segments.RemoveAt(next);changed=true;break;
                    }
                }
                updated.Add(Enumerable.Range(0,vertices.Count).Select(i=>new GeometryCurve
                {
                    Points=new(){new[]{vertices[i][0]+geometry.OriginXFt,vertices[i][1]+geometry.OriginYFt},
                        new[]{vertices[(i+1)%vertices.Count][0]+geometry.OriginXFt,vertices[(i+1)%vertices.Count][1]+geometry.OriginYFt}},
                    Segment=segments[i]
                }).ToList());
            }
            // Same area conservation check as in SplitNormalizedSegments: the expected area comes
            // from the loops before they are rebuilt.
            double expected=geometry.Loops.Sum(l=>l.SignedAreaFt2);RoomGeometryMath.BuildLoops(geometry,updated);
            if(Math.Abs(geometry.Loops.Sum(l=>l.SignedAreaFt2)-expected)>Tolerance(Math.Abs(expected)))throw new InvalidOperationException("Normalized outline area conservation failed.");
        }
        public static List<HvacSurface> Normalize(string spaceIdentity,IEnumerable<EnvelopePiece> input)
        {
            // The input is enumerated once into a list because it is scanned several times below.
            var pieces=input.ToList(); var output=new List<HvacSurface>();
            // A source identity fails as a whole if any of its pieces has a fallback reason; the
            // distinct reasons are collected for all of that source's pieces.
            var failed=pieces.Where(p=>p.FallbackReason!=null).GroupBy(p=>p.Source.Identity)
                .ToDictionary(g=>g.Key,g=>g.Select(p=>p.FallbackReason).Distinct(StringComparer.Ordinal).ToList());
            // Every piece of a failed source is returned as its own surface with issues attached,
            // so no geometry from that source is merged or normalized.
            foreach(var piece in pieces.Where(p=>failed.ContainsKey(p.Source.Identity)))
            {
                piece.Surface.NormalizationIssues??=new();
                MergeIssues(piece.Surface.NormalizationIssues,failed[piece.Source.Identity]);
                MergeIssues(piece.Surface.NormalizationIssues,new[]{piece.Surface.MeasuredWires.Count>0
                    ?"NORMALIZATION_FALLBACK: Measured wire evidence locates this legacy face only; its thermal surface and openings remain unverified."
                    :"NORMALIZATION_FALLBACK: Source face normalization failed without measured wire evidence; its thermal surface and openings remain unverified."});
                // Pieces that succeeded but share a failed source are told that the other face of
                // the host blocks them.
                if(piece.FallbackReason==null)MergeIssues(piece.Surface.NormalizationIssues,new[]{"HOST_HAS_UNSUPPORTED_PIECE: Re-sync after resolving the other host face."});
                output.Add(piece.Surface);
            }
            // Groups are processed in ordinal key order, so output order and ordinals in names do
            // not depend on input order.
            foreach(var group in pieces.Where(p=>!failed.ContainsKey(p.Source.Identity)).GroupBy(Partition).OrderBy(g=>g.Key,StringComparer.Ordinal))
            {
                // Members are ordered by identity and then geometry, and the first member's frame
                // becomes the coordinate system of every surface in the group.
                var members=group.OrderBy(p=>p.Source.Identity,StringComparer.Ordinal).ThenBy(p=>Encode(p.Geometry),StringComparer.Ordinal).ToList();
                var frame=members[0].Geometry; PathsD paths=new PathsD();
                foreach(var piece in members) paths.AddRange(InFrame(piece,frame));
                // Every connected polygon of the merged group becomes its own surface.
                foreach(var polygon in Polygons(paths))
                {
                    var fragment=Paths(new[]{polygon});
                    // The first member's surface is the template for any properties not
                    // overwritten below.
                    var surface=Copy(members[0].Surface);
                    surface.GeometryData=new EnvelopeGeometry{Origin=frame.Origin,Normal=frame.Normal,AxisU=frame.AxisU,AxisV=frame.AxisV,Polygons=new(){polygon}};
                    surface.Notes??=""; surface.RevitLinkName??=""; surface.RevitSurfaceTypeName??=""; surface.RevitConstructionName??="";
                    surface.NormalizationVersion=Version;surface.AreaBasis="GROSS";surface.OpeningScope="ROOM_CLIPPED";surface.AreaFt2=Q(Area(new[]{polygon}));
                    surface.SourceElements=new(); surface.Openings=new();
                    // The key comes from the space, type, quantized frame and polygon, so two
                    // surfaces with identical geometry in one space collide and are rejected
                    // further down.
                    surface.SurfaceKey=Key(new object[]{spaceIdentity,surface.SurfaceType,frame.Origin.Select(Q),frame.Normal.Select(Q),polygon});
                    PathsD claimed=new PathsD();List<EnvelopePiece> parentMembers=new();
                    // Each source's union inside this fragment counts only the area not yet
                    // claimed by earlier identities: if A covers 60 ft² and B covers 50 ft² with
                    // 10 overlapping, A is credited 60 and B 40.
                    foreach(var sourceGroup in members.GroupBy(p=>p.Source.Identity))
                    {
                        var sourcePaths=new PathsD();foreach(var member in sourceGroup)sourcePaths.AddRange(InFrame(member,frame));
                        var contribution=Intersect(Union(sourcePaths),fragment);
                        if(Math.Abs(Clipper.Area(contribution))<1e-8)continue;
                        parentMembers.AddRange(sourceGroup);double overlap=Math.Abs(Clipper.Area(Difference(contribution,claimed)));
                        surface.SourceElements.Add(Source(sourceGroup.First().Source,overlap));claimed.AddRange(contribution);claimed=Union(claimed);
                    }
                    // The parent is the first contributing member in identity-then-geometry order,
                    // and its identity, construction, layer and U-value metadata are copied onto
                    // the surface.
                    var parent=parentMembers.OrderBy(p=>p.Source.Identity,StringComparer.Ordinal).ThenBy(p=>Encode(p.Geometry),StringComparer.Ordinal).First().Surface;
                    surface.RevitElementId=parent.RevitElementId; surface.RevitElementUniqueId=parent.RevitElementUniqueId;
                    surface.RevitLinkName=parent.RevitLinkName ?? ""; surface.RevitSurfaceTypeName=parent.RevitSurfaceTypeName ?? ""; surface.RevitConstructionName=parent.RevitConstructionName ?? "";
                    surface.RevitLayerStack=parent.RevitLayerStack;
                    surface.RevitUValueParam=parent.RevitUValueParam; surface.RevitUValueEstimated=parent.RevitUValueEstimated; surface.UValueSource=parent.UValueSource; surface.UValueUnit=parent.UValueUnit;
                    // Issues are the sorted, distinct union over contributing members only, so
                    // pieces outside this fragment add no issues.
                    surface.Notes=parent.Notes ?? ""; surface.NormalizationIssues=parentMembers.SelectMany(p=>p.Surface.NormalizationIssues ?? new()).Distinct(StringComparer.Ordinal).OrderBy(issue=>issue,StringComparer.Ordinal).ToList();
                    var openingMembers=parentMembers.SelectMany(p=>p.Openings.Select(o=>(Member:p,Opening:o)));
                    PathsD openingCoverage=new PathsD();
                    // Openings are grouped by assembly key, thermal properties, construction and
                    // area basis; each group becomes one opening on this surface.
                    foreach(var assemblyGroup in openingMembers.GroupBy(x=>Encode(new object[]{x.Opening.AssemblyKey,x.Opening.Opening.OpeningType,x.Opening.Opening.UValue,x.Opening.Opening.UValueUnit,x.Opening.Opening.Shgc,x.Opening.Opening.VisibleTransmittance,x.Opening.Source.ConstructionSignature,x.Opening.Geometry.AreaBasis})).OrderBy(g=>g.Key,StringComparer.Ordinal))
                    {
                        var all=new PathsD();var bySource=new SortedDictionary<string,(EnvelopeSource Source,PathsD Paths)>(StringComparer.Ordinal);HvacOpening representative=null;
                        foreach(var item in assemblyGroup.OrderBy(x=>x.Opening.Source.Identity,StringComparer.Ordinal).ThenBy(x=>Encode(x.Opening.Geometry),StringComparer.Ordinal).ThenBy(x=>Encode(x.Opening.Opening),StringComparer.Ordinal))
                        {
                            // Opening polygons pass from their member's frame through model space
                            // into the surface frame and are clipped to this fragment.
                            var p=Clipper.Intersect(Union(Paths(item.Opening.Geometry.Polygons.Select(p=>new EnvelopePolygon{Outer=p.Outer.Select(v=>Project(frame,ModelPoint(item.Member.Geometry,v))).ToList(),Holes=p.Holes.Select(h=>h.Select(v=>Project(frame,ModelPoint(item.Member.Geometry,v))).ToList()).ToList()}))),fragment,FillRule.NonZero,Precision);
                            // The first contributing opening in sorted order supplies the
                            // properties that the merged opening copies.
                            if(Math.Abs(Clipper.Area(p))<1e-8)continue;representative??=item.Opening.Opening;all.AddRange(p);
                            if(!bySource.ContainsKey(item.Opening.Source.Identity))bySource[item.Opening.Source.Identity]=(item.Opening.Source,new PathsD());
                            bySource[item.Opening.Source.Identity].Paths.AddRange(p);
                        }
                        all=Union(all);double area=Math.Abs(Clipper.Area(all));if(area<1e-8)continue;
                        // Different groups may not overlap by more than 1e-6 ft², since the same
                        // area would be counted under two constructions.
                        if(Math.Abs(Clipper.Area(Intersect(openingCoverage,all)))>1e-6)throw new InvalidOperationException("OPENING_OVERLAP: Distinct assemblies/constructions overlap. Resolve their classifications before export.");openingCoverage.AddRange(all);openingCoverage=Union(openingCoverage);
                        // The opening key comes from the space, the surface key, the type and the
                        // canonical polygons, so the same geometry always gets the same key.
                        var o=JsonConvert.DeserializeObject<HvacOpening>(Encode(representative));o.GeometryData=new OpeningPolygonGeometry{AreaBasis=assemblyGroup.First().Opening.Geometry.AreaBasis,Polygons=Polygons(all)};o.AreaFt2=Q(area);o.SourceElements=new();o.OpeningKey=Key(new object[]{spaceIdentity,surface.SurfaceKey,o.OpeningType,o.GeometryData.Polygons});
                        var previous=new PathsD();
                        // As with surfaces, each source in ordinal identity order is credited only
                        // with the area not claimed by earlier sources.
                        foreach(var entry in bySource)
                        {
                            var current=Union(entry.Value.Paths);
                            o.SourceElements.Add(Source(entry.Value.Source,Math.Abs(Clipper.Area(Difference(current,previous)))));
                            previous.AddRange(current);previous=Union(previous);
                        }
                        surface.Openings.Add(o);
                    }
                    surface.Openings=surface.Openings.OrderBy(o=>o.OpeningKey,StringComparer.Ordinal).ToList();
                    // Only an excess is rejected: contributions adding up to more than the surface
                    // area plus Tolerance throw.
                    if(surface.SourceElements.Sum(s=>s.ContributedArea)-surface.AreaFt2>Tolerance(surface.AreaFt2))throw new InvalidOperationException("Source contribution conservation failed.");
                    output.Add(surface);
                }
            }
            // Sorting by type, orientation and then geometry encoding sets which surface gets
            // ordinal 1, 2, and so on within each naming group.
            var normalized=output.Where(s=>s.NormalizationVersion==Version)
                .OrderBy(s=>s.SurfaceType,StringComparer.Ordinal).ThenBy(s=>s.Orientation,StringComparer.Ordinal)
                .ThenBy(s=>Encode(s.GeometryData),StringComparer.Ordinal).ToList();
            // Two normalized surfaces with the same key would be indistinguishable downstream, so
            // any duplicate throws.
            if(normalized.GroupBy(s=>s.SurfaceKey).Any(g=>g.Count()>1))
                throw new InvalidOperationException("SURFACE_KEY_COLLISION: Ambiguous overlapping logical faces.");
            foreach(var group in normalized.GroupBy(s=>s.SurfaceType+"|"+s.Orientation))
            {
                int ordinal=0;
                foreach(var surface in group)
                {
                    // Orientation codes missing from this map give an empty word, so such a wall
                    // is named " wall".
                    string orientation=surface.Orientation switch{"E"=>"East","W"=>"West","N"=>"North","S"=>"South","NE"=>"Northeast","NW"=>"Northwest","SE"=>"Southeast","SW"=>"Southwest",_=>""};
                    bool virtualBoundary=surface.NormalizationIssues.Any(issue=>issue.StartsWith(VirtualBoundaryReview,StringComparison.Ordinal));
                    // Virtual boundaries are named first; after that only WALL and ROOF have their
                    // own names, and every other type is named Floor.
                    surface.Name=virtualBoundary?orientation+" virtual boundary":surface.SurfaceType=="WALL"?orientation+" wall":surface.SurfaceType=="ROOF"?"Roof":"Floor";
                    // The first surface in a group keeps the plain name, and later ones get " 2",
                    // " 3" and so on.
                    if(++ordinal>1)surface.Name+=" "+ordinal.ToString(CultureInfo.InvariantCulture);
                }
            }
            // Normalized surfaces come first, followed by output surfaces whose
            // NormalizationVersion is 0.
            return normalized.Concat(output.Where(s=>s.NormalizationVersion==0)).ToList();
        }
    }
}
