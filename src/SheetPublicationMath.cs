/*
 * Applies and composes row-major 4x4 homogeneous matrices, and measures, hulls, hit-tests and
 * clips 2D polygons. ClipSegment cuts a segment at each boundary crossing and keeps the intervals
 * whose midpoints Contains accepts. ClipPolygon clips against a convex boundary in one ClipConvex
 * pass, or ear-clips a concave boundary into triangles, clips the subject against each, and lets
 * MergePieces cancel shared internal edges and trace the outlines. All tolerance tests share one
 * absolute Epsilon, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariVia;

/// <summary>Pure geometry rules used to publish Revit model coordinates onto a Revit sheet.</summary>
public static class SheetPublicationMath
{
    /// <summary>
    /// 72 PDF points per inch times 12 inches per foot, so a 2 foot sheet edge is 1728 points.
    /// </summary>
    public const double PointsPerFoot = 864;
    /// <summary>
    /// Absolute tolerance for collinearity, side and zero tests, in whatever units the caller's
    /// coordinates use.
    /// </summary>
    private const double Epsilon = 1e-9;

    private static double Cross(SheetPoint a, SheetPoint b) => a.X * b.Y - a.Y * b.X;
    private static double Dot(SheetPoint a, SheetPoint b) => a.X * b.X + a.Y * b.Y;

    /// <summary>
    /// Treats the point as the column vector (x, y, z, 1), multiplies it by the row-major matrix
    /// and divides by the resulting w; a translation matrix holding 5 at index 3 moves x by 5 and
    /// leaves w at 1.
    /// </summary>
    public static double[] Transform(double[] matrix, double[] point)
    {
        if (matrix is not { Length: 16 } || point is not { Length: 3 } || matrix.Any(x => !double.IsFinite(x)) || point.Any(x => !double.IsFinite(x)))
            throw new ArgumentException("Use a finite row-major 4x4 matrix and 3D point.");
        double[] output = new double[4], input = { point[0], point[1], point[2], 1 };
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                output[r] += matrix[r * 4 + c] * input[c];
        if (Math.Abs(output[3]) < Epsilon) throw new ArgumentException("The transform has a zero homogeneous coordinate.");
        return new[] { output[0] / output[3], output[1] / output[3], output[2] / output[3] };
    }

    /// <summary>
    /// Returns left times right, so transforming a point by the result equals applying right first
    /// and then left; swapping the arguments changes the result for most matrices.
    /// </summary>
    public static double[] Compose(double[] left, double[] right)
    {
        if (left is not { Length: 16 } || right is not { Length: 16 } || left.Concat(right).Any(x => !double.IsFinite(x)))
            throw new ArgumentException("Use finite row-major 4x4 matrices.");
        double[] output = new double[16];
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                for (int i = 0; i < 4; i++) output[r * 4 + c] += left[r * 4 + i] * right[i * 4 + c];
        return output;
    }

    /// <summary>
    /// Shoelace formula: positive for counterclockwise rings with Y up, negative for clockwise; the
    /// unit square (0,0),(1,0),(1,1),(0,1) gives 1.
    /// </summary>
    public static double Area(IReadOnlyList<SheetPoint> polygon)
    {
        double area = 0;
        for (int i = 0; i < polygon.Count; i++) area += Cross(polygon[i], polygon[(i + 1) % polygon.Count]);
        return area / 2;
    }

    /// <summary>
    /// Monotone chain over points sorted by X then Y: a lower pass and a reversed upper pass each
    /// pop while the turn is not strictly left, so collinear points drop and three collinear inputs
    /// reduce to their two ends.
    /// </summary>
    public static IReadOnlyList<SheetPoint> Hull(IEnumerable<SheetPoint> points)
    {
        var sorted = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToArray();
        if (sorted.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y))) throw new ArgumentException("Geometry must be finite.");
        if (sorted.Length < 3) return sorted;
        var hull = new List<SheetPoint>();
        foreach (SheetPoint p in sorted)
        {
            while (hull.Count >= 2 && Cross(hull[^1] - hull[^2], p - hull[^1]) <= Epsilon) hull.RemoveAt(hull.Count - 1);
            hull.Add(p);
        }
        int lower = hull.Count;
        foreach (SheetPoint p in sorted.Reverse().Skip(1))
        {
            while (hull.Count > lower && Cross(hull[^1] - hull[^2], p - hull[^1]) <= Epsilon) hull.RemoveAt(hull.Count - 1);
            hull.Add(p);
        }
        hull.RemoveAt(hull.Count - 1);
        return hull;
    }

    /// <summary>
    /// Even-odd ray cast toward +X; a point lying on an edge within Epsilon counts as inside at
    /// once.
    /// </summary>
    public static bool Contains(IReadOnlyList<SheetPoint> polygon, SheetPoint point)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            SheetPoint a = polygon[j], b = polygon[i], e = b - a, v = point - a;
            if (Math.Abs(Cross(e, v)) <= Epsilon && Dot(v, e) >= -Epsilon && Dot(point - b, e) <= Epsilon) return true;
            // The differing Y test guarantees b.Y differs from a.Y, so the intersection X never
            // divides by zero.
            if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    /// <summary>Returns model segments that remain inside the view crop, preserving their original parameter range.</summary>
    public static IReadOnlyList<(SheetPoint Start, SheetPoint End, double From, double To)> ClipSegment(SheetPoint start, SheetPoint end, IReadOnlyList<SheetPoint> boundary)
    {
        // Without a usable boundary the whole segment is kept, with its full 0 to 1 range.
        if (boundary == null || boundary.Count < 3) return new[] { (start, end, 0.0, 1.0) };
        SheetPoint d = end - start;
        if (Dot(d, d) < 1e-18) return Array.Empty<(SheetPoint Start, SheetPoint End, double From, double To)>();
        var cuts = new List<double> { 0, 1 };
        for (int i = 0; i < boundary.Count; i++)
        {
            SheetPoint origin = boundary[i], edge = boundary[(i + 1) % boundary.Count] - origin;
            double denominator = Cross(d, edge);
            if (Math.Abs(denominator) <= Epsilon) continue; // Parallel or degenerate curve chord.
            // Solves start + t*d = origin + s*edge with cross products: t places the hit on the
            // segment, edgePosition (s) on the boundary edge.
            double t = Cross(origin - start, edge) / denominator;
            double edgePosition = Cross(origin - start, d) / denominator;
            if (t >= -Epsilon && t <= 1 + Epsilon && edgePosition >= -Epsilon && edgePosition <= 1 + Epsilon) cuts.Add(Math.Clamp(t, 0, 1));
        }
        double[] sorted = cuts.Distinct().OrderBy(t => t).ToArray();
        var pieces = new List<(SheetPoint Start, SheetPoint End, double From, double To)>();
        for (int i = 1; i < sorted.Length; i++)
        {
            double from = sorted[i - 1], to = sorted[i];
            if (to - from <= Epsilon) continue;
            // Cuts split the segment into intervals wholly inside or outside, so the midpoint
            // decides; (0,0) to (4,0) against the square with X 1 to 3 and Y -1 to 1 gives cuts 0,
            // 0.25, 0.75, 1 and keeps only 0.25 to 0.75.
            if (Contains(boundary, start + d * ((from + to) / 2))) pieces.Add((start + d * from, start + d * to, from, to));
        }
        return pieces;
    }

    /// <summary>Clips a convex polygon to the supplied convex sheet boundary.</summary>
    private static List<SheetPoint> ClipConvex(IReadOnlyList<SheetPoint> subject, IReadOnlyList<SheetPoint> clip)
    {
        var output = subject.ToList();
        // Multiplying by the clip winding sign makes inside positive for either ring orientation.
        double clipWinding = Math.Sign(Area(clip));
        // Stops once nothing is left, which also keeps input[^1] from reading an empty list.
        for (int i = 0; i < clip.Count && output.Count > 0; i++)
        {
            SheetPoint origin = clip[i], edge = clip[(i + 1) % clip.Count] - origin;
            var input = output;
            output = new List<SheetPoint>();
            SheetPoint previous = input[^1];
            double previousSide = clipWinding * Cross(edge, previous - origin);
            foreach (SheetPoint current in input)
            {
                double currentSide = clipWinding * Cross(edge, current - origin);
                // Sides differ, so the edge crosses the clip line; previousSide 2 and currentSide
                // -1 give t = 2/3 from previous toward current.
                if ((currentSide >= -Epsilon) != (previousSide >= -Epsilon))
                {
                    double t = previousSide / (previousSide - currentSide);
                    output.Add(previous + (current - previous) * t);
                }
                if (currentSide >= -Epsilon) output.Add(current);
                previous = current; previousSide = currentSide;
            }
        }
        return output;
    }

    /// <summary>
    /// Clips and decomposes a simple polygon into non-overlapping, convex triangles.
    /// This accepts concave views and unusual sheet outlines without accepting holes or self-intersections.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<SheetPoint>> ClipPolygon(IReadOnlyList<SheetPoint> subject, IReadOnlyList<SheetPoint> boundary)
    {
        if (subject is null || subject.Count < 3) return Array.Empty<IReadOnlyList<SheetPoint>>();
        if (boundary is null || boundary.Count < 3) return new[] { subject };
        var clip = boundary.ToList();
        // Making the boundary counterclockwise lets the convexity and ear tests below rely on
        // positive turns.
        if (Area(clip) < 0) clip.Reverse();
        // A boundary whose every turn is non-negative is convex and needs only one clip.
        if (Enumerable.Range(0, clip.Count).All(i => Cross(clip[(i + 1) % clip.Count] - clip[i], clip[(i + 2) % clip.Count] - clip[(i + 1) % clip.Count]) >= -Epsilon))
        {
            return ClipConvex(subject, clip) is { Count: >= 3 } convex && Math.Abs(Area(convex)) > Epsilon
                ? new[] { convex }
                : Array.Empty<IReadOnlyList<SheetPoint>>();
        }

        var pieces = new List<IReadOnlyList<SheetPoint>>();
        int guard = clip.Count * clip.Count;
        while (clip.Count > 3 && guard-- > 0)
        {
            bool cut = false;
            for (int i = 0; i < clip.Count; i++)
            {
                int previous = (i + clip.Count - 1) % clip.Count, next = (i + 1) % clip.Count;
                var triangle = new[] { clip[previous], clip[i], clip[next] };
                // Contains counts boundary points, so a vertex touching the candidate triangle
                // also rules it out.
                bool containsOthers = clip.Where((a, index) => index != i && index != next && index != previous).Any(point => Contains(triangle, point));
                // An ear needs a strict left turn at i and no other vertex in its triangle.
                if (Cross(triangle[1] - triangle[0], triangle[2] - triangle[1]) <= Epsilon || containsOthers) continue;
                var convex = ClipConvex(subject, triangle);
                if (convex.Count >= 3 && Math.Abs(Area(convex)) > Epsilon) pieces.Add(convex);
                clip.RemoveAt(i); cut = true; break;
            }
            if (!cut) throw new InvalidOperationException("The view crop could not be triangulated safely.");
        }
        if (clip.Count != 3) throw new InvalidOperationException("The view crop is too complex to publish safely.");
        var final = ClipConvex(subject, clip);
        if (final.Count >= 3 && Math.Abs(Area(final)) > Epsilon) pieces.Add(final);
        return MergePieces(pieces);
    }

    private static IReadOnlyList<IReadOnlyList<SheetPoint>> MergePieces(List<IReadOnlyList<SheetPoint>> pieces)
    {
        // Rounding to 8 decimals makes vertices shared by neighbouring pieces compare equal
        // exactly.
        SheetPoint[] allPoints = pieces.SelectMany(p => p).Select(point => point with
        {
            X = Math.Round(point.X, 8),
            Y = Math.Round(point.Y, 8)
        }).Distinct().ToArray();
        var boundary = new HashSet<(SheetPoint A, SheetPoint B)>();
        foreach (var rawPiece in pieces)
        {
            // Normalize negative triangulation winding before removing shared internal edges.
            var piece = rawPiece.Select(point => point with { X = Math.Round(point.X, 8), Y = Math.Round(point.Y, 8) }).ToList();
            if (Area(piece) < 0) piece.Reverse();
            for (int i = 0; i < piece.Count; i++)
            {
                SheetPoint a = piece[i], b = piece[(i + 1) % piece.Count], d = b - a;
                double lengthSquared = Dot(d, d);
                if (lengthSquared < 1e-18) continue;
                // Every known vertex lying on this edge splits it, so an edge meeting a neighbour
                // at a T-junction breaks into the same sub-edges the neighbour has.
                SheetPoint[] ordered = allPoints
                    .Where(p => Math.Abs(Cross(d, p - a)) < 1e-7 && Dot(p - a, d) >= -Epsilon && Dot(p - b, d) <= Epsilon)
                    .OrderBy(p => Dot(p - a, d) / lengthSquared).ToArray();
                for (int j = 1; j < ordered.Length; j++)
                {
                    var edge = (ordered[j - 1], ordered[j]);
                    // An interior sub-edge arrives once in each direction and cancels; two
                    // triangles sharing A to C and C to A leave only their outer edges.
                    if (!boundary.Remove((edge.Item2, edge.Item1))) boundary.Add(edge);
                }
            }
        }

        var merged = new List<IReadOnlyList<SheetPoint>>();
        while (boundary.Count > 0)
        {
            var start = boundary.OrderBy(e => e.Item1.X).ThenBy(e => e.Item1.Y).First();
            var ring = new List<SheetPoint> { start.Item1 };
            var edge = start;
            for (int guard = boundary.Count + 1; guard > 0; guard--)
            {
                boundary.Remove(edge);
                if (edge.Item2 == start.Item1) break;
                ring.Add(edge.Item2);
                var direction = edge.Item2 - edge.Item1;
                var next = boundary.Where(e => e.Item1 == edge.Item2).ToArray();
                if (next.Length == 0) throw new InvalidOperationException("The clipped crop boundary is incomplete.");
                // Atan2 of cross and dot gives the signed turn in (-pi, pi]; the largest is the
                // sharpest left turn, keeping a ring tight where outlines touch at a vertex.
                edge = next.OrderByDescending(e => Math.Atan2(Cross(direction, e.Item2 - e.Item1), Dot(direction, e.Item2 - e.Item1))).First();
            }
            if (ring.Count >= 3 && Math.Abs(Area(ring)) > Epsilon) merged.Add(ring);
        }
        return merged;
    }
}
