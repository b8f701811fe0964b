using System;
using System.Linq;

namespace BrariVia;

/// <summary>Normalizes sheet points against the paper media box and exact visible crop frame.</summary>
public sealed class SheetPdfFrame
{
    /// <summary>Sheet extents as minX, minY, maxX and maxY in feet.</summary>
    public double[] SheetOutlineFeet { get; init; } = null!;
    /// <summary>Paper media box as llx, lly, urx and ury in PDF points.</summary>
    public double[] MediaBoxPoints { get; init; } = null!;
    /// <summary>Visible crop box as llx, lly, urx and ury in PDF points.</summary>
    public double[] CropBoxPoints { get; init; } = null!;
    public int Rotation { get; init; }
    /// <summary>True when the PDF uses a custom paper size instead of the sheet size.</summary>
    public bool CustomPaper { get; init; }
    /// <summary>True when the custom print scales the sheet to fit the paper.</summary>
    public bool FitToPaper { get; init; }
    /// <summary>"visible" when the sheet matches the paper only after rotation, otherwise "raw".</summary>
    public string PaperMapping { get; private set; } = null!;
    public double ZoomPercent { get; init; } = 100;
    /// <summary>
    /// Stays 1 unless CustomPaper is set.
    /// </summary>
    public double PrintScale { get; private set; } = 1;
    /// <summary>Width of the rendered PDF page.</summary>
    public double WidthPoints => Rotation % 180 == 0 ? CropWidth : CropHeight;
    /// <summary>Height of the rendered PDF page.</summary>
    public double HeightPoints => Rotation % 180 == 0 ? CropHeight : CropWidth;

    private double CropWidth => CropBoxPoints[2] - CropBoxPoints[0];
    private double CropHeight => CropBoxPoints[3] - CropBoxPoints[1];

    public void Validate()
    {
        foreach (double[] values in new[] { SheetOutlineFeet, MediaBoxPoints, CropBoxPoints })
            if (values is not { Length: 4 } || values.Any(x => !double.IsFinite(x)) || values[2] <= values[0] || values[3] <= values[1])
                throw new ArgumentException("A finite positive sheet, media and crop frame is required.");
        if (!new[] { 0, 90, 180, 270 }.Contains(Rotation)) throw new ArgumentException("PDF rotation must be 0, 90, 180 or 270.");
        double mediaWidth = MediaBoxPoints[2] - MediaBoxPoints[0], mediaHeight = MediaBoxPoints[3] - MediaBoxPoints[1];
        double rawSheetWidth = (SheetOutlineFeet[2] - SheetOutlineFeet[0]) * SheetPublicationMath.PointsPerFoot;
        double rawSheetHeight = (SheetOutlineFeet[3] - SheetOutlineFeet[1]) * SheetPublicationMath.PointsPerFoot;
        double rawError = Math.Max(Math.Abs(rawSheetWidth - mediaWidth), Math.Abs(rawSheetHeight - mediaHeight));
        double visibleError = Rotation % 180 == 0 ? rawError : Math.Max(Math.Abs(rawSheetWidth - mediaHeight), Math.Abs(rawSheetHeight - mediaWidth));
        // Two points of tolerance in either orientation.
        if (!CustomPaper && Math.Min(rawError, visibleError) > 2) throw new InvalidOperationException("The PDF paper size differs from the Revit sheet. Use sheet size and 100 percent zoom.");
        // Ties prefer "raw". With rotation 0 or 180 both errors are equal, so the mapping there is
        // always "raw".
        string mapping = rawError <= visibleError ? "raw" : "visible";
        if (CustomPaper)
        {
            if (!double.IsFinite(ZoomPercent) || ZoomPercent is < 10 or > 200) throw new ArgumentException("PDF zoom must be between 10 and 200 percent.");
            double printableWidth = mapping == "visible" && Rotation % 180 != 0 ? mediaHeight : mediaWidth;
            double printableHeight = mapping == "visible" && Rotation % 180 != 0 ? mediaWidth : mediaHeight;
            // Fit uses the tighter axis. A 3 by 2 foot sheet is 2592 by 1728 points, and on 1296
            // by 864 point paper the scale is min(0.5, 0.5) = 0.5.
            PrintScale = FitToPaper
                ? Math.Min(printableWidth / rawSheetWidth, printableHeight / rawSheetHeight)
                : ZoomPercent / 100;
        }
        // PaperMapping is assigned last, so a Validate that throws leaves it null and the next
        // Normalize validates again.
        PaperMapping = mapping;
    }

    public SheetPoint Normalize(SheetPoint point)
    {
        if (PaperMapping is null) Validate();
        double mediaWidth = MediaBoxPoints[2] - MediaBoxPoints[0], mediaHeight = MediaBoxPoints[3] - MediaBoxPoints[1];
        double sheetWidth = (SheetOutlineFeet[2] - SheetOutlineFeet[0]) * SheetPublicationMath.PointsPerFoot * PrintScale;
        double sheetHeight = (SheetOutlineFeet[3] - SheetOutlineFeet[1]) * SheetPublicationMath.PointsPerFoot * PrintScale;
        double x = (point.X - SheetOutlineFeet[0]) * SheetPublicationMath.PointsPerFoot * PrintScale;
        // Measured down from the sheet's top edge, because v grows downward while sheet Y grows
        // upward.
        double top = (SheetOutlineFeet[3] - point.Y) * SheetPublicationMath.PointsPerFoot * PrintScale;
        if (PaperMapping == "visible" && Rotation % 180 != 0)
        {
            // Centers the sheet in the turned frame, then rotates into media coordinates, whose
            // width and height are swapped.
            x += (mediaHeight - sheetWidth) / 2; top += (mediaWidth - sheetHeight) / 2;
            if (Rotation == 90) (x, top) = (top, mediaHeight - x);
            else (x, top) = (mediaWidth - top, x);
        }
        else
        {
            x += (mediaWidth - sheetWidth) / 2;
            top += (mediaHeight - sheetHeight) / 2;
        }
        // Moves the origin from the media box to the crop box, with top re-measured from the
        // crop's upper edge.
        x += MediaBoxPoints[0] - CropBoxPoints[0];
        top += CropBoxPoints[3] - MediaBoxPoints[3];
        // These are fractions of the unrotated crop. They fall outside 0..1 for points beyond it
        // and are not clamped.
        double u = x / CropWidth, v = top / CropHeight;
        // Maps the fractions onto the rendered page, whose sides swap for 90 and 270.
        return Rotation switch
        {
            0 => new(u, v),
            90 => new(1 - v, u),
            180 => new(1 - u, 1 - v),
            _ => new(v, 1 - u),
        };
    }
}
