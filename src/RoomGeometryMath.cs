/*
 * Turns room boundary curves into closed, checked polygon loops, and supplies the geometry helpers
 * around that work: curve and arc sampling, area, compass orientation, an interior point and
 * ceiling-height limits. Curves are sampled into point lists, Chain orders and snaps them into one
 * closed loop, and BuildLoops flattens each loop into vertices with one segment per edge.
 * BuildLoops then shifts the vertices to a shared origin, rounds them, orients and reorders them,
 * and passes them through ValidateTopology. Three decimals are tried first, and six are used only
 * when rounding breaks topology and a nine-decimal build confirms the net area. The only shared
 * state is the HvacSpaceGeometry passed in, whose origin, Loops and Segments are rewritten and
 * whose Warnings are appended to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BrariVia
{
    /// <summary>Deterministic, unit-independent geometry primitives and validation helpers.</summary>
    public static class RoomGeometryMath
    {
        /// <summary>
        /// Join tolerance applies to each joint between curves and to dropping near-duplicate
        /// vertices; the looser closure tolerance allows for small error built up around a whole
        /// loop.
        /// </summary>
        public const double JoinToleranceFt = 0.0001;
        public const double ClosureToleranceFt = 0.001;
        /// <summary>
        /// Sampling limits: a chord may stray at most SagittaFt from its curve and be at most
        /// MaxChordFt long; MaxArcPoints caps an arc at 31 chords.
        /// </summary>
        public const double SagittaFt = 0.020;
        public const double MaxChordFt = 0.5;
        public const int MaxArcPoints = 32;
        public const int MaxGeneralCurvePoints = 8192;

        /// <summary>
        /// Returns points in parameter order from t=0 to t=1, both ends included, so consecutive
        /// points form chords. evaluate must give a finite two-element point for every t in [0,1],
        /// or Point throws.
        /// </summary>
        public static List<double[]> SampleGeneralCurve(Func<double, double[]> evaluate)
        {
            double[] first = Point(evaluate(0));
            double[] last = Point(evaluate(1));
            // Straight-curve shortcut: when all 15 interior samples at t = 1/16 … 15/16 lie within
            // JoinToleranceFt of the end-to-end chord, the two endpoints alone are enough.
            if (Enumerable.Range(1, 15).All(i => LineDistance(first, last, Point(evaluate(i / 16.0))) <= JoinToleranceFt)) return new List<double[]> { first, last };
            var points = new List<double[]> { first };
            // Recursive bisection on [t0,t1]. The left half recurses before the right, so each
            // accepted endpoint b is appended in order, and the start point, already in the list,
            // is never added twice.
            void Add(double t0, double[] a, double t1, double[] b, int depth)
            {
                double span = t1 - t0;
                double mid = t0 + span * 0.5;
                double[] m0 = Point(evaluate(t0 + span * 0.25)), m = Point(evaluate(mid)), m1 = Point(evaluate(t0 + span * 0.75));
                // A span is accepted when its chord is short enough and its quarter, middle and
                // three-quarter points all lie within the sagitta limit. Because three probes are
                // used, a wiggle between probes can go undetected.
                bool ok = Distance(a, b) <= MaxChordFt && Math.Max(LineDistance(a, b, m0), Math.Max(LineDistance(a, b, m), LineDistance(a, b, m1))) <= SagittaFt;
                if (ok) { points.Add(b); if (points.Count > MaxGeneralCurvePoints) throw new InvalidOperationException("CURVE_SAMPLE_LIMIT: Boundary requires more than 8192 points at the configured tolerance."); return; }
                // Depth 24 bounds the recursion at spans of 2^-24 in t, so a curve that never
                // meets tolerance (for example a discontinuous one) ends with an error rather than
                // deep recursion.
                if (depth >= 24) throw new InvalidOperationException("CURVE_SAMPLE_LIMIT: Boundary curve could not be sampled to tolerance.");
                Add(t0, a, mid, m, depth + 1); Add(mid, m, t1, b, depth + 1);
            }
            Add(0, first, 1, last, 0);
            return points;
        }
        static double[] Point(double[] p) { if (p == null || p.Length != 2 || p.Any(v => !double.IsFinite(v))) throw new InvalidOperationException("CURVE_SAMPLE_INVALID: A boundary curve returned a non-finite point."); return p; }

        /// <summary>
        /// Shoelace sum taken relative to the first vertex, which keeps the products small for
        /// coordinates far from zero. Positive means counter-clockwise: the unit square
        /// (0,0),(1,0),(1,1),(0,1) adds 0+1+1+0 = 2, giving +1. Fewer than three vertices gives 0.
        /// </summary>
        public static double SignedArea(IList<double[]> vertices)
        {
            double area = 0;
            if (vertices.Count < 3) return 0;
            var a = vertices[0];
            for (int i = 0; i < vertices.Count; i++)
            {
                var p = vertices[i]; var q = vertices[(i + 1) % vertices.Count];
                area += (p[0] - a[0]) * (q[1] - a[1]) - (q[0] - a[0]) * (p[1] - a[1]);
            }
            return area / 2;
        }

        public static string BuildSurfaceKey(string identity, string type, string orientation, string boundary)
        {
            string payload = string.Join("|", identity ?? "", type ?? "", orientation ?? "", boundary ?? "");
            // The key is the first 8 bytes of the SHA-256 of the pipe-joined fields, as 16
            // lowercase hex characters. A null field hashes the same as an empty one, and a field
            // containing "|" can make two different tuples give one payload.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)), 0, 8).ToLowerInvariant();
        }

        /// <summary>
        /// Returns the number of equal chords for an arc, from 1 to 31. capped reports that the
        /// tolerances wanted more than 31, so the chords are longer than asked for.
        /// </summary>
        public static int ArcChordCount(double radius, double sweepRadians, out bool capped)
        {
            if (!double.IsFinite(radius) || radius <= 0 || !double.IsFinite(sweepRadians) || sweepRadians == 0)
                throw new ArgumentOutOfRangeException(nameof(radius), "An arc needs a positive radius and nonzero sweep.");
            // Despite its name, this is an angle: the widest chord angle whose sagitta
            // r(1-cos(θ/2)) stays within SagittaFt. The clamp keeps Acos defined when the radius
            // is under half the sagitta.
            double sagitta = 2 * Math.Acos(Math.Clamp(1 - SagittaFt / radius, -1, 1));
            double maxChord = 2 * Math.Asin(Math.Min(1, MaxChordFt / (2 * radius)));
            // Example: radius 2, sweep π/2. The sagitta angle is 2·acos(0.99) ≈ 0.283 and the
            // chord-length angle is 2·asin(0.125) ≈ 0.251, so the smaller gives ceil(1.571/0.251)
            // = 7 chords.
            double required = Math.Ceiling(Math.Abs(sweepRadians) / Math.Min(sagitta, maxChord));
            capped = required > MaxArcPoints - 1;
            return (int)Math.Max(1, Math.Min(MaxArcPoints - 1, required));
        }

        public static List<double[]> SampleArc(double cx, double cy, double radius, double startRadians, double sweepRadians)
        {
            int n = ArcChordCount(radius, sweepRadians, out _);
            // n chords need n+1 points, from the start angle to start+sweep inclusive. A negative
            // sweep runs clockwise.
            return Enumerable.Range(0, n + 1).Select(i => new[] { cx + radius * Math.Cos(startRadians + sweepRadians * i / n), cy + radius * Math.Sin(startRadians + sweepRadians * i / n) }).ToList();
        }

        /// <summary>
        /// Only the first two components are read, so 3D points are measured in plan.
        /// </summary>
        public static double Distance(double[] a, double[] b) => Math.Sqrt(Math.Pow(a[0] - b[0], 2) + Math.Pow(a[1] - b[1], 2));

        /// <summary>
        /// Orders the curves of one loop head to tail, greedily from the first curve, reversing
        /// curves that run backwards. Each joint is snapped exactly so that later vertex extraction
        /// sees no gaps. Input curves are left untouched because point arrays are cloned first.
        /// </summary>
        public static List<GeometryCurve> Chain(IList<GeometryCurve> input)
        {
            if (input == null || input.Count == 0) throw new InvalidOperationException("Empty boundary loop.");
            var remaining = input.Select(c => new GeometryCurve { Points = c.Points.Select(p => (double[])p.Clone()).ToList(), Segment = c.Segment.Copy() }).ToList();
            if (remaining.Any(c => c.Points.Count < 2)) throw new InvalidOperationException("Incomplete boundary curve.");
            var ordered = new List<GeometryCurve> { remaining[0] }; remaining.RemoveAt(0);
            while (remaining.Count > 0)
            {
                var end = ordered.Last().Points.Last();
                // The first remaining curve with either end near the current end wins. When
                // several candidates lie within tolerance, list order decides.
                int i = remaining.FindIndex(c => Distance(c.Points[0], end) <= JoinToleranceFt || Distance(c.Points.Last(), end) <= JoinToleranceFt);
                if (i < 0) throw new InvalidOperationException("Boundary segments do not join within 0.0001 ft.");
                var c = remaining[i]; remaining.RemoveAt(i);
                if (Distance(c.Points[0], end) > JoinToleranceFt) c.Points.Reverse();
                // Each start point is replaced with a clone of the previous end, so the joint is
                // exact and no two curves share one array.
                c.Points[0] = (double[])end.Clone(); ordered.Add(c);
            }
            if (Distance(ordered.Last().Points.Last(), ordered[0].Points[0]) > ClosureToleranceFt)
                throw new InvalidOperationException("Boundary loop does not close within 0.001 ft.");
            // After the closure check, the last point is set to a copy of the first start, so the
            // loop closes exactly.
            ordered.Last().Points[ordered.Last().Points.Count - 1] = (double[])ordered[0].Points[0].Clone();
            return ordered;
        }

        public static void BuildLoops(HvacSpaceGeometry geometry, IEnumerable<IList<GeometryCurve>> boundaries)
        {
            var source = boundaries.ToList();
            var precise = new HvacSpaceGeometry();
            // The nine-decimal build runs outside the try, so a boundary that is invalid even at
            // near-full precision fails here and no fallback is tried.
            BuildLoopsAtPrecision(precise, source, 9);
            try
            {
                BuildLoopsAtPrecision(geometry, source, 3);
            }
            catch (InvalidOperationException)
            {
                // Millimetre rounding can bridge two narrow valid walls and create an
                // artificial self-intersection. Preserve those walls at six decimals.
                BuildLoopsAtPrecision(geometry, source, 6);
                // Signed areas add outer loops (positive) and holes (negative) into the net area.
                // The allowed gap is 0.01 or 0.0001 of the target, whichever is larger: a 500 ft²
                // room may differ by 0.05.
                double target = precise.Loops.Sum(l => l.SignedAreaFt2), result = geometry.Loops.Sum(l => l.SignedAreaFt2);
                if (Math.Abs(target - result) > Math.Max(0.01, Math.Abs(target) * JoinToleranceFt))
                    throw new InvalidOperationException("BOUNDARY_PRECISION_AREA_MISMATCH: High-precision outline does not conserve source area.");
                // Warnings are not cleared by a rebuild, so this check keeps the six-decimal
                // warning from being added twice when geometry is reused.
                if (!geometry.Warnings.Any(w => w.StartsWith("BOUNDARY_PRECISION_6:")))
                    geometry.Warnings.Add("BOUNDARY_PRECISION_6: Outline uses six decimal places to preserve narrow, valid features that would intersect when rounded to three.");
            }
        }

        static void BuildLoopsAtPrecision(HvacSpaceGeometry geometry, IEnumerable<IList<GeometryCurve>> boundaries, int decimals)
        {
            // Each curve gives all of its points except the last, which is the next curve's first
            // point. Each such point begins an edge, and that edge gets its own copy of the
            // curve's segment, so vertex i and segment i describe the same edge.
            var chained = boundaries.Select(b => Chain(b))
                .Select(curves =>
                {
                    var vertices = new List<double[]>(); var segments = new List<HvacBoundarySegment>();
                    foreach (var c in curves)
                        for (int i = 0; i < c.Points.Count - 1; i++)
                        {
                            vertices.Add(c.Points[i]); segments.Add(c.Segment.Copy());
                        }
                    return (vertices, segments);
                })
                .OrderByDescending(r => Math.Abs(SignedArea(r.vertices))).ToList();
            // Loops are sorted by absolute area, so the largest becomes the outer loop (li 0), and
            // the origin is the minimum x and y of its unrounded vertices.
            if (chained.Count == 0) throw new InvalidOperationException("No boundary loops.");
            geometry.OriginXFt = chained[0].vertices.Min(p => p[0]);
            geometry.OriginYFt = chained[0].vertices.Min(p => p[1]);
            geometry.Loops.Clear();
            geometry.Segments.Clear();
            for (int li = 0; li < chained.Count; li++)
            {
                // Rounding happens after the origin shift, so precision is spent on offsets within
                // the room, not on large absolute coordinates.
                var vertices = chained[li].vertices.Select(p => new[] { Math.Round(p[0] - geometry.OriginXFt, decimals, MidpointRounding.AwayFromZero),
                    Math.Round(p[1] - geometry.OriginYFt, decimals, MidpointRounding.AwayFromZero) }).ToList();
                var segments = chained[li].segments;
                // Walking backwards keeps the indices still to visit valid while items are
                // removed. Vertex i and its edge i are dropped together when the edge is nearly
                // zero-length, including the wrap from the last vertex to the first.
                for (int i = vertices.Count - 1; i >= 0; i--)
                    if (vertices.Count > 1 && Distance(vertices[i], vertices[(i + 1) % vertices.Count]) < JoinToleranceFt)
                    {
                        vertices.RemoveAt(i); segments.RemoveAt(i);
                    }
                if (vertices.Count < 3 || Math.Abs(SignedArea(vertices)) < 1e-6) throw new InvalidOperationException("Boundary has no area after rounding.");
                bool outer = li == 0;
                // Outer loops are made counter-clockwise and holes clockwise. After a reverse, new
                // edge i runs from old vertex n-1-i to old n-2-i, which is old edge n-2-i; with
                // n=4 the segment order becomes 2,1,0,3.
                if (SignedArea(vertices) > 0 != outer) { int n = vertices.Count; vertices.Reverse(); segments = Enumerable.Range(0, n).Select(i => segments[(n - 2 - i + n) % n]).ToList(); }
                // Rotating to start at the lowest x (ties broken by lowest y) gives each loop a
                // start that does not depend on input order.
                int start = Enumerable.Range(0, vertices.Count).OrderBy(i => vertices[i][0]).ThenBy(i => vertices[i][1]).First();
                vertices = vertices.Skip(start).Concat(vertices.Take(start)).ToList(); segments = segments.Skip(start).Concat(segments.Take(start)).ToList();
                geometry.Loops.Add(new HvacBoundaryLoop { LoopIndex = li, IsOuter = outer, Vertices = vertices, SignedAreaFt2 = SignedArea(vertices) });
                for (int i = 0; i < segments.Count; i++)
                {
                    var s = segments[i]; s.LoopIndex = li; s.SegmentIndex = i;
                    var a = vertices[i]; var b = vertices[(i + 1) % vertices.Count];
                    // This is the compass bearing of the edge's right-hand normal, with +y as 0°
                    // and +x as 90°. Because outer loops run counter-clockwise and holes
                    // clockwise, it points away from the room. An edge running +x gives
                    // atan2(0,-1) = 180°, which is S.
                    s.AzimuthDeg = ((Math.Atan2(b[1] - a[1], a[0] - b[0]) * 180 / Math.PI) + 360) % 360;
                    s.Orientation = Orientation(s.AzimuthDeg);
                    geometry.Segments.Add(s);
                }
            }
            ValidateTopology(geometry.Loops);
            // Final order puts the outer loop first, then holes by first vertex x and then y.
            var orderedLoops = geometry.Loops.OrderBy(l => !l.IsOuter).ThenBy(l => l.Vertices[0][0]).ThenBy(l => l.Vertices[0][1]).ToList();
            for (int newIndex = 0; newIndex < orderedLoops.Count; newIndex++)
            {
                int old = orderedLoops[newIndex].LoopIndex;
                foreach (var segment in geometry.Segments.Where(s => s.LoopIndex == old)) segment.LoopIndex = -newIndex - 1;
                orderedLoops[newIndex].LoopIndex = newIndex;
            }
            foreach (var segment in geometry.Segments) segment.LoopIndex = -segment.LoopIndex - 1;
            geometry.Loops = orderedLoops;
            geometry.Segments = geometry.Segments.OrderBy(s => s.LoopIndex).ThenBy(s => s.SegmentIndex).ToList();
        }

        /// <summary>Revit boundary loops form a topological polygon with one outer ring and zero or more disjoint holes.</summary>
        public static void ValidateTopology(IList<HvacBoundaryLoop> loops)
        {
            // Checks the rules the rest of the code relies on: exactly one outer loop, and every
            // loop at least three finite 2D vertices with nonzero area.
            if (loops == null || loops.Count == 0 || loops.Count(l => l.IsOuter) != 1)
                throw new InvalidOperationException("A room requires exactly one outer boundary.");
            foreach (var loop in loops)
            {
                var v = loop.Vertices;
                if (v == null || v.Count < 3 || v.Any(p => p == null || p.Length != 2 || p.Any(n => !double.IsFinite(n))))
                    throw new InvalidOperationException("Boundary contains incomplete or non-finite vertices.");
                if (Math.Abs(SignedArea(v)) < 1e-6) throw new InvalidOperationException("Boundary has no area.");
                for (int i = 0; i < v.Count; i++)
                {
                    var a = v[i]; var b = v[(i + 1) % v.Count]; var c = v[(i + 2) % v.Count];
                    // Rejects a zero-length edge and any fold where the next vertex falls back
                    // onto the previous edge, or the reverse; such spikes would not show up as
                    // crossings.
                    if (Distance(a, b) < 1e-9 || OnSegment(a, b, c) || OnSegment(b, c, a))
                        throw new InvalidOperationException("Boundary contains a collapsed or overlapping edge.");
                    for (int j = i + 1; j < v.Count; j++)
                    {
                        // Adjacent edges share a vertex and would always count as touching, so
                        // they are skipped; for i=0 the last edge also wraps onto vertex 0.
                        if (j == i + 1 || (i == 0 && j == v.Count - 1)) continue;
                        if (Intersects(a, b, v[j], v[(j + 1) % v.Count])) throw new InvalidOperationException("Boundary crosses or touches itself after rounding.");
                    }
                }
            }
            var outer = loops.Single(l => l.IsOuter).Vertices;
            var holes = loops.Where(l => !l.IsOuter).Select(l => l.Vertices).ToList();
            // One vertex inside the outer ring is enough to place a hole only because the rings
            // have just been shown not to cross or touch.
            foreach (var hole in holes)
                if (RingsIntersect(outer, hole) || !Contains(outer, hole[0]))
                    throw new InvalidOperationException("Boundary hole touches or lies outside the room; disconnected regions are unsupported.");
            for (int i = 0; i < holes.Count; i++) for (int j = i + 1; j < holes.Count; j++)
                if (RingsIntersect(holes[i], holes[j]) || Contains(holes[i], holes[j][0]) || Contains(holes[j], holes[i][0]))
                    throw new InvalidOperationException("Boundary holes overlap or contain one another.");
        }
        static double Cross(double[] a, double[] b, double[] p) => (b[0] - a[0]) * (p[1] - a[1]) - (b[1] - a[1]) * (p[0] - a[0]);
        /// <summary>
        /// Collinearity uses an unnormalised cross product, so the 1e-9 tolerance tightens as edges
        /// get longer; the bounding-box test adds the same margin.
        /// </summary>
        static bool OnSegment(double[] a, double[] b, double[] p) => Math.Abs(Cross(a, b, p)) <= 1e-9 &&
            p[0] >= Math.Min(a[0], b[0]) - 1e-9 && p[0] <= Math.Max(a[0], b[0]) + 1e-9 && p[1] >= Math.Min(a[1], b[1]) - 1e-9 && p[1] <= Math.Max(a[1], b[1]) + 1e-9;
        static bool Intersects(double[] a, double[] b, double[] c, double[] d)
        {
            // Touching counts as intersecting, so shared points and collinear overlaps are
            // rejected just like proper crossings, which need strict opposite signs on both
            // segments.
            if (OnSegment(a, b, c) || OnSegment(a, b, d) || OnSegment(c, d, a) || OnSegment(c, d, b)) return true;
            return (Cross(a, b, c) > 0 && Cross(a, b, d) < 0 || Cross(a, b, c) < 0 && Cross(a, b, d) > 0) &&
                (Cross(c, d, a) > 0 && Cross(c, d, b) < 0 || Cross(c, d, a) < 0 && Cross(c, d, b) > 0);
        }
        static bool RingsIntersect(IList<double[]> a, IList<double[]> b)
        { for (int i = 0; i < a.Count; i++) for (int j = 0; j < b.Count; j++) if (Intersects(a[i], a[(i + 1) % a.Count], b[j], b[(j + 1) % b.Count])) return true; return false; }

        /// <summary>
        /// Adding 22.5 centres each 45° sector on its label: 22.4° is N, 22.5° is NE and 337.5°
        /// wraps back to N. Negative azimuths are first normalised into [0,360).
        /// </summary>
        public static string Orientation(double azimuth) => (new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" })[(int)Math.Floor(((azimuth % 360 + 360) % 360 + 22.5) / 45) % 8];

        /// <summary>
        /// Even-odd ray cast toward +x. The y-straddle test guards the division, so horizontal
        /// edges are never divided by. Points exactly on an edge may come out either way.
        /// </summary>
        public static bool Contains(IList<double[]> vertices, double[] point)
        {
            bool inside = false;
            for (int i = 0, j = vertices.Count - 1; i < vertices.Count; j = i++)
            {
                var a = vertices[i]; var b = vertices[j];
                if ((a[1] > point[1]) != (b[1] > point[1]) && point[0] < (b[0] - a[0]) * (point[1] - a[1]) / (b[1] - a[1]) + a[0]) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Returns the midpoint of the widest interior span found on horizontal lines halfway
        /// between consecutive distinct vertex y values. These lines never pass through a vertex,
        /// and edges from holes split the spans.
        /// </summary>
        public static double[] RepresentativePoint(IList<HvacBoundaryLoop> loops)
        {
            // Scan-line interiors work for concave polygons and polygons with holes.
            var ys = loops.SelectMany(l => l.Vertices).Select(p => p[1]).Distinct().OrderBy(y => y).ToList();
            double best = -1; double[] result = null;
            for (int band = 0; band + 1 < ys.Count; band++)
            {
                double y = (ys[band] + ys[band + 1]) / 2;
                var xs = new List<double>();
                foreach (var loop in loops) for (int i = 0; i < loop.Vertices.Count; i++)
                {
                    var a = loop.Vertices[i]; var b = loop.Vertices[(i + 1) % loop.Vertices.Count];
                    if ((a[1] > y) != (b[1] > y)) xs.Add(a[0] + (y - a[1]) * (b[0] - a[0]) / (b[1] - a[1]));
                }
                xs.Sort();
                // Sorted crossings pair up as inside intervals. For a 10×10 square with a 4..6
                // hole, y=2 gives [0,10], so the result is (5,2); the later equally wide band at
                // y=8 does not replace it because the comparison is strict.
                for (int i = 0; i + 1 < xs.Count; i += 2)
                    if (xs[i + 1] - xs[i] > best) { best = xs[i + 1] - xs[i]; result = new[] { (xs[i] + xs[i + 1]) / 2, y }; }
            }
            // Throws when there is no band, that is when all vertices share fewer than two
            // distinct y values.
            return result ?? throw new InvalidOperationException("No point inside the room polygon.");
        }

        public static double CeilingSearchHeight(double floor, IEnumerable<double> storyElevations)
        {
            // Distance to the nearest story level strictly above the floor (past the closure
            // tolerance), never more than 40. Floor 0 with levels 0, 12 and 24 gives 12; with no
            // higher level it gives 40.
            return storyElevations.Where(z => double.IsFinite(z) && z > floor + ClosureToleranceFt).Select(z => z - floor).Append(40).Min();
        }

        /// <summary>
        /// The point must lie within the box in plan, the box top must be at least 3 above the
        /// floor, and its bottom no higher than the search height.
        /// </summary>
        public static bool CeilingBoundsAffectPoint(double[] min, double[] max, double[] point, double floor, double searchHeight)
            => point[0] >= min[0] && point[0] <= max[0] && point[1] >= min[1] && point[1] <= max[1] && max[2] - floor >= 3 && min[2] - floor <= searchHeight + ClosureToleranceFt;

        /// <summary>
        /// Order of preference: a plausible upper limit, then volume divided by area when area is
        /// positive, and otherwise 9 tagged as assumed.
        /// </summary>
        public static (double height, string source) FallbackCeiling(double upperLimit, double volume, double area)
        {
            if (PlausibleHeight(upperLimit)) return (upperLimit, "UPPER_LIMIT");
            if (area > 0 && PlausibleHeight(volume / area)) return (volume / area, "VOLUME_AREA");
            return (9, "ASSUMED_DEFAULT");
        }

        public static bool PlausibleHeight(double value) => double.IsFinite(value) && value >= 3 && value <= 40;

        /// <summary>
        /// Distance from p to segment ab: the projection is clamped to the segment's ends, and a
        /// segment shorter than 1e-10 is treated as the point a.
        /// </summary>
        internal static double LineDistance(double[] a, double[] b, double[] p)
        {
            double dx = b[0] - a[0], dy = b[1] - a[1], den = dx * dx + dy * dy;
            if (den < 1e-20) return Distance(a, p);
            double t = Math.Clamp(((p[0] - a[0]) * dx + (p[1] - a[1]) * dy) / den, 0, 1);
            return Distance(p, new[] { a[0] + t * dx, a[1] + t * dy });
        }
    }
}
