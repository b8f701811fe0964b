// Stand-in for Autodesk Revit's API (RevitAPI.dll): what RiserViewWriter draws with — drafting views of a drafting view
// type, detail lines with a line style, text note types and text notes, sheets made from a title block (their outline is
// the title block's sheet size), viewports with their centre, and duplicating element types.
namespace Autodesk.Revit.DB
{
    public enum HorizontalTextAlignment { Left, Center, Right }
    public enum VerticalTextAlignment { Top, Middle, Bottom }

    public partial class Document
    {
        private Autodesk.Revit.Creation.Document _create;
        public Autodesk.Revit.Creation.Document Create => _create ??= new Autodesk.Revit.Creation.Document(this);
        /// <summary>The stand-in derives everything when asked, so there is nothing left to regenerate.</summary>
        public void Regenerate() { }
    }

    public partial class Categories
    {
        /// <summary>Revit's Item indexer (C# sees both it and get_Item), under another metadata name beside get_Item.</summary>
        [System.Runtime.CompilerServices.IndexerName("ItemOf")]
        public Category this[BuiltInCategory category] => get_Item(category);
    }

    public partial class FilteredElementCollector
    {
        public FilteredElementCollector OwnedByView(ElementId viewId) => Where(e => e.OwnerViewId == viewId);
    }

    public partial class ElementType
    {
        /// <summary>A new type of the same kind with this one's category and parameter values, under a name no such type has.</summary>
        public virtual ElementType Duplicate(string name)
        {
            Document.CheckModifiable();
            if (string.IsNullOrWhiteSpace(name) || Document.AllElements.Any(e => e.GetType() == GetType() && e.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty or already in use.");
            var copy = (ElementType)Activator.CreateInstance(GetType());
            copy.Name = name; copy.Category = Category; copy.FamilyName = FamilyName;
            if (this is ViewFamilyType viewType) ((ViewFamilyType)copy).ViewFamily = viewType.ViewFamily;
            foreach (Parameter p in Parameters)
            {
                var parameter = copy.AddParameter(new Parameter(copy, p.Definition, p.StorageType) { IsReadOnly = p.IsReadOnly });
                parameter.Store(p.StorageType switch
                {
                    StorageType.Double => p.AsDouble(), StorageType.Integer => p.AsInteger(),
                    StorageType.ElementId => p.AsElementId(), _ => (object)p.AsString()
                });
            }
            return Document.Add(copy);
        }
    }

    public partial class ViewDrafting
    {
        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            document.CheckModifiable();
            if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.Drafting })
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a drafting view type.");
            int number = document.AllElements.OfType<ViewDrafting>().Count() + 1;
            while (document.AllElements.OfType<ViewDrafting>().Any(v => v.Name == "Drafting " + number)) number++;
            return document.Add(new ViewDrafting
            {
                Name = "Drafting " + number, TypeId = viewFamilyTypeId,
                Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_Views)
            });
        }

        /// <summary>Drafting view names are unique, as Revit requires.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && Document.AllElements.OfType<ViewDrafting>().Any(v => v != this && v.Name == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + value + "\" is already in use.");
                base.Name = value;
            }
        }
    }

    public partial class CurveElement : Element
    {
        public Curve GeometryCurve { get; internal set; }
        public Element LineStyle { get; set; }
    }

    public partial class DetailCurve : CurveElement { }

    public partial class TextNoteType : ElementType { }

    public partial class TextNoteOptions
    {
        public TextNoteOptions(ElementId defaultTextTypeId) { TypeId = defaultTextTypeId; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public HorizontalTextAlignment HorizontalAlignment { get; set; } = HorizontalTextAlignment.Left;
        public VerticalTextAlignment VerticalAlignment { get; set; } = VerticalTextAlignment.Top;
        public double Rotation { get; set; }
    }

    public partial class TextNote : Element
    {
        public string Text { get; set; }
        public XYZ Coord { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public VerticalTextAlignment VerticalAlignment { get; set; }
        /// <summary>The direction the text runs along (the rotation it was created with).</summary>
        public XYZ BaseDirection { get; internal set; } = XYZ.BasisX;

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            document.CheckModifiable();
            if (document.GetElement(viewId) is not View) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            if (document.GetElement(options.TypeId) is not TextNoteType) throw new Autodesk.Revit.Exceptions.ArgumentException("The options name no text note type.");
            return document.Add(new TextNote
            {
                Text = text, Coord = position, OwnerViewId = viewId, TypeId = options.TypeId,
                HorizontalAlignment = options.HorizontalAlignment, VerticalAlignment = options.VerticalAlignment,
                BaseDirection = new XYZ(Math.Cos(options.Rotation), Math.Sin(options.Rotation), 0),
                Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_TextNotes)
            });
        }
    }

    public partial class ViewSheet
    {
        /// <summary>A sheet with an instance of the title block on it; its outline is the title block's SHEET_WIDTH x SHEET_HEIGHT.</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            document.CheckModifiable();
            // An InvalidElementId title block type throws here, whereas Revit's ViewSheet.Create
            // accepts it and makes a sheet with no title block.
            if (document.GetElement(titleBlockTypeId) is not FamilySymbol titleBlock || titleBlock.Category?.BuiltInCategory != BuiltInCategory.OST_TitleBlocks)
                throw new Autodesk.Revit.Exceptions.ArgumentException("titleBlockTypeId is not a title block type.");
            if (!titleBlock.IsActive) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The title block type is not active.");
            var numbers = document.AllElements.OfType<ViewSheet>().Select(s => s.SheetNumber).ToHashSet();
            int next = 101;
            while (numbers.Contains("A" + next)) next++;
            var sheet = document.Add(new ViewSheet
            {
                Name = "Unnamed", SheetNumber = "A" + next, Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_Sheets),
                Outline = new BoundingBoxUV(0, 0, titleBlock.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() ?? 3,
                    titleBlock.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() ?? 2)
            });
            document.Add(new FamilyInstance { Symbol = titleBlock, Category = titleBlock.Category, OwnerViewId = sheet.Id, Location = new LocationPoint(XYZ.Zero) });
            return sheet;
        }
    }

    public partial class Viewport
    {
        private XYZ _center = XYZ.Zero;
        public bool Pinned { get; set; }
        public XYZ GetBoxCenter() => _center;
        public void SetBoxCenter(XYZ center)
        {
            Document.CheckModifiable();
            if (Pinned) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The viewport is pinned.");
            var old = _center;
            _center = center;
            Document.Journal(() => _center = old);
            Document.NoteModified(Id);
        }

        /// <summary>A view other than a sheet or schedule goes on one sheet only.</summary>
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
            document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View view && view is not ViewSheet and not ViewSchedule
            && !view.IsTemplate && !document.AllElements.OfType<Viewport>().Any(v => v.ViewId == viewId);

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            document.CheckModifiable();
            // A legend that is already on a sheet is refused here as well, because the check
            // exempts only sheets and schedules; Revit lets one legend be placed on any number of
            // sheets.
            if (!CanAddViewToSheet(document, viewSheetId, viewId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
            return document.Add(new Viewport
            {
                ViewId = viewId, SheetId = viewSheetId, OwnerViewId = viewSheetId, _center = point,
                Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_Viewports)
            });
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Revit's shortest allowed curve length in feet.</summary>
        public double ShortCurveTolerance => 0.0025602645572916664;
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        private readonly Autodesk.Revit.DB.Document _document;
        internal Document(Autodesk.Revit.DB.Document document) { _document = document; }

        /// <summary>A detail line in the view, drawn in its default line style (the Lines category's own).</summary>
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            _document.CheckModifiable();
            if (view == null || view is View3D) throw new Autodesk.Revit.Exceptions.ArgumentException("Detail curves need a 2D view.");
            if (geometryCurve.Length <= _document.Application.ShortCurveTolerance) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is too short.");
            var lines = _document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            return _document.Add(new DetailCurve
            {
                GeometryCurve = geometryCurve, OwnerViewId = view.Id, Category = lines, LineStyle = lines.GetGraphicsStyle(GraphicsStyleType.Projection)
            });
        }
    }
}
