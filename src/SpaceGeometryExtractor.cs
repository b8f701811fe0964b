/*
 * Turns a Revit MEP Space into an HvacSpaceGeometry holding the floor elevation, north angle, a 2D
 * outline made of sampled boundary curves, per-edge matches to exported wall surfaces, and a
 * ceiling height. Extract drives the work. Each boundary segment is resolved through
 * TryResolveBoundaryElement, keyed by ElementKey and sampled by Sample before
 * RoomGeometryMath.BuildLoops builds the loops. Any failure in that stage replaces the outline
 * with a bounding rectangle. Warnings collect in geometry.Warnings and are tested by prefix, so
 * Sample adds each kind of warning only once per list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace BrariVia
{
    /// <summary>
    /// Converts Revit model entities into raw geometry data without writing any calculation.
    /// </summary>
    internal static class SpaceGeometryExtractor
    {
        /// <summary>
        /// Returns "" for a null element and otherwise uses UniqueId, falling back to the numeric
        /// Id. A linked element gets its link instance's UniqueId and a colon in front, so link "L"
        /// and element "E" give "L:E", and the same element seen through two link instances gets
        /// two keys.
        /// </summary>
        internal static string ElementKey(Element element, RevitLinkInstance link)
        {
            if (element == null) return "";
            var id = element.UniqueId ?? element.Id.Value.ToString(CultureInfo.InvariantCulture);
            return link == null ? id : link.UniqueId + ":" + id;
        }

        /// <summary>
        /// Starts from the host document and the segment's ElementId. When that element is a link
        /// instance, it switches to the link document and LinkElementId. It returns false for an
        /// invalid id, a missing element or an unloaded link, and link and document may still be
        /// set when it fails.
        /// </summary>
        internal static bool TryResolveBoundaryElement(Document host,
            BoundarySegment segment, out Document document, out Element element,
            out RevitLinkInstance link, out ElementId id)
        {
            document = host;
            id = segment.ElementId;
            element = id == ElementId.InvalidElementId ? null : host.GetElement(id);
            link = element as RevitLinkInstance;
            if (link != null)
            {
                document = link.GetLinkDocument();
                id = segment.LinkElementId;
                element = document == null || id == ElementId.InvalidElementId
                    ? null : document.GetElement(id);
            }
            return element != null;
        }

        /// <summary>
        /// Throws when the Space's level cannot be found. Boundary failures fall back to the
        /// bounding box, and that fallback throws only when the Space has no bounding box either.
        /// </summary>
        internal static HvacSpaceGeometry Extract(Document doc, Autodesk.Revit.DB.Mechanical.Space space,
            double structuralHeight, IList<HvacSurface> rawSurfaces,
            IList<HvacSurface> exportedSurfaces, CeilingCandidateIndex ceilings)
        {
            var geometry = new HvacSpaceGeometry
            {
                RevitAreaFt2 = space.Area,
                StructuralHeightFt = structuralHeight,
                StructuralHeightSource = space.Area > 0 && space.Volume > 0 ? "VOLUME_AREA" : "UPPER_LIMIT",
                FloorElevationFt = (doc.GetElement(space.LevelId) as Level
                    ?? throw new InvalidOperationException("Space has no level for its floor elevation.")).ProjectElevation
                    + (space.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET)?.AsDouble() ?? 0),
                ProjectNorthAngleRad = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle
            };

            try
            {
                // Finish-face boundaries keep the sampled outline comparable with space.Area,
                // which the area check below relies on.
                using var options = new SpatialElementBoundaryOptions
                {
                    SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
                };
                var loops = space.GetBoundarySegments(options);
                // An empty result is thrown on purpose so the catch block supplies the
                // bounding-rectangle outline.
                if (loops == null || loops.Count == 0)
                    throw new InvalidOperationException("No room boundary segments.");
                var groups = new List<IList<GeometryCurve>>();
                foreach (var loop in loops)
                {
                    var curves = new List<GeometryCurve>();
                    foreach (var segment in loop)
                    {
                        bool resolved = TryResolveBoundaryElement(doc, segment, out var sourceDoc,
                            out var boundary, out var boundaryLink, out var boundaryId);
                        Curve c = segment.GetCurve();
                        string boundaryIdentity = "";
                        // An unresolved link instance gets no identity. Lookup failures are
                        // swallowed so that one bad element leaves its identity empty instead of
                        // discarding the whole outline.
                        if (resolved && !(boundary is RevitLinkInstance))
                        {
                            try { var source = OpeningGeometryExtractor.Reference(doc, sourceDoc, boundary, boundaryLink);
                                if (RoomEnvelopeNormalizer.CompleteSourceIdentity(source)) boundaryIdentity = source.Identity; }
                            catch { }
                        }
                        var hvacSegment = new HvacBoundarySegment
                        {
                            BoundaryElementKey = ElementKey(boundary, boundaryLink),
                            ElementResolved = resolved,
                            BoundarySourceIdentity = boundaryIdentity,
                            AdiabaticWithoutSurface = IsAdiabaticBoundary(boundary),
                            RevitElementId = boundaryId == ElementId.InvalidElementId ? "" : boundaryId.Value.ToString(CultureInfo.InvariantCulture),
                            CurveType = c is Arc ? "ARC" : "LINE",
                            ArcRadiusFt = (c as Arc)?.Radius
                        };
                        curves.Add(new GeometryCurve { Points = Sample(c, geometry.Warnings), Segment = hvacSegment });
                    }
                    groups.Add(curves);
                }
                RoomGeometryMath.BuildLoops(geometry, groups);
                // Area is checked only when a noncircular curve was approximated. The tolerance is
                // the larger of 0.01 ft² and 0.1% of the area, so 500 ft² allows 0.5 ft² and 5 ft²
                // allows 0.01 ft².
                if (geometry.Warnings.Any(w => w.StartsWith("BOUNDARY_CURVE_APPROXIMATED:")))
                {
                    double computedArea = geometry.Loops.Sum(l => l.SignedAreaFt2);
                    if (Math.Abs(computedArea - space.Area)
                        > Math.Max(0.01, space.Area * 0.001))
                        geometry.Warnings.Add(
                            $"BOUNDARY_CURVE_AREA_MISMATCH: Sampled outline {computedArea:F3} ft² differs from Revit Space area {space.Area:F3} ft² by more than 0.1%; review before calculating.");
                }
            }
            catch (Exception ex)
            {
                var bbox = space.get_BoundingBox(null);
                if (bbox == null)
                    throw new InvalidOperationException("Space has neither a usable boundary nor a bounding box.", ex);

                // All four corners are transformed at the minimum Z before taking min and max. A
                // rotated bounding-box transform therefore still yields an axis-aligned rectangle
                // that encloses them.
                var xs = new[] { bbox.Min.X, bbox.Max.X };
                var ys = new[] { bbox.Min.Y, bbox.Max.Y };
                var corners = new List<double[]>();
                foreach (var x in xs)
                    foreach (var y in ys)
                    {
                        var pt = bbox.Transform.OfPoint(new XYZ(x, y, bbox.Min.Z));
                        corners.Add(new[] { pt.X, pt.Y });
                    }
                double minX = corners.Min(p => p[0]), maxX = corners.Max(p => p[0]);
                double minY = corners.Min(p => p[1]), maxY = corners.Max(p => p[1]);
                double[][] points = {
                    new[] { minX, minY }, new[] { maxX, minY },
                    new[] { maxX, maxY }, new[] { minX, maxY }
                };
                // Edge i runs from corner i to corner (i + 1) % 4, which closes the loop. The
                // empty segments carry no element key, so they later end up UNRESOLVED.
                var curves = Enumerable.Range(0, 4)
                    .Select(i => new GeometryCurve
                    {
                        Points = new List<double[]> { points[i], points[(i + 1) % 4] },
                        Segment = new HvacBoundarySegment()
                    }).ToList();
                RoomGeometryMath.BuildLoops(geometry, new IList<GeometryCurve>[] { curves });
                geometry.Warnings.Add("BOUNDARY_BBOX_FALLBACK: Room outline is an approximate bounding rectangle; review before air distribution analysis.");
                Command.LogMessage($"Geometry fallback for Space {space.Id}: {ex.Message}");
            }

            // Maps each boundary element key to the wall surfaces that claim it. Surfaces at the
            // current normalization version contribute all their keys, while older ones contribute
            // only their single key. Empty keys are dropped, and a surface with several keys
            // appears in several lists.
            var exportedByBoundary = rawSurfaces.Where(static s => s.SurfaceType == "WALL")
                .SelectMany(static s => (s.NormalizationVersion == RoomEnvelopeNormalizer.Version
                        ? s.BoundaryElementKeys : new HashSet<string>(new[] { s.BoundaryElementKey }))
                    .Where(static k => !string.IsNullOrEmpty(k)).Select(k => (k, s)))
                .GroupBy(static item => item.k)
                .ToDictionary(static g => g.Key, static g => g.Select(static item => item.s).ToList());
            // Splitting runs before matching because matching walks geometry.Segments as they are
            // after normalization.
            RoomEnvelopeNormalizer.SplitNormalizedSegments(geometry, exportedByBoundary);
            var exportedSurfaceKeys = new HashSet<string>(exportedSurfaces.Select(static s => s.SurfaceKey));
            foreach (var segment in geometry.Segments)
            {
                // When the key is absent, TryGetValue leaves surfaces null, and the fallback
                // status below relies on that.
                if (exportedByBoundary.TryGetValue(segment.BoundaryElementKey, out var surfaces)
                    && surfaces.Count > 0)
                {
                    var selected = RoomEnvelopeNormalizer.SelectMeasuredSurface(surfaces, geometry, segment);
                    if (selected != null)
                    {
                        RoomEnvelopeNormalizer.AssignMeasuredSurface(segment, selected, exportedSurfaceKeys.Contains(selected.SurfaceKey));
                        continue;
                    }
                }

                // NO_SURFACE_EXPORTED needs a resolved element that qualifies as adiabatic and has
                // no candidate surfaces. If candidates existed but none was selected, the segment
                // is UNRESOLVED.
                segment.SurfaceMatch = segment.ElementResolved
                    && segment.AdiabaticWithoutSurface
                    && (surfaces == null || surfaces.Count == 0) ? "NO_SURFACE_EXPORTED" : "UNRESOLVED";
                // Resolved segments get an interior adiabatic surface key even when their status
                // is UNRESOLVED.
                if (segment.ElementResolved)
                    segment.SurfaceKey = RoomGeometryMath.BuildSurfaceKey(
                        segment.BoundaryElementKey, "WALL", segment.Orientation, "INTERIOR_ADIABATIC");
            }

            if (geometry.Segments.Any(static s => s.SurfaceMatch == "UNRESOLVED"))
                geometry.Warnings.Add("SURFACE_UNRESOLVED: Some outline edges could not be joined to a Revit surface; review linked models and wall boundaries.");

            // Only surface keys from current-version normalization are passed on to coalescing.
            RoomEnvelopeNormalizer.CoalesceOutline(geometry, rawSurfaces
                .Where(static s => s.NormalizationVersion == RoomEnvelopeNormalizer.Version).Select(static s => s.SurfaceKey).ToHashSet());

            // Loops are stored relative to the geometry origin, so the origin is added back to
            // query the ceiling index in model coordinates.
            var representative = RoomGeometryMath.RepresentativePoint(geometry.Loops);
            var point = new[]
            {
                representative[0] + geometry.OriginXFt,
                representative[1] + geometry.OriginYFt
            };
            // The fallback height and source stay in place unless the index returns a candidate.
            var fallbackCeiling = RoomGeometryMath.FallbackCeiling(
                space.UnboundedHeight, space.Volume, space.Area);
            var candidates = ceilings.Find(point, geometry.FloorElevationFt);
            geometry.CeilingHeightFt = fallbackCeiling.Item1;
            geometry.CeilingHeightSource = fallbackCeiling.Item2;
            if (candidates.Count > 0)
            {
                // The first candidate supplies the height, rounded to 0.001 ft.
                var lowest = candidates[0];
                geometry.CeilingHeightFt = Math.Round(lowest.Item2, 3);
                // The warning fires only for a finite, positive upper limit exceeded by more than
                // 0.01 ft, and the detected height is kept.
                if (double.IsFinite(space.UnboundedHeight)
                    && space.UnboundedHeight > 0
                    && lowest.Item2 > space.UnboundedHeight + 0.01)
                    geometry.Warnings.Add("CEILING_ABOVE_SPACE_LIMIT: Modeled ceiling is above the Space upper limit; review the Space height. The detected ceiling height is retained.");

                // The result is ambiguous when any candidate differs from the first by more than
                // 0.01 ft. Heights of 9.00 and 9.02 are ambiguous, while 9.00 and 9.005 are not.
                bool ambiguous = candidates.Any(c =>
                    Math.Abs(c.Item2 - lowest.Item2) > 0.01);
                geometry.CeilingHeightSource = ambiguous ? "CEILING_AMBIGUOUS" : "REVIT_CEILING";
                geometry.RevitCeilingElementId = lowest.Item1.ElementId;
                geometry.CeilingTypeName = lowest.Item1.TypeName;
                // Matches the whole word ACT, "acoust" anywhere, or lay-in, lay in and layin,
                // ignoring case.
                geometry.CeilingTypeLooksAct = Regex.IsMatch(geometry.CeilingTypeName,
                    @"\bACT\b|acoust|lay[ -]?in", RegexOptions.IgnoreCase);
            }
            Command.LogMessage($"Room geometry Space {space.Id}: floor={geometry.FloorElevationFt:F6} ft, upper={space.UnboundedHeight:F3} ft, ceiling={geometry.CeilingHeightFt:F3} ft, source={geometry.CeilingHeightSource}, element={geometry.RevitCeilingElementId}");
            // This check runs whether or not any candidate was found.
            if (ceilings.HasUnreadableAt(point, geometry.FloorElevationFt))
                geometry.Warnings.Add("CEILING_INDEX_INCOMPLETE: Some ceiling elements could not be read; review the detected height.");
            return geometry;
        }

        /// <summary>
        /// Columns are treated like separation lines here. A null element has category 0, so it
        /// counts as neither.
        /// </summary>
        private static bool IsAdiabaticBoundary(Element element)
        {
            long category = element?.Category?.Id.Value ?? 0;
            bool virtualBoundary = IsVirtualBoundary(element)
                || category == (long)BuiltInCategory.OST_Columns
                || category == (long)BuiltInCategory.OST_StructuralColumns;
            return BoundarySourceSelector.CanReviewUnexportedBoundary(element is Wall, virtualBoundary);
        }

        internal static bool IsVirtualBoundary(Element element)
        {
            long category = element?.Category?.Id.Value ?? 0;
            return category == (long)BuiltInCategory.OST_RoomSeparationLines
                || category == (long)BuiltInCategory.OST_MEPSpaceSeparationLines;
        }

        /// <summary>
        /// Returns points in model XY, dropping Z. Lines give two points, arcs give chord
        /// endpoints, and other bounded curves come from SampleGeneralCurve.
        /// </summary>
        internal static List<double[]> Sample(Curve curve, List<string> warnings)
        {
            int chords = 1;
            if (curve is Arc arc)
            {
                // The second argument is the swept angle in radians; for example, radius 10 ft and
                // length 15.7 ft give about 1.57.
                chords = RoomGeometryMath.ArcChordCount(arc.Radius, arc.Length / arc.Radius, out bool limited);
                if (limited && warnings != null && !warnings.Any(static w => w.StartsWith("ARC_SAMPLE_LIMIT:")))
                    warnings.Add("ARC_SAMPLE_LIMIT: A curved boundary reached the 32-point limit; chord length or sagitta may exceed the target tolerance.");
            }
            else if (!(curve is Line))
            {
                // Inside Extract this exception sends the Space to the bounding-rectangle
                // fallback.
                if (!curve.IsBound)
                    throw new InvalidOperationException("BOUNDARY_CURVE_UNBOUNDED: A bounded room boundary is required.");
                // Curve.Evaluate(t, normalized) uses Revit's curve parameter domain, including noncircular boundaries.
                var points = RoomGeometryMath.SampleGeneralCurve(t =>
                {
                    var point = curve.Evaluate(t, true);
                    return new[] { point.X, point.Y };
                });
                if (warnings != null && !warnings.Any(static w =>
                        w.StartsWith("BOUNDARY_CURVE_APPROXIMATED:")))
                    warnings.Add(
                        "BOUNDARY_CURVE_APPROXIMATED: Noncircular boundary curves are sampled to 0.02 ft chord deviation and 0.5 ft maximum curved chord length; review the measured outline.");
                return points;
            }
            // Produces chords + 1 points at evenly spaced normalized parameters, so a line with
            // one chord yields its endpoints at t = 0 and t = 1.
            return Enumerable.Range(0, chords + 1)
                .Select(i => { var point = curve.Evaluate((double)i / chords, true); return new[] { point.X, point.Y }; })
                .ToList();
        }
    }
}
