/*
 * Builds a spatial index of downward-facing planar ceiling faces from the host model and from each
 * link whose document is loaded, then answers which ceilings lie above a plan point and how high
 * they sit above a floor elevation. Build first derives story elevations, then AddDocument walks
 * each ceiling's solids, descending into geometry instances with composed transforms. Each
 * downward planar face becomes a Candidate with sampled boundary loops and a plane, and Add
 * buckets it into 50-unit grid cells or a large-candidate list. Ceilings that yield no usable face
 * are kept as world boxes, or as a global flag when no box exists, so HasUnreadableAt can report
 * possible gaps. Find and HasUnreadableAt both depend on storyElevations, which is set during
 * Build.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace BrariVia;

internal sealed class CeilingCandidateIndex
{
    /// <summary>
    /// Grid cell edge in model units (feet, per the log messages). A point maps to cell
    /// floor(coordinate / 50), so x = 120 lands in cell 2 and x = -1 lands in cell -1.
    /// </summary>
    private const double CellSize = 50.0;
    /// <summary>
    /// Maps each grid cell to the candidates whose XY box overlaps it. A candidate spanning several
    /// cells appears in the list of each of those cells.
    /// </summary>
    private readonly Dictionary<(int X, int Y), List<Candidate>> cells = new();
    /// <summary>
    /// Candidates whose box would touch more than 4096 cells; instead of filling cells, Find tests
    /// every one of them for every point.
    /// </summary>
    private readonly List<Candidate> largeCandidates = new();
    private List<double> storyElevations = new();
    /// <summary>
    /// World-space axis-aligned boxes of ceilings that produced no indexed face.
    /// </summary>
    private readonly List<(double[] Min, double[] Max)> unreadableBounds = new();
    /// <summary>
    /// Set when an unreadable ceiling had no obtainable box. Once it is set, HasUnreadableAt
    /// returns true for every point.
    /// </summary>
    private bool hasUnlocatedUnreadableCeilings;

    /// <summary>
    /// True when any unreadable ceiling box could affect the point, using the same story-based
    /// search height that Find uses. Always true once a ceiling without a box was seen.
    /// </summary>
    internal bool HasUnreadableAt(double[] point, double floor)
    {
        return hasUnlocatedUnreadableCeilings || unreadableBounds.Any(b =>
            RoomGeometryMath.CeilingBoundsAffectPoint(b.Min, b.Max, point, floor,
                RoomGeometryMath.CeilingSearchHeight(floor, storyElevations)));
    }

    internal static CeilingCandidateIndex Build(Document host)
    {
        var index = new CeilingCandidateIndex();
        var levels = new FilteredElementCollector(host).OfClass(typeof(Level))
            .Cast<Level>().ToList();
        var spaceLevelIds = new FilteredElementCollector(host)
            .OfCategory(BuiltInCategory.OST_MEPSpaces).WhereElementIsNotElementType()
            .OfType<Autodesk.Revit.DB.Mechanical.Space>().Select(s => s.LevelId).ToHashSet();
        // Story levels are those hosting at least one MEP space or flagged as building stories. If
        // none qualify, all levels are used, so storyElevations is empty only when the model has
        // no levels.
        var storyLevels = levels.Where(l =>
            spaceLevelIds.Contains(l.Id)
            || l.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY)?.AsInteger() == 1).ToList();
        // Distinct sorted elevations, compared by exact double equality, so two levels at the same
        // height count once.
        index.storyElevations = (storyLevels.Count > 0 ? storyLevels : levels).Select(l => l.ProjectElevation)
            .Distinct().OrderBy(z => z).ToList();
        foreach (var level in levels)
        {
            Command.LogMessage(
                $"Geometry level {level.Id} '{level.Name}': display={level.Elevation:F6} ft, model={level.ProjectElevation:F6} ft, ceiling search story={index.storyElevations.Contains(level.ProjectElevation)}");
        }
        // Host ceilings use the identity transform and an empty ID prefix. Linked ceilings get
        // their link instance ID plus a colon, so IDs from different documents stay distinct in
        // ElementId ordering.
        index.AddDocument(host, Transform.Identity, "");
        foreach (RevitLinkInstance link in new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance)))
        {
            Document doc = link.GetLinkDocument();
            // A link without a loaded document is skipped, and its ceilings are not recorded as
            // unreadable either.
            if (doc is not null)
            {
                // The total transform maps link coordinates into host coordinates; every point and
                // vector taken from that link passes through it.
                var transform = link.GetTotalTransform();
                Command.LogMessage(
                    $"Ceiling link {link.Id}: translation=({transform.Origin.X:F6}, {transform.Origin.Y:F6}, {transform.Origin.Z:F6}) ft");
                index.AddDocument(doc, transform, link.Id.Value + ":");
            }
        }
        return index;
    }

    private void AddDocument(Document doc, Transform transform, string prefix)
    {
        using var options = new Options
        {
            DetailLevel = ViewDetailLevel.Fine,
            IncludeNonVisibleObjects = false
        };
        foreach (Element element in new FilteredElementCollector(doc)
                     .OfCategory(BuiltInCategory.OST_Ceilings).WhereElementIsNotElementType())
        {
            try
            {
                var indexed = false;
                foreach (var (solid, solidTransform) in Solids(element.get_Geometry(options), transform))
                    foreach (Face face in solid.Faces)
                    {
                        if (face is not PlanarFace planar) continue;
                        XYZ normal = solidTransform.OfVector(planar.FaceNormal);
                        // Keeps only faces whose world normal points down (Z below -0.01), so top
                        // faces and vertical sides are skipped. This also keeps Elevation's
                        // division by Normal.Z away from zero.
                        if (normal.Z >= -0.01) continue;

                        var loops = new List<List<double[]>>();
                        foreach (CurveLoop loop in planar.GetEdgesAsCurveLoops())
                        {
                            var curves = new List<GeometryCurve>();
                            foreach (Curve curve in loop)
                            {
                                // Curves are moved into host coordinates before sampling, so loop
                                // points share the coordinate system of query points.
                                var transformed = curve.CreateTransformed(solidTransform);
                                curves.Add(new GeometryCurve
                                {
                                    Points = SpaceGeometryExtractor.Sample(transformed, null)
                                });
                            }
                            // After RoomGeometryMath.Chain, each curve's final sample is dropped,
                            // so consecutive curves do not repeat their shared endpoint and the
                            // loop is left implicitly closed.
                            loops.Add(RoomGeometryMath.Chain(curves).SelectMany(c => c.Points.Take(c.Points.Count - 1)).ToList());
                        }
                        var points = loops.SelectMany(l => l).ToList();
                        // Fewer than three points cannot bound an area, so the face is ignored and
                        // does not count as indexed.
                        if (points.Count < 3)
                            continue;
                        // Each downward face becomes its own candidate, so one ceiling can
                        // contribute several candidates sharing an ElementId. The box spans the
                        // points of all loops.
                        Add(new Candidate
                        {
                            ElementId = prefix + element.Id.Value,
                            TypeName = doc.GetElement(element.GetTypeId())?.Name ?? element.Name,
                            Loops = loops,
                            Origin = solidTransform.OfPoint(planar.Origin),
                            Normal = normal,
                            MinX = points.Min(p => p[0]), MaxX = points.Max(p => p[0]),
                            MinY = points.Min(p => p[1]), MaxY = points.Max(p => p[1])
                        });
                        indexed = true;
                    }
                // A ceiling that produced no candidate is recorded as unreadable rather than
                // dropped.
                if (!indexed)
                    RecordUnreadable(element, transform);
            }
            catch (Exception ex)
            {
                // A failure partway through an element still records the whole ceiling as
                // unreadable, even if some of its faces were already added.
                RecordUnreadable(element, transform);
                Command.LogMessage($"Could not index ceiling {prefix}{element.Id}: {ex.Message}");
            }
        }
    }

    private void RecordUnreadable(Element ceiling, Transform transform)
    {
        try
        {
            // Passing null requests the model bounding box rather than a view-specific one.
            var box = ceiling.get_BoundingBox(null);
            if (box is null)
            {
                hasUnlocatedUnreadableCeilings = true;
                return;
            }
            var points = new List<XYZ>();
            // All eight corners are transformed because box.Transform and the link transform may
            // rotate the box. The min and max of the moved corners give a world axis-aligned box
            // enclosing it.
            foreach (double x in new[] { box.Min.X, box.Max.X })
                foreach (double y in new[] { box.Min.Y, box.Max.Y })
                    foreach (double z in new[] { box.Min.Z, box.Max.Z })
                        points.Add(transform.OfPoint(box.Transform.OfPoint(new XYZ(x, y, z))));
            var minimum = new[] { points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z) };
            var maximum = new[] { points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z) };
            unreadableBounds.Add((minimum, maximum));
        }
        catch
        {
            hasUnlocatedUnreadableCeilings = true;
        }
    }

    /// <summary>
    /// Yields each solid that has faces, paired with the transform that maps it to host
    /// coordinates. It recurses into instance symbol geometry with the parent transform multiplied
    /// by the instance transform.
    /// </summary>
    private static IEnumerable<(Solid Solid, Transform Transform)> Solids(GeometryElement? geometry,
        Transform transform)
    {
        if (geometry is null)
            yield break;
        foreach (var obj in geometry)
        {
            if (obj is Solid solid && solid.Faces.Size > 0)
            {
                yield return (solid, transform);
                continue;
            }
            if (obj is GeometryInstance instance)
                foreach (var nested in Solids(instance.GetSymbolGeometry(),
                             transform.Multiply(instance.Transform)))
                    yield return nested;
        }
    }

    private void Add(Candidate candidate)
    {
        // Cell range covered by the candidate's box. For example, MinX 30 and MaxX 180 give cells
        // 0 through 3.
        int minX = (int)Math.Floor(candidate.MinX / CellSize);
        int maxX = (int)Math.Floor(candidate.MaxX / CellSize);
        int minY = (int)Math.Floor(candidate.MinY / CellSize);
        int maxY = (int)Math.Floor(candidate.MaxY / CellSize);
        // Casting to long before multiplying keeps a huge box from overflowing int. For example, a
        // box spanning 100 x 50 cells (5000) goes to largeCandidates.
        if ((long)(maxX - minX + 1) * (maxY - minY + 1) > 4096)
        {
            largeCandidates.Add(candidate);
            return;
        }
        for (int x = minX; x <= maxX; x++)
            for (int y = minY; y <= maxY; y++)
            {
                if (!cells.TryGetValue((x, y), out var list))
                    cells[(x, y)] = list = new List<Candidate>();
                list.Add(candidate);
            }
    }

    /// <summary>
    /// Returns ceilings above the point, lowest first, with Height measured from floor. Candidates
    /// come from the point's single cell plus every large candidate.
    /// </summary>
    internal List<(Candidate Candidate, double Height)> Find(double[] point, double floor)
    {
        int x = (int)Math.Floor(point[0] / CellSize), y = (int)Math.Floor(point[1] / CellSize);
        cells.TryGetValue((x, y), out var list);
        double maxHeight = RoomGeometryMath.CeilingSearchHeight(floor, storyElevations);
        // A candidate must cover the point in plan, have a height that
        // RoomGeometryMath.PlausibleHeight accepts, and lie no more than the search height plus
        // 0.001 above floor. Ties on height are broken by ordinal ElementId, so the order is
        // repeatable.
        return (list ?? new List<Candidate>()).Concat(largeCandidates).Where(c => c.Covers(point))
            .Select(c => (Candidate: c, Height: c.Elevation(point) - floor))
            .Where(c => RoomGeometryMath.PlausibleHeight(c.Height) && c.Height <= maxHeight + 0.001)
            .OrderBy(c => c.Height).ThenBy(c => c.Candidate.ElementId, System.StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// One downward ceiling face in host coordinates: its boundary loops, a point and normal
    /// defining its plane, and its XY box.
    /// </summary>
    internal sealed class Candidate
    {
        internal string ElementId, TypeName;
        internal List<List<double[]>> Loops;
        internal XYZ Origin, Normal;
        internal double MinX, MinY, MaxX, MaxY;

        internal double Elevation(double[] point)
        {
            // Solves N·(P − Origin) = 0 for Z at the point's X and Y. For a normal (0.6, 0, -0.8)
            // through (0, 0, 10), x = 4 gives 10 − 2.4 / −0.8 = 13.
            return Origin.Z - (Normal.X * (point[0] - Origin.X) + Normal.Y * (point[1] - Origin.Y)) / Normal.Z;
        }

        internal bool Covers(double[] point)
        {
            // A cheap box test comes first, then an even-odd count of loops that
            // RoomGeometryMath.Contains reports as containing the point. A point inside the outer
            // loop and also inside an opening's loop (count 2) is therefore not covered.
            return point[0] >= MinX && point[0] <= MaxX && point[1] >= MinY && point[1] <= MaxY &&
                   Loops.Count(l => RoomGeometryMath.Contains(l, point)) % 2 == 1;
        }
    }
}
