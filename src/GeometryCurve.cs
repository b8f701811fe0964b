using System.Collections.Generic;

namespace BrariVia
{
    /// <summary>
    /// Boundary vertices plus the <see cref="HvacBoundarySegment"/> they belong to.
    /// </summary>
    public class GeometryCurve
    {
        public List<double[]> Points { get; set; } = new List<double[]>();

        /// <summary>
        /// Starts as a new segment, so it is non-null unless reassigned.
        /// </summary>
        public HvacBoundarySegment Segment { get; set; } = new HvacBoundarySegment();
    }
}
