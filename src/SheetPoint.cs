/*
 * Immutable 2D value used as both point and vector, with componentwise add, subtract and scalar
 * scaling.
 */
namespace BrariVia;

public readonly record struct SheetPoint(double X, double Y)
{
    public static SheetPoint operator +(SheetPoint a, SheetPoint b) => new(a.X + b.X, a.Y + b.Y);
    public static SheetPoint operator -(SheetPoint a, SheetPoint b) => new(a.X - b.X, a.Y - b.Y);
    public static SheetPoint operator *(SheetPoint a, double b) => new(a.X * b, a.Y * b);
}
