// Stand-in for Autodesk Revit's API (RevitAPI.dll): points, transforms, curves and boxes, with their real math.
namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);
        public XYZ Multiply(double s) => this * s;
        public XYZ Negate() => -this;
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double TripleProduct(XYZ b, XYZ c) => DotProduct(b.CrossProduct(c));
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public XYZ Normalize() { double l = GetLength(); return l < 1e-12 ? Zero : this / l; }
        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) <= tolerance;
        public override string ToString() => $"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})";
    }

    public partial class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public partial class Transform
    {
        private Transform() { }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public static Transform Identity => new Transform();
        public double Scale => BasisX.GetLength();
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ a = axis.Normalize();
            XYZ Rotate(XYZ v) => v * Math.Cos(angle) + a.CrossProduct(v) * Math.Sin(angle) + a * (a.DotProduct(v) * (1 - Math.Cos(angle)));
            var t = new Transform { BasisX = Rotate(XYZ.BasisX), BasisY = Rotate(XYZ.BasisY), BasisZ = Rotate(XYZ.BasisZ) };
            t.Origin = point - t.OfVector(point);
            return t;
        }
        public Transform Multiply(Transform right) => new Transform
        {
            Origin = OfPoint(right.Origin),
            BasisX = OfVector(right.BasisX),
            BasisY = OfVector(right.BasisY),
            BasisZ = OfVector(right.BasisZ)
        };
        public Transform Inverse
        {
            get
            {
                double det = BasisX.TripleProduct(BasisY, BasisZ);
                XYZ r0 = BasisY.CrossProduct(BasisZ) / det, r1 = BasisZ.CrossProduct(BasisX) / det, r2 = BasisX.CrossProduct(BasisY) / det;
                var inv = new Transform
                {
                    BasisX = new XYZ(r0.X, r1.X, r2.X),
                    BasisY = new XYZ(r0.Y, r1.Y, r2.Y),
                    BasisZ = new XYZ(r0.Z, r1.Z, r2.Z)
                };
                inv.Origin = -inv.OfVector(Origin);
                return inv;
            }
        }
    }

    public partial class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public partial class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; } = new UV(0, 0);
        public UV Max { get; set; } = new UV(0, 0);
    }

    public partial class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
    }

    public partial class IntersectionResult
    {
        public XYZ XYZPoint { get; set; }
        public UV UVPoint { get; set; }
        public double Parameter { get; set; }
        public double Distance { get; set; }
    }

    public partial class GeometryObject { }

    /// <summary>A bound curve; parameters run over [0, Length] for lines and over the angle for arcs.</summary>
    public abstract partial class Curve : GeometryObject
    {
        public bool IsBound { get; protected set; } = true;
        public abstract double Length { get; }
        public abstract XYZ GetEndPoint(int index);
        public virtual XYZ Evaluate(double parameter, bool normalized) => normalized ? AtNormalized(parameter) : AtNormalized(ToNormalized(parameter));
        protected abstract XYZ AtNormalized(double t);
        protected virtual double ToNormalized(double raw) => Length < 1e-12 ? 0 : raw / Length;
        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
        public abstract Curve CreateTransformed(Transform transform);
    }

    public partial class Line : Curve
    {
        private readonly XYZ _start, _end;
        private Line(XYZ start, XYZ end, bool bound) { _start = start; _end = end; IsBound = bound; }
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            // Only endpoints closer than 1e-9 are refused here. Revit refuses any line shorter
            // than its short-curve tolerance (Application.ShortCurveTolerance, about 1/256 ft), so
            // this stub can build lines that Revit would reject.
            if (endpoint1.DistanceTo(endpoint2) < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line(endpoint1, endpoint2, true);
        }
        public override double Length => IsBound ? _start.DistanceTo(_end) : double.PositiveInfinity;
        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
        protected override XYZ AtNormalized(double t) => _start + (_end - _start) * t;
        public override IList<XYZ> Tessellate() => new List<XYZ> { _start, _end };
        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(_start), transform.OfPoint(_end), IsBound);
    }

    public partial class Arc : Curve
    {
        private Arc(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            Center = center; Radius = radius; _start = startAngle; _end = endAngle;
            // Both axes are normalized and never checked against each other, so axes that are not
            // perpendicular give a skewed arc here. Revit's Arc.Create throws when the axes are
            // not unit-length and perpendicular.
            XDirection = xAxis.Normalize(); YDirection = yAxis.Normalize();
        }
        private readonly double _start, _end;
        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
            new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);
        private XYZ At(double angle) => Center + XDirection * (Radius * Math.Cos(angle)) + YDirection * (Radius * Math.Sin(angle));
        public override double Length => Radius * Math.Abs(_end - _start);
        public override XYZ GetEndPoint(int index) => At(index == 0 ? _start : _end);
        protected override XYZ AtNormalized(double t) => At(_start + (_end - _start) * t);
        protected override double ToNormalized(double raw) => (raw - _start) / (_end - _start);
        public override IList<XYZ> Tessellate()
        {
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(_end - _start) / (Math.PI / 24)));
            return Enumerable.Range(0, n + 1).Select(i => AtNormalized(i / (double)n)).ToList();
        }
        public override Curve CreateTransformed(Transform t) =>
            new Arc(t.OfPoint(Center), Radius * t.Scale, _start, _end, t.OfVector(XDirection), t.OfVector(YDirection));
    }

    public partial class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();
        public static CurveLoop Create(IList<Curve> curves) { var loop = new CurveLoop(); foreach (Curve c in curves) loop.Append(c); return loop; }
        /// <summary>
        /// Any curve is added with no check here. Revit's CurveLoop.Append throws when the curve
        /// does not start where the loop's last curve ends.
        /// </summary>
        public void Append(Curve curve) => _curves.Add(curve);
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ArgumentException : System.ArgumentException { public ArgumentException(string message = null) : base(message) { } }
    public class ArgumentsInconsistentException : ArgumentException { public ArgumentsInconsistentException(string message = null) : base(message) { } }
    public class InvalidOperationException : System.InvalidOperationException { public InvalidOperationException(string message = null) : base(message) { } }
    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException() : base("Attempt to modify the model outside of transaction.") { }
    }
}
