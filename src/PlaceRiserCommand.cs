/*
 * Draws a riser diagram described by a JSON document into a Revit drafting view and places that
 * view on a sheet. Execute collects sheets and title block types and opens PlaceRiserWindow, which
 * returns a JObject holding "id", "name" and a "layout" with its size, frame and drawing
 * primitives. Execute may show a fit warning, then opens one transaction in which DrawView runs
 * first and PlaceOnSheet second, because PlaceOnSheet needs the view DrawView returns. DrawView
 * reuses the drafting view whose name starts with a prefix built from the id, clears its lines and
 * text, and redraws them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    /// <summary>
    /// Manual mode lets Execute open its own Transaction; Revit rejects model changes made outside
    /// one.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class PlaceRiserCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // ActiveUIDocument is null when no project is open, so the command cancels instead of
            // dereferencing it.
            UIDocument uidoc = data.Application.ActiveUIDocument;
            if (uidoc == null) return Result.Cancelled;
            Document doc = uidoc.Document;
            if (doc.IsFamilyDocument)
            {
                TaskDialog.Show("Place Riser Diagram", "Open a project model, not a family.");
                return Result.Cancelled;
            }
            // Placeholder sheets cannot hold viewports, so they are left out; the lists are sorted
            // so the dialog shows them in a stable order.
            var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(sheet => !sheet.IsPlaceholder).OrderBy(sheet => sheet.SheetNumber).ToList();
            var titleBlocks = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType().Cast<FamilySymbol>().OrderBy(t => t.FamilyName).ThenBy(t => t.Name).ToList();
            // For an unsaved model PathName is blank, so the display name falls back to the
            // document title.
            var window = new PlaceRiserWindow(
                sheets,
                titleBlocks,
                PlumbingScanner.Identity(doc) + "|" + doc.PathName,
                string.IsNullOrWhiteSpace(doc.PathName) ? doc.Title : doc.PathName,
                PlumbingScanner.ReadPreferences(doc));
            // Making Revit's main window the owner keeps the WPF dialog on top of Revit while it
            // is open.
            var interop = new System.Windows.Interop.WindowInteropHelper(window);
            interop.Owner = data.Application.MainWindowHandle;
            // ShowDialog returns null or false when the user closes or cancels, and both cases end
            // the command without changes.
            if (window.ShowDialog() != true || window.Document == null) return Result.Cancelled;

            JObject document = window.Document;
            var layout = document["layout"] as JObject;
            // The fit prompt appears only when the layout reports it does not fit and also carries
            // a frame object to compare against.
            if (layout != null && !layout.Value<bool>("fits") && layout["frame"] is JObject frame)
            {
                string fit = RiserDrawingMath.FitMessage(
                    layout.Value<double>("width_in"), layout.Value<double>("height_in"),
                    frame.Value<double>("width_in"), frame.Value<double>("height_in"));
                // Any answer other than OK, including closing the prompt, cancels before the
                // transaction starts.
                if (TaskDialog.Show("Place Riser Diagram", fit, TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel) != TaskDialogResult.Ok)
                    return Result.Cancelled;
            }
            try
            {
                ViewDrafting drawing;
                ViewSheet sheet;
                // Drawing and placing share one transaction, so an exception in either leaves the
                // transaction uncommitted and disposing it rolls back both.
                using (Transaction trans = new Transaction(doc, "Place BrariVia riser diagram"))
                {
                    trans.Start();
                    drawing = RiserViewWriter.DrawView(doc, document);
                    sheet = RiserViewWriter.PlaceOnSheet(doc, drawing, window.SelectedSheet, window.SelectedTitleBlock, (string)document["name"]);
                    // A commit that does not report Committed, for example after a failure
                    // rollback, is thrown so the catch below reports it.
                    if (trans.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not commit the riser placement.");
                }
                // PlaceOnSheet returns null when no sheet was chosen and no title block was given,
                // and the drafting view is opened instead.
                uidoc.ActiveView = (View)sheet ?? drawing;
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Setting message lets Revit show the reason alongside the Failed result.
                message = ex.Message;
                TaskDialog.Show("Place Riser Diagram", "The riser diagram could not be placed: " + ex.Message);
                return Result.Failed;
            }
        }
    }

    internal static class RiserViewWriter
    {
        /// <summary>
        /// Creates or refreshes the drafting view for the document's id and returns it; it must run
        /// inside an open transaction.
        /// </summary>
        internal static ViewDrafting DrawView(Document doc, JObject document)
        {
            int id = document.Value<int>("id");
            string name = RiserDrawingMath.ViewName(id, (string)document["name"]);
            string prefix = RiserDrawingMath.ViewPrefix(id);
            // Matching on the id prefix rather than the full name finds the view even after the
            // diagram name changes; the name is corrected below.
            ViewDrafting view = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                .FirstOrDefault(existing => !existing.IsTemplate && existing.Name.StartsWith(prefix, StringComparison.Ordinal));
            // The viewport center is captured before redrawing, because new contents change the
            // view's extents and can shift the viewport on its sheet.
            Viewport viewport = view == null ? null : new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()
                .FirstOrDefault(existing => existing.ViewId == view.Id);
            XYZ existingCenter = viewport?.GetBoxCenter();

            ViewFamilyType viewType = RiserViewType(doc);
            if (view != null && view.Name != name) view.Name = name;
            if (view == null)
            {
                view = ViewDrafting.Create(doc, viewType.Id);
                view.Name = name;
            }
            else
            {
                if (view.GetTypeId() != viewType.Id) view.ChangeTypeId(viewType.Id);
                // Only curve elements and text notes owned by the view are deleted; any other
                // elements in the view are kept.
                var old = new FilteredElementCollector(doc).OwnedByView(view.Id).OfClass(typeof(CurveElement)).ToElementIds()
                    .Concat(new FilteredElementCollector(doc).OwnedByView(view.Id).OfClass(typeof(TextNote)).ToElementIds()).ToList();
                if (old.Count > 0) doc.Delete(old);
            }
            view.Scale = RiserDrawingMath.ViewScale;

            var styles = new LineStyles(doc);
            var textTypes = new Dictionary<string, ElementId>();
            var layout = (JObject)document["layout"];
            // Every primitive is mapped through ToModel with this height and the same view scale,
            // so all of them share one coordinate conversion.
            double diagramHeight = layout.Value<double>("height_in");
            // Revit cannot create a line shorter than this tolerance, so Line skips such segments
            // rather than letting CreateBound throw.
            double tolerance = doc.Application.ShortCurveTolerance;
            foreach (JObject prim in layout["primitives"].Children<JObject>())
            {
                // Primitives of any kind other than line, rect or text are skipped without an
                // error.
                string kind = (string)prim["t"];
                string layer = (string)prim["layer"];
                if (kind == "line")
                    Line(doc, view, diagramHeight, tolerance, styles.For(layer), prim.Value<double>("x1"), prim.Value<double>("y1"), prim.Value<double>("x2"), prim.Value<double>("y2"));
                else if (kind == "rect")
                {
                    // A rect becomes four separate lines, starting at (x, y); for example, with w
                    // = 0 the two vertical sides remain and the two zero-length sides are dropped
                    // by the tolerance check.
                    double x = prim.Value<double>("x"), y = prim.Value<double>("y"), w = prim.Value<double>("w"), h = prim.Value<double>("h");
                    GraphicsStyle style = styles.For(layer);
                    Line(doc, view, diagramHeight, tolerance, style, x, y, x + w, y);
                    Line(doc, view, diagramHeight, tolerance, style, x + w, y, x + w, y + h);
                    Line(doc, view, diagramHeight, tolerance, style, x + w, y + h, x, y + h);
                    Line(doc, view, diagramHeight, tolerance, style, x, y + h, x, y);
                }
                else if (kind == "text")
                {
                    double height = prim.Value<double>("h");
                    string typeName = RiserDrawingMath.TextTypeName(height);
                    ElementId typeId;
                    // Types are cached by name, so text primitives with the same height resolve or
                    // create their type only once per run.
                    if (!textTypes.TryGetValue(typeName, out typeId))
                    {
                        // Points are divided by 72, the number of points in an inch, to give a
                        // paper height in inches.
                        typeId = TextType(doc, RiserDrawingMath.Points(height) / 72.0, typeName);
                        textTypes[typeName] = typeId;
                    }
                    var point = RiserDrawingMath.ToModel(prim.Value<double>("x"), prim.Value<double>("y"), diagramHeight, RiserDrawingMath.ViewScale);
                    // Any anchor other than Left or Right is centered, and any valign other than
                    // Top or Middle is bottom-aligned.
                    var options = new TextNoteOptions(typeId)
                    {
                        HorizontalAlignment = RiserDrawingMath.Horizontal((string)prim["anchor"]) == "Left"
                            ? HorizontalTextAlignment.Left
                            : (RiserDrawingMath.Horizontal((string)prim["anchor"]) == "Right" ? HorizontalTextAlignment.Right : HorizontalTextAlignment.Center),
                        VerticalAlignment = RiserDrawingMath.Vertical((string)prim["valign"]) == "Top"
                            ? VerticalTextAlignment.Top
                            : (RiserDrawingMath.Vertical((string)prim["valign"]) == "Middle" ? VerticalTextAlignment.Middle : VerticalTextAlignment.Bottom),
                        Rotation = RiserDrawingMath.RotationRadians(prim.Value<double>("rotate"))
                    };
                    TextNote.Create(doc, view.Id, new XYZ(point.Item1, point.Item2, 0),
                        (string)prim["text"], options);
                }
            }

            if (viewport != null)
            {
                // Regenerating first lets the viewport pick up the new extents; a pinned viewport
                // is unpinned for the move and then pinned again.
                doc.Regenerate();
                bool pinned = viewport.Pinned;
                if (pinned) viewport.Pinned = false;
                viewport.SetBoxCenter(existingCenter);
                if (pinned) viewport.Pinned = true;
            }
            return view;
        }

        /// <summary>
        /// The drafting type named "Riser Diagrams", matched case-insensitively, is preferred;
        /// otherwise the first drafting type is duplicated under that name, so later runs find it
        /// directly.
        /// </summary>
        private static ViewFamilyType RiserViewType(Document doc)
        {
            List<ViewFamilyType> types = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .Where(type => type.ViewFamily == ViewFamily.Drafting).ToList();
            return types.FirstOrDefault(type => string.Equals(type.Name, "Riser Diagrams", StringComparison.OrdinalIgnoreCase))
                ?? (types.FirstOrDefault() ?? throw new InvalidOperationException("This model has no drafting view type.")).Duplicate("Riser Diagrams") as ViewFamilyType;
        }

        /// <summary>
        /// Returns the sheet that ends up holding the view, or null when the view stays unplaced.
        /// </summary>
        internal static ViewSheet PlaceOnSheet(Document doc, ViewDrafting view, ViewSheet chosen, FamilySymbol titleBlock, string diagramName)
        {
            Viewport existing = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()
                .FirstOrDefault(viewport => viewport.ViewId == view.Id);
            // A view that already has a viewport stays where it is, and the chosen sheet and title
            // block are ignored.
            if (existing != null) return doc.GetElement(existing.SheetId) as ViewSheet;
            ViewSheet sheet = chosen;
            if (sheet == null)
            {
                if (titleBlock == null) return null;
                // A family symbol must be active before an instance of it can be created, which is
                // what creating a sheet from it does.
                if (!titleBlock.IsActive) titleBlock.Activate();
                sheet = ViewSheet.Create(doc, titleBlock.Id);
                // A null diagram name falls back to "Riser diagram", and the sheet name is
                // upper-cased either way.
                sheet.Name = (diagramName ?? "Riser diagram").ToUpperInvariant();
            }
            if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                throw new InvalidOperationException("The view cannot go on sheet " + sheet.SheetNumber + ".");
            // Regeneration makes the outline of a newly created sheet reflect its title block
            // before the center is computed.
            doc.Regenerate();
            BoundingBoxUV outline = sheet.Outline;
            // For an outline from U 0 to 2.8 and V 0 to 1.8, the viewport is centered at (1.4,
            // 0.9).
            XYZ center = new XYZ((outline.Min.U + outline.Max.U) / 2.0, (outline.Min.V + outline.Max.V) / 2.0, 0);
            Viewport.Create(doc, sheet.Id, view.Id, center);
            return sheet;
        }

        /// <summary>
        /// Converts both paper points to model coordinates and draws one detail line; a null style
        /// leaves Revit's default line style.
        /// </summary>
        private static void Line(Document doc, View view, double height, double tolerance, GraphicsStyle style, double x1, double y1, double x2, double y2)
        {
            var start = RiserDrawingMath.ToModel(x1, y1, height, RiserDrawingMath.ViewScale);
            var end = RiserDrawingMath.ToModel(x2, y2, height, RiserDrawingMath.ViewScale);
            if (!RiserDrawingMath.LongEnough(start.Item1, start.Item2, end.Item1, end.Item2, tolerance)) return;
            DetailCurve curve = doc.Create.NewDetailCurve(view, Autodesk.Revit.DB.Line.CreateBound(new XYZ(start.Item1, start.Item2, 0), new XYZ(end.Item1, end.Item2, 0)));
            if (style != null) curve.LineStyle = style;
        }

        /// <summary>
        /// Finds a text type by exact, case-sensitive name or duplicates the first text type, then
        /// overwrites its size, font, width factor and background so a reused type always matches
        /// the requested height.
        /// </summary>
        private static ElementId TextType(Document doc, double paperInches, string name)
        {
            List<TextNoteType> types = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
            TextNoteType type = types.FirstOrDefault(item => item.Name == name)
                ?? (types.FirstOrDefault() ?? throw new InvalidOperationException("This model has no text types.")).Duplicate(name) as TextNoteType;
            SetTextParameter(type, BuiltInParameter.TEXT_SIZE, RiserDrawingMath.TextSizeFeet(paperInches));
            SetTextParameter(type, BuiltInParameter.TEXT_FONT, RiserDrawingMath.TextFont);
            SetTextParameter(type, BuiltInParameter.TEXT_WIDTH_SCALE, 1.0);
            SetTextParameter(type, BuiltInParameter.TEXT_BACKGROUND, 1);
            return type.Id;
        }

        private static Parameter TextParameter(Element element, BuiltInParameter id)
        {
            return element.get_Parameter(id) ?? throw new InvalidOperationException("Text type " + element.Name + " is missing a required text setting.");
        }
        private static void SetTextParameter(Element element, BuiltInParameter id, double value)
        {
            Parameter parameter = TextParameter(element, id);
            // Values within 1e-9 count as equal and are not written; a read-only parameter or a
            // failed Set throws, so the transaction rolls back.
            if (Math.Abs(parameter.AsDouble() - value) <= 1e-9) return;
            if (parameter.IsReadOnly || !parameter.Set(value))
                throw new InvalidOperationException($"The {parameter.Definition.Name} setting for text type {element.Name} could not be set.");
        }
        private static void SetTextParameter(Element element, BuiltInParameter id, int value)
        {
            Parameter parameter = TextParameter(element, id);
            if (parameter.AsInteger() == value) return;
            if (parameter.IsReadOnly || !parameter.Set(value))
                throw new InvalidOperationException($"The {parameter.Definition.Name} setting for text type {element.Name} could not be set.");
        }
        private static void SetTextParameter(Element element, BuiltInParameter id, string value)
        {
            Parameter parameter = TextParameter(element, id);
            // Font names are compared case-insensitively, so a difference only in case does not
            // trigger a write.
            if (string.Equals(parameter.AsString(), value, StringComparison.OrdinalIgnoreCase)) return;
            if (parameter.IsReadOnly || !parameter.Set(value))
                throw new InvalidOperationException($"The {parameter.Definition.Name} setting for text type {element.Name} could not be set.");
        }

        /// <summary>
        /// Maps drawing layers to line styles from the Lines subcategories. For each layer the
        /// candidate names are tried in order, and the first one that exists in the model wins; a
        /// layer with no match maps to null.
        /// </summary>
        private sealed class LineStyles
        {
            private readonly Dictionary<string, GraphicsStyle> byLayer = new Dictionary<string, GraphicsStyle>();
            internal LineStyles(Document doc)
            {
                List<GraphicsStyle> styles = doc.Settings.Categories[BuiltInCategory.OST_Lines].SubCategories.Cast<Category>()
                    .Select(category => category.GetGraphicsStyle(GraphicsStyleType.Projection)).Where(style => style != null).ToList();
                Func<string[], GraphicsStyle> pick = names => names.Select(name => styles.FirstOrDefault(
                    style => string.Equals(style.Name, name, StringComparison.OrdinalIgnoreCase))).FirstOrDefault(style => style != null);
                byLayer["DUCT"] = pick(new[] { "Medium Lines", "Wide Lines" });
                byLayer["EQUIP"] = pick(new[] { "Thin Lines", "Medium Lines" });
                byLayer["LEVEL"] = pick(new[] { "<Hidden>", "Hidden Lines", "Hidden", "Dash", "<Overhead>" });
                byLayer["NOTE"] = pick(new[] { "Thin Lines" });
            }
            internal GraphicsStyle For(string layer)
            {
                GraphicsStyle style;
                // A null layer is looked up as an empty key, which is never stored, so missing or
                // unknown layers return null and get the default line style.
                return byLayer.TryGetValue(layer ?? "", out style) ? style : null;
            }
        }
    }
}
