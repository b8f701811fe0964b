// Stand-in for Autodesk Revit's RevitAPI.dll (the host program is not on this machine): what the sheet publisher reads.
// Sheets and sheet sets, viewports with their projection transforms and outlines, revisions, link overrides and phase maps,
// MEP connectors and flows, units, and Document.Export writing one PDF page of the sheet's size (PdfPig's builder).
using System.Collections;
using UglyToad.PdfPig.Writer;

namespace Autodesk.Revit.DB
{
    public enum ViewportRotation { None, Clockwise, Counterclockwise }
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }
    public enum LinkVisibility { ByHostView, ByLinkView, Custom }
    public enum ExportPaperFormat { Default, ANSI_A, ANSI_B, ANSI_C, ANSI_D, ANSI_E, ARCH_A, ARCH_B, ARCH_C, ARCH_D, ARCH_E, ARCH_E1, ARCH_E2, ARCH_E3, ISO_A4, ISO_A3, ISO_A2, ISO_A1, ISO_A0, ISO_B4, ISO_B3, ISO_B2, ISO_B1 }
    public enum PageOrientationType { Auto, Landscape, Portrait }
    public enum PaperPlacementType { Center, LowerLeft, Margins }
    public enum ZoomType { FitToPage, Zoom }
    public enum ColorDepthType { BlackLine, GrayScale, Color }
    public enum PDFExportQualityType { DPI72, DPI144, DPI300, DPI600, DPI1200, DPI2400, DPI3600, DPI4000 }
    public enum RasterQualityType { Low, Medium, High, Presentation }

    public partial class PDFExportOptions : IDisposable
    {
        public bool Combine { get; set; } = true;
        public bool StopOnError { get; set; }
        public ExportPaperFormat PaperFormat { get; set; }
        public PageOrientationType PaperOrientation { get; set; }
        public PaperPlacementType PaperPlacement { get; set; }
        public ZoomType ZoomType { get; set; } = ZoomType.Zoom;
        public int ZoomPercentage { get; set; } = 100;
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public PDFExportQualityType ExportQuality { get; set; } = PDFExportQualityType.DPI300;
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        public bool AlwaysUseRaster { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public void Dispose() { }
    }

    public partial class Document
    {
        // Paper sizes in inches (width, height) for the non-sheet formats.
        static readonly Dictionary<ExportPaperFormat, (double W, double H)> Papers = new()
        {
            [ExportPaperFormat.ANSI_A] = (8.5, 11), [ExportPaperFormat.ANSI_B] = (11, 17), [ExportPaperFormat.ANSI_C] = (17, 22), [ExportPaperFormat.ANSI_D] = (22, 34), [ExportPaperFormat.ANSI_E] = (34, 44),
            [ExportPaperFormat.ARCH_A] = (9, 12), [ExportPaperFormat.ARCH_B] = (12, 18), [ExportPaperFormat.ARCH_C] = (18, 24), [ExportPaperFormat.ARCH_D] = (24, 36), [ExportPaperFormat.ARCH_E] = (36, 48),
            [ExportPaperFormat.ARCH_E1] = (30, 42), [ExportPaperFormat.ARCH_E2] = (26, 38), [ExportPaperFormat.ARCH_E3] = (27, 39),
            [ExportPaperFormat.ISO_A4] = (8.27, 11.69), [ExportPaperFormat.ISO_A3] = (11.69, 16.54), [ExportPaperFormat.ISO_A2] = (16.54, 23.39), [ExportPaperFormat.ISO_A1] = (23.39, 33.11), [ExportPaperFormat.ISO_A0] = (33.11, 46.81),
            [ExportPaperFormat.ISO_B4] = (9.84, 13.9), [ExportPaperFormat.ISO_B3] = (13.9, 19.69), [ExportPaperFormat.ISO_B2] = (19.69, 27.83), [ExportPaperFormat.ISO_B1] = (27.83, 39.37),
        };

        /// <summary>Writes one single-page PDF per sheet into the folder: the sheet's size (72 pt per inch), or the chosen paper.</summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            if (!Directory.Exists(folder)) throw new Exceptions.ArgumentException("The export folder does not exist.");
            // Combine is ignored here, so each sheet gets its own file even though Combine
            // defaults to true; Revit joins all the views into one PDF when Combine is set. Views
            // that are not sheets throw here, though Revit exports them as well.
            foreach (ElementId id in viewIds)
            {
                if (GetElement(id) is not ViewSheet sheet) throw new Exceptions.ArgumentException("Only sheets are exported to PDF here.");
                double width = (sheet.Outline.Max.U - sheet.Outline.Min.U) * 864, height = (sheet.Outline.Max.V - sheet.Outline.Min.V) * 864;
                if (options.PaperFormat != ExportPaperFormat.Default)
                {
                    var paper = Papers[options.PaperFormat];
                    bool landscape = options.PaperOrientation == PageOrientationType.Landscape || (options.PaperOrientation == PageOrientationType.Auto && width > height);
                    (width, height) = landscape ? (Math.Max(paper.W, paper.H) * 72, Math.Min(paper.W, paper.H) * 72) : (paper.W * 72, paper.H * 72);
                }
                // The page stays blank in this stub, because only its size is written, whereas
                // Revit draws the sheet's contents onto it.
                var builder = new PdfDocumentBuilder();
                builder.AddPage(width, height);
                string name = "Sheet - " + sheet.SheetNumber + " - " + sheet.Name + ".pdf";
                File.WriteAllBytes(Path.Combine(folder, string.Concat(name.Split(Path.GetInvalidFileNameChars()))), builder.Build());
            }
            return true;
        }
    }

    public partial class FilteredElementCollector : IDisposable
    {
        /// <summary>The linked document's model elements that the host view shows through the link instance.</summary>
        public FilteredElementCollector(Document document, ElementId viewId, ElementId linkId)
        {
            _document = document;
            var view = document.GetElement(viewId) as View ?? throw new Exceptions.ArgumentException("viewId is not a view.");
            var link = document.GetElement(linkId) as RevitLinkInstance ?? throw new Exceptions.ArgumentException("linkId is not a link instance.");
            var linked = link.GetLinkDocument() ?? throw new Exceptions.ArgumentException("The link is not loaded.");
            // Only a hidden link instance and hidden categories or parent categories are checked
            // here; crop, phase, view filters and individually hidden linked elements are not,
            // unlike Revit, whose collector returns what the view actually shows of the link.
            _elements = view.HiddenElementIds.Contains(link.Id) ? new List<Element>() : linked.AllElements.Where(e => e is not ElementType && e is not View && !e.ViewSpecific
                && e.Category is { CategoryType: CategoryType.Model } && !view.HiddenCategoryIds.Contains(e.Category.Id)
                && (e.Category.Parent == null || !view.HiddenCategoryIds.Contains(e.Category.Parent.Id))).ToList();
        }
        public void Dispose() { }
    }

    public partial class ViewSet : IEnumerable
    {
        readonly List<View> views = new();
        /// <summary>
        /// Duplicates are kept and true is always returned in this stub, whereas Revit's ViewSet
        /// holds each view once.
        /// </summary>
        public bool Insert(View view) { views.Add(view); return true; }
        public IEnumerator GetEnumerator() => views.GetEnumerator();
    }

    public partial class ViewSheetSet : Element
    {
        public ViewSet Views { get; set; } = new ViewSet();
    }

    public partial class Revision : Element
    {
        public int SequenceNumber { get; set; }
        public string RevisionNumber { get; set; } = "";
        public string Description { get; set; } = "";
        public string RevisionDate { get; set; } = "";
    }

    public partial class ViewSheet
    {
        public List<ElementId> Revisions { get; } = new();
        public IList<ElementId> GetAllRevisionIds() =>
            Revisions.OrderBy(id => (Document.GetElement(id) as Revision)?.SequenceNumber ?? 0).ToList();
        public string GetRevisionNumberOnSheet(ElementId revisionId) =>
            Revisions.Contains(revisionId) ? (Document.GetElement(revisionId) as Revision)?.RevisionNumber : null;
        public ICollection<ElementId> GetAllViewports() =>
            new FilteredElementCollector(Document).OfClass(typeof(Viewport)).Cast<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToList();
        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(GetAllViewports().Select(id => ((Viewport)Document.GetElement(id)).ViewId));
    }

    public partial class TransformWithBoundary
    {
        readonly Transform transform; readonly CurveLoop boundary;
        public TransformWithBoundary(Transform modelToProjection, CurveLoop crop) { transform = modelToProjection; boundary = crop; }
        public Transform GetModelToProjectionTransform() => transform;
        public CurveLoop GetBoundary() => boundary;
    }

    public partial class RevitLinkGraphicsSettings : IDisposable
    {
        public LinkVisibility LinkVisibilityType { get; set; }
        public LinkVisibility PhaseType { get; set; }
        public ElementId LinkedViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId PhaseId { get; set; } = ElementId.InvalidElementId;
        public LinkVisibility GetPhaseType() => PhaseType;
        public ElementId GetPhaseId() => PhaseId;
        public void Dispose() { }
    }

    public partial class View
    {
        ViewDiscipline? discipline;
        readonly Dictionary<ElementId, RevitLinkGraphicsSettings> linkOverrides = new();
        /// <summary>Views without a discipline (sheets, drafting views) throw, as Revit does.</summary>
        public ViewDiscipline Discipline
        {
            get => discipline ?? throw new Exceptions.InvalidOperationException("This view has no discipline.");
            set => discipline = value;
        }
        public void SetLinkOverrides(ElementId linkId, RevitLinkGraphicsSettings settings) => linkOverrides[linkId] = settings;
        public RevitLinkGraphicsSettings GetLinkOverrides(ElementId linkId) =>
            linkOverrides.TryGetValue(linkId, out var s) ? new RevitLinkGraphicsSettings { LinkVisibilityType = s.LinkVisibilityType, PhaseType = s.PhaseType, LinkedViewId = s.LinkedViewId, PhaseId = s.PhaseId } : null;

        /// <summary>Model to view-plane coordinates (the crop box frame), with the crop rectangle in model coordinates when cropping is on.</summary>
        public IList<TransformWithBoundary> GetModelToProjectionTransforms()
        {
            if (ViewType is not (ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan or ViewType.AreaPlan or ViewType.Section or ViewType.Elevation or ViewType.Detail) || CropBox == null)
                throw new Exceptions.InvalidOperationException("This view has no model projection.");
            var box = CropBox;
            CurveLoop crop = null;
            if (CropBoxActive)
            {
                var corners = new[] { new XYZ(box.Min.X, box.Min.Y, 0), new XYZ(box.Max.X, box.Min.Y, 0), new XYZ(box.Max.X, box.Max.Y, 0), new XYZ(box.Min.X, box.Max.Y, 0) }
                    .Select(box.Transform.OfPoint).ToArray();
                crop = new CurveLoop();
                for (int i = 0; i < 4; i++) crop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
            }
            return new List<TransformWithBoundary> { new TransformWithBoundary(box.Transform.Inverse, crop) };
        }
    }

    public partial class Viewport : Element
    {
        public ViewportRotation Rotation { get; set; }

        View View => (View)Document.GetElement(ViewId);
        double Turn => Rotation == ViewportRotation.Clockwise ? -Math.PI / 2 : Rotation == ViewportRotation.Counterclockwise ? Math.PI / 2 : 0;

        /// <summary>The view's crop rectangle at the view scale (a view without a crop box: its paper outline), centred on the box centre, on the sheet (feet of paper).</summary>
        public Outline GetBoxOutline()
        {
            var box = View.CropBox; double scale = Math.Max(1, View.Scale); var center = GetBoxCenter();
            double w = box == null ? View.Outline.Max.U - View.Outline.Min.U : (box.Max.X - box.Min.X) / scale;
            double h = box == null ? View.Outline.Max.V - View.Outline.Min.V : (box.Max.Y - box.Min.Y) / scale;
            if (Rotation != ViewportRotation.None) (w, h) = (h, w);
            return new Outline(new XYZ(center.X - w / 2, center.Y - h / 2, 0), new XYZ(center.X + w / 2, center.Y + h / 2, 0));
        }

        /// <summary>View-plane coordinates to sheet: move the crop centre to the origin, scale by 1/scale, rotate, move to the box centre.</summary>
        public Transform GetProjectionToSheetTransform()
        {
            var box = View.CropBox; double s = 1.0 / Math.Max(1, View.Scale);
            var mid = new XYZ((box.Min.X + box.Max.X) / 2, (box.Min.Y + box.Max.Y) / 2, 0);
            var scale = Transform.Identity; scale.BasisX = XYZ.BasisX * s; scale.BasisY = XYZ.BasisY * s; scale.BasisZ = XYZ.BasisZ * s;
            return Transform.CreateTranslation(GetBoxCenter()).Multiply(Transform.CreateRotation(XYZ.BasisZ, Turn)).Multiply(scale).Multiply(Transform.CreateTranslation(-mid));
        }
    }

    public partial class FamilyInstance
    {
        public Mechanical.Space get_Space(Phase phase)
        {
            XYZ point = SpatialElementCalculationPoint ?? (Location as LocationPoint)?.Point;
            return point == null ? null : Document.GetSpaceAtPoint(point, phase);
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class TextNote
    {
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        /// <summary>The text box's size on paper, feet.</summary>
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public partial class IndependentTag
    {
        /// <summary>The tagged element: a host element id, or a link instance with the element id in its document.</summary>
        public ICollection<LinkElementId> GetTaggedElementIds() => _reference == null ? new List<LinkElementId>() : new List<LinkElementId>
        {
            _reference.LinkedElementId == ElementId.InvalidElementId ? new LinkElementId(_reference.ElementId) : new LinkElementId(_reference.ElementId, _reference.LinkedElementId)
        };
    }
}
