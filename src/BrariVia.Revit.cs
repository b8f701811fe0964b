/*
 * Turns Revit sheets into publication data: a catalog of printable sheets and sheet sets, a check
 * of mechanical equipment marks against known tags, and a full capture of one sheet as a JSON
 * payload plus an exported PDF. Capture walks each viewport and builds projection regions from the
 * view's crop. It then gathers visible MEP elements from the host and from mapped linked models,
 * followed by tags and text notes, sheet notes, optional QC results, the connector network and
 * containing rooms. Every element passes through Declare, which fills one shared dictionary keyed
 * by source key and one shared queue that CaptureNetwork later drains. Element and annotation
 * geometry is projected per region into sheet coordinates and clipped to that region's boundary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BrariVia
{
    public static class SheetPublicationCapture
    {
        /// <summary>
        /// Categories collected from each view as model elements. Plumbing fixtures and equipment
        /// sets are collected here, but Category maps them to "other".
        /// </summary>
        static readonly Autodesk.Revit.DB.BuiltInCategory[] ModelCategories = new[]
        {
            Autodesk.Revit.DB.BuiltInCategory.OST_DuctCurves, Autodesk.Revit.DB.BuiltInCategory.OST_DuctFitting, Autodesk.Revit.DB.BuiltInCategory.OST_DuctAccessory,
            Autodesk.Revit.DB.BuiltInCategory.OST_DuctTerminal, Autodesk.Revit.DB.BuiltInCategory.OST_FlexDuctCurves, Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves,
            Autodesk.Revit.DB.BuiltInCategory.OST_PipeFitting, Autodesk.Revit.DB.BuiltInCategory.OST_PipeAccessory, Autodesk.Revit.DB.BuiltInCategory.OST_FlexPipeCurves,
            Autodesk.Revit.DB.BuiltInCategory.OST_MechanicalEquipment, Autodesk.Revit.DB.BuiltInCategory.OST_PlumbingFixtures, Autodesk.Revit.DB.BuiltInCategory.OST_MechanicalEquipmentSet,
            Autodesk.Revit.DB.BuiltInCategory.OST_Rooms, Autodesk.Revit.DB.BuiltInCategory.OST_MEPSpaces
        };
        /// <summary>
        /// Caps the number of distinct declared elements in one capture. Declare throws once the
        /// dictionary reaches this size.
        /// </summary>
        const int MaxElements=50000;
        /// <summary>
        /// Caps the number of connection edges. CaptureNetwork throws when adding one more would
        /// pass it.
        /// </summary>
        const int MaxConnections=100000;
        /// <summary>
        /// Null becomes empty, and longer strings are cut to the first max characters. For example,
        /// a 600-character name becomes its first 500 characters, and a 40-character name is
        /// returned unchanged.
        /// </summary>
        static string Text(string value,int max=500)=>(value??"").Length<=max?value??"":value.Substring(0,max);
        /// <summary>
        /// Reads a built-in parameter as text, preferring the stored string over the formatted
        /// value string, and truncates the result to the default 500 characters. A missing
        /// parameter yields an empty string.
        /// </summary>
        static string Param(Autodesk.Revit.DB.Element e,Autodesk.Revit.DB.BuiltInParameter id)
        {
            var p=e.get_Parameter(id);
            return Text(p?.AsString()??p?.AsValueString()??"");
        }
        static double? Number(Autodesk.Revit.DB.Element e,string id)
        {
            // The parameter is named by its BuiltInParameter enum name, so a name that doesn't
            // parse yields null instead of throwing.
            if(!Enum.TryParse<Autodesk.Revit.DB.BuiltInParameter>(id,out var b))return null;
            var p=e.get_Parameter(b);
            // Only parameters that are set and stored as doubles are read. Integer, string and
            // element-id parameters give null.
            if(p?.HasValue!=true||p.StorageType!=Autodesk.Revit.DB.StorageType.Double)return null;
            // The value stays in Revit internal units. NaN, infinities and negative values are
            // rejected, so callers see either a usable non-negative number or nothing.
            var v=p.AsDouble();return double.IsFinite(v)&&v>=0?v:(double?)null;
        }
        static string PhaseKey(Autodesk.Revit.DB.Document doc,Autodesk.Revit.DB.View view)
        {
            // Reads the view's phase parameter. Views without one give null, which PhaseKey
            // returns as null.
            var id=view.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.VIEW_PHASE)?.AsElementId();
            // Returns the phase's UniqueId so phases can be compared across runs. Any id that
            // doesn't resolve to a Phase element gives null.
            return id!=null&&doc.GetElement(id) is Autodesk.Revit.DB.Phase p?p.UniqueId:null;
        }
        static string DisciplineLabel(Autodesk.Revit.DB.View view)
        {
            if(view==null)return "";
            // Views with no discipline throw the Revit InvalidOperationException here, so they are
            // reported as an empty label instead of failing the catalog.
            try{return view.Discipline.ToString();}
            catch(Autodesk.Revit.Exceptions.InvalidOperationException){return "";}
        }
        public static Newtonsoft.Json.Linq.JObject Catalog(Autodesk.Revit.DB.Document doc)
        {
            // Builds the sheet catalog in two parts: sheet sets mapped by name to their sheets'
            // UniqueIds, and one row per sheet that can be printed.
            var rows=new Newtonsoft.Json.Linq.JArray();var sets=new Newtonsoft.Json.Linq.JObject();
            foreach(Autodesk.Revit.DB.ViewSheetSet set in new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.ViewSheetSet)))
                sets[set.Name]=new Newtonsoft.Json.Linq.JArray(set.Views.Cast<Autodesk.Revit.DB.View>().OfType<Autodesk.Revit.DB.ViewSheet>().Select(s=>s.UniqueId));
            // Placeholder sheets and sheets that can't be printed are left out. The order is a
            // case-insensitive string order, not a numeric one, so "A-10" sorts before "A-2"
            // because '1' comes before '2'.
            foreach(var sheet in new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.ViewSheet)).Cast<Autodesk.Revit.DB.ViewSheet>()
                .Where(s=>!s.IsPlaceholder&&s.CanBePrinted).OrderBy(s=>s.SheetNumber,StringComparer.OrdinalIgnoreCase))
            {
                // Collects the discipline of every view placed on the sheet, drops blanks, then
                // removes duplicates and sorts. A sheet holding two Mechanical views and one
                // Plumbing view reads "Mechanical, Plumbing".
                var disciplines=sheet.GetAllPlacedViews().Select(id=>doc.GetElement(id) as Autodesk.Revit.DB.View).Select(DisciplineLabel).Where(label=>!string.IsNullOrWhiteSpace(label)).Distinct().OrderBy(s=>s).ToArray();
                rows.Add(new Newtonsoft.Json.Linq.JObject{
                    ["uid"]=sheet.UniqueId,["number"]=sheet.SheetNumber,["title"]=sheet.Name,
                    ["discipline"]=string.Join(", ",disciplines),["element_id"]=sheet.Id.Value});
            }
            // Adds the Revit version and the user name, with the user name capped at 255
            // characters.
            return new Newtonsoft.Json.Linq.JObject{["sheets"]=rows,["sets"]=sets,
                ["revit_version"]=doc.Application.VersionNumber,["revit_user_name"]=Text(doc.Application.Username,255)};
        }
        public static Newtonsoft.Json.Linq.JObject Preflight(Autodesk.Revit.DB.Document doc,
            IEnumerable<string> terminalTags,IEnumerable<string> ahuNames)
        {
            // Terminal tags and AHU names are normalized into one set, so "ahu-1" and "AHU 1" both
            // match a mark of "AHU1".
            var known=new HashSet<string>(terminalTags.Concat(ahuNames).Select(NormalizeMark),StringComparer.Ordinal);
            var unmatched=new Newtonsoft.Json.Linq.JArray();
            // Checks only placed mechanical equipment family instances. Types and other categories
            // are never reported.
            foreach(var f in new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_MechanicalEquipment).WhereElementIsNotElementType().OfType<Autodesk.Revit.DB.FamilyInstance>())
            {
                var mark=Param(f,Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_MARK);
                // A mark matches after normalization. A blank mark normalizes to empty and matches
                // only when some supplied tag also normalizes to empty, such as a tag made only of
                // punctuation.
                if(!known.Contains(NormalizeMark(mark)))unmatched.Add(new Newtonsoft.Json.Linq.JObject{
                    ["uid"]=f.UniqueId,["mark"]=mark,
                    ["family"]=Text(f.Symbol?.FamilyName,500),["type"]=Text(f.Symbol?.Name,500),
                    ["note"]=string.IsNullOrWhiteSpace(mark)?"Mark is blank":"No matching terminal unit or AHU tag in this project"});
            }
            return new Newtonsoft.Json.Linq.JObject{["unmatched"]=unmatched};
        }
        public static string NormalizeMark(string value)
            => new string((value??"").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        public static Newtonsoft.Json.Linq.JObject Capture(Autodesk.Revit.DB.Document doc,string sheetUid,
            int hostModel,string identity,IReadOnlyList<PublicationModelBinding> bindings,string pdfPath,
            bool includeModel,bool runQc,int projectId,CancellationToken cancellation,
            QcEngine publicationQc=null,Action<string> progress=null,
            Newtonsoft.Json.Linq.JObject printSettings=null)
        {
            // Cancellation is checked before any reads, inside every viewport and element loop,
            // and once more after the PDF export.
            cancellation.ThrowIfCancellationRequested();
            // Aborts when the document's identity no longer matches the registered one, so data is
            // never published against a different model.
            if(PlumbingScanner.Identity(doc)!=identity)throw new InvalidOperationException("The source identity changed. Reload this model registration.");
            var sheet=doc.GetElement(sheetUid) as Autodesk.Revit.DB.ViewSheet??throw new InvalidOperationException("The selected sheet was removed. Reload the sheet schedule.");
            // The outline is in sheet feet. Width and height are converted to points by
            // multiplying the extents by PointsPerFoot.
            var outline=sheet.Outline;
            var sheetInfo=new Newtonsoft.Json.Linq.JObject{["unique_id"]=sheet.UniqueId,["number"]=Text(sheet.SheetNumber,100),["title"]=Text(sheet.Name,500),
                ["revision"]="",["width_points"]=(outline.Max.U-outline.Min.U)*SheetPublicationMath.PointsPerFoot,
                ["height_points"]=(outline.Max.V-outline.Min.V)*SheetPublicationMath.PointsPerFoot,["rotation"]=0};
            // Takes the last revision id on the sheet. Revision fields are added only when that id
            // resolves to a Revision element, so "revision" otherwise stays empty.
            var revisionId=sheet.GetAllRevisionIds().LastOrDefault();
            if(revisionId!=null&&doc.GetElement(revisionId) is Autodesk.Revit.DB.Revision revision)
            {
                sheetInfo["revision"]=Text(sheet.GetRevisionNumberOnSheet(revisionId),100);
                sheetInfo["revision_sequence"]=revision.SequenceNumber;
                sheetInfo["revision_description"]=Text(revision.Description,1000);
                sheetInfo["revision_date"]=Text(revision.RevisionDate,100);
            }
            // The collector is scoped to the sheet, so it finds only title blocks placed on it.
            // Only the first one found is reported.
            var titleBlock=new Autodesk.Revit.DB.FilteredElementCollector(doc,sheet.Id).OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().OfType<Autodesk.Revit.DB.FamilyInstance>().FirstOrDefault();
            sheetInfo["title_block_type"]=Text(titleBlock==null?"":(titleBlock.Symbol?.FamilyName+" : "+titleBlock.Symbol?.Name),500);
            // The payload skeleton holds every array the later steps append to, so their casts to
            // JArray depend on these keys existing. "_sheet_outline_ft" keeps the raw outline in
            // feet.
            var payload=new Newtonsoft.Json.Linq.JObject{["sheet"]=sheetInfo,["viewports"]=new Newtonsoft.Json.Linq.JArray(),["elements"]=new Newtonsoft.Json.Linq.JArray(),
                ["occurrences"]=new Newtonsoft.Json.Linq.JArray(),["connections"]=new Newtonsoft.Json.Linq.JArray(),["annotations"]=new Newtonsoft.Json.Linq.JArray(),["warnings"]=new Newtonsoft.Json.Linq.JArray(),
                ["_sheet_outline_ft"]=new Newtonsoft.Json.Linq.JArray(outline.Min.U,outline.Min.V,outline.Max.U,outline.Max.V)};
            progress?.Invoke("Reading sheet and model geometry");
            // Shared state for the whole capture: declared elements by source key, the element
            // queue for network traversal, and the spatial views used later to resolve rooms.
            var all=new Dictionary<string,Newtonsoft.Json.Linq.JObject>(StringComparer.Ordinal);
            var queue=new Queue<(Autodesk.Revit.DB.Element Element,PublicationSource Source)>();
            var spatialViews=new Dictionary<string,PublicationSpatialView>(StringComparer.Ordinal);
            foreach(var vpId in sheet.GetAllViewports())
            {
                cancellation.ThrowIfCancellationRequested();
                // Each viewport is written out even when no model data can be captured. Its
                // "model_to_sheet" starts as identity and is replaced once a projection is known.
                var vp=(Autodesk.Revit.DB.Viewport)doc.GetElement(vpId);
                var view=(Autodesk.Revit.DB.View)doc.GetElement(vp.ViewId);
                var box=vp.GetBoxOutline();
                var viewport=new Newtonsoft.Json.Linq.JObject{["unique_id"]=vp.UniqueId,["view_unique_id"]=view.UniqueId,
                    ["name"]=Text(view.Name,500),["view_type"]=view.ViewType.ToString(),
                    ["bounds"]=new Newtonsoft.Json.Linq.JArray(box.MinimumPoint.X,box.MinimumPoint.Y,box.MaximumPoint.X,box.MaximumPoint.Y),
                    ["scale"]=Math.Max(1,view.Scale),["rotation_degrees"]=vp.Rotation==Autodesk.Revit.DB.ViewportRotation.Clockwise?90:
                        vp.Rotation==Autodesk.Revit.DB.ViewportRotation.Counterclockwise?-90:0,
                    ["source_model_id"]=hostModel,["model_to_sheet"]=Matrix(Autodesk.Revit.DB.Transform.Identity)};
                ((Newtonsoft.Json.Linq.JArray)payload["viewports"]).Add(viewport);
                // Projection regions are needed only for model geometry or QC, so when both are
                // off this viewport is reduced to its basic row.
                if(!includeModel&&!runQc)continue;
                List<PublicationRegion> regions;
                try
                {
                    // Each model-to-projection transform from the view becomes one region. A view
                    // split into several crop areas yields several regions, named "region-0",
                    // "region-1" and so on.
                    var projection=vp.GetProjectionToSheetTransform();regions=new List<PublicationRegion>();int cropIndex=0;
                    foreach(var transform in view.GetModelToProjectionTransforms())
                    {
                        var projectionTransform=transform.GetModelToProjectionTransform();var crop=transform.GetBoundary();
                        // The crop curves are tessellated into one point list in model
                        // coordinates. A missing crop gives an empty boundary.
                        var boundary=crop==null?new List<Autodesk.Revit.DB.XYZ>():crop.SelectMany(c=>c.Tessellate()).ToList();
                        boundary=Deduplicate(boundary);
                        // This and the check below throw System.InvalidOperationException, which
                        // the Revit-exception handler below does not catch, so either one aborts
                        // the whole capture.
                        if(boundary.Count>2048)throw new InvalidOperationException("The view crop exceeds the publication geometry limit.");
                        // Each region keeps its model boundary and the same boundary projected to
                        // 2D. Clipping later uses the projected one.
                        regions.Add(new PublicationRegion{Id="region-"+(cropIndex++).ToString(),Projection=projectionTransform,ToSheet=projection,ModelBoundary=boundary,
                            Boundary=boundary.Select(p=>projectionTransform.OfPoint(p)).Select(p=>new SheetPoint(p.X,p.Y)).ToList()});
                    }
                    if(regions.Count==0)throw new InvalidOperationException("The view has no supported paper projection.");
                    // The viewport-level matrix uses only the first region. Per-region matrices
                    // follow in "projection_regions".
                    viewport["model_to_sheet"]=Matrix(regions[0].ToSheet.Multiply(regions[0].Projection));
                    viewport["projection_regions"]=new Newtonsoft.Json.Linq.JArray(regions.Select(r=>new Newtonsoft.Json.Linq.JObject{
                        ["id"]=r.Id,["model_to_sheet"]=Matrix(r.ToSheet.Multiply(r.Projection)),
                        ["boundary_model"]=new Newtonsoft.Json.Linq.JArray(r.ModelBoundary.Select(p=>new Newtonsoft.Json.Linq.JArray(p.X,p.Y,p.Z)))}));
                }
                catch(Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    // Views whose projection Revit can't provide get a warning. Their annotations
                    // and elements are skipped entirely.
                    Warn(payload,view.Name+": positional model data is unavailable for this view type.");continue;
                }
                var hostPhase=PhaseKey(doc,view);
                if(hostPhase==null)
                {
                    // Without an explicit phase, no model elements are read for this view.
                    // Annotations are still captured, with includeModel forced to false, so tags
                    // carry no element references.
                    Warn(payload,view.Name+": no explicit view phase; model elements were omitted.");
                    var noPhase=new PublicationSource{Document=doc,Model=hostModel,Occurrence="host",ToHost=Autodesk.Revit.DB.Transform.Identity};
                    CaptureAnnotations(view,vp.UniqueId,new List<PublicationSource>{noPhase},regions,false,all,queue,payload);continue;
                }
                viewport["phase_key"]=hostPhase;
                // The host source always comes first in the list, with an identity transform.
                // Linked sources follow in binding order.
                var hostSource=new PublicationSource{Document=doc,Model=hostModel,Occurrence="host",Phase=(Autodesk.Revit.DB.Phase)doc.GetElement(hostPhase),ToHost=Autodesk.Revit.DB.Transform.Identity};
                var sources=new List<PublicationSource>{hostSource};
                foreach(var binding in bindings)
                {
                    var link=doc.GetElement(binding.LinkUniqueId) as Autodesk.Revit.DB.RevitLinkInstance;var linked=link?.GetLinkDocument();
                    // An unloaded or missing link only adds a warning and is skipped. A link whose
                    // identity changed aborts the capture instead.
                    if(linked==null){Warn(payload,"A mapped linked model is unloaded: "+binding.LinkUniqueId);continue;}
                    if(PlumbingScanner.Identity(linked)!=binding.Identity)throw new InvalidOperationException("A linked model identity changed. Review source mappings before publishing.");
                    var type=doc.GetElement(link.GetTypeId()) as Autodesk.Revit.DB.RevitLinkType;
                    // A link with no resolvable phase is skipped with a warning, so its elements
                    // never appear in this viewport.
                    var phase=LinkedPhase(view,link,type,linked,hostSource.Phase);
                    if(phase==null){Warn(payload,view.Name+": no actual Revit phase mapping for "+link.Name);continue;}
                    sources.Add(new PublicationSource{Document=linked,Model=binding.ModelId,Occurrence=binding.OccurrenceKey,Phase=phase,
                        ToHost=link.GetTotalTransform(),Link=link});
                }
                // Records this viewport's view, sources and regions for ResolveContainingRooms.
                // Viewports that were skipped above are absent.
                spatialViews[vp.UniqueId]=new PublicationSpatialView{View=view,Sources=sources,Regions=regions};
                if(includeModel)
                foreach(var source in sources)
                {
                    // For linked sources, the three-argument collector returns linked elements
                    // visible in the host view, so elements come from the link document while view
                    // filtering comes from the host.
                    using(var collector=source.Link==null?new Autodesk.Revit.DB.FilteredElementCollector(doc,view.Id):new Autodesk.Revit.DB.FilteredElementCollector(doc,view.Id,source.Link.Id))
                    foreach(Autodesk.Revit.DB.Element e in collector.WherePasses(new Autodesk.Revit.DB.ElementMulticategoryFilter(ModelCategories.ToList())).WhereElementIsNotElementType())
                    {
                        cancellation.ThrowIfCancellationRequested();
                        // Geometry returns null when the element lands inside no region, and such
                        // elements are neither declared nor given an occurrence.
                        var geometry=Geometry(e,view,source,regions,payload);if(geometry==null)continue;
                        // Declare returns the existing record when the element was already
                        // declared, for example as off-sheet via a connection, so being visible
                        // here always clears "off_sheet".
                        Declare(e,source,all,queue)["off_sheet"]=false;
                        ((Newtonsoft.Json.Linq.JArray)payload["occurrences"]).Add(new Newtonsoft.Json.Linq.JObject{["element"]=source.Reference(e),["viewport_id"]=vp.UniqueId,["bbox"]=geometry["bbox"].DeepClone(),["geometry"]=geometry});
                    }
                }
                // Annotations get the full source list, so tags can resolve references into linked
                // documents.
                CaptureAnnotations(view,vp.UniqueId,sources,regions,includeModel,all,queue,payload);
            }
            CaptureSheetNotes(doc,sheet,payload);
            // The QC progress callback rethrows on cancellation, so a long QC run can be stopped
            // between updates.
            if(runQc)CaptureQc(doc,sheet,hostModel,projectId,all,queue,payload,publicationQc,update=>{cancellation.ThrowIfCancellationRequested();progress?.Invoke(update.Message);});
            // The network walk runs after viewports, annotations and QC have queued their
            // elements, so all of them are expanded. Rooms declared later by
            // ResolveContainingRooms are queued after the walk and are not expanded.
            if(includeModel){progress?.Invoke("Reading connected systems and rooms");CaptureNetwork(all,queue,payload,cancellation);ResolveContainingRooms(all,queue,spatialViews,payload,cancellation);}
            payload["elements"]=new Newtonsoft.Json.Linq.JArray(all.Values);
            // Without model capture, elements, occurrences and connections are emptied, and every
            // annotation's references are cleared, even though QC may have declared elements into
            // the dictionary.
            if(!includeModel){
                payload["elements"]=new Newtonsoft.Json.Linq.JArray();
                payload["occurrences"]=new Newtonsoft.Json.Linq.JArray();
                payload["connections"]=new Newtonsoft.Json.Linq.JArray();
                foreach(Newtonsoft.Json.Linq.JObject annotation in (Newtonsoft.Json.Linq.JArray)payload["annotations"])
                    annotation["element_refs"]=new Newtonsoft.Json.Linq.JArray();
            }
            progress?.Invoke("Exporting PDF");
            // The PDF is exported only after the payload is complete. A cancellation during export
            // is still honoured by the check that follows.
            Export(doc,sheet,pdfPath,progress,printSettings);cancellation.ThrowIfCancellationRequested();return payload;
        }
        private static Autodesk.Revit.DB.Phase LinkedPhase(Autodesk.Revit.DB.View view,Autodesk.Revit.DB.RevitLinkInstance link,Autodesk.Revit.DB.RevitLinkType type,Autodesk.Revit.DB.Document linked,Autodesk.Revit.DB.Phase hostPhase)
        {
            // A link override on the instance takes precedence over one on the link type. With
            // neither, visibility is treated as "ByHostView".
            using(var overrides=view.GetLinkOverrides(link.Id)??view.GetLinkOverrides(type.Id))
            {
                var visibility=overrides?.LinkVisibilityType.ToString()??"ByHostView";
                // The phase display type is consulted only for "Custom" visibility. For other
                // modes the visibility name stands in for it.
                var phaseDisplay=visibility=="Custom"?overrides.GetPhaseType().ToString():visibility;
                var source=PublicationPhaseSelection.Choose(visibility,phaseDisplay);
                if(source=="linked_view")
                {
                    // For a linked-view choice, the phase comes from the linked view's own phase
                    // parameter. A missing view or phase gives null.
                    var linkedView=linked.GetElement(overrides.LinkedViewId) as Autodesk.Revit.DB.View;
                    var key=linkedView==null?null:PhaseKey(linked,linkedView);
                    return key==null?null:linked.GetElement(key) as Autodesk.Revit.DB.Phase;
                }
                if(source=="explicit")return linked.GetElement(overrides.GetPhaseId()) as Autodesk.Revit.DB.Phase;
                // Otherwise the host view's phase goes through the link type's phase map. An
                // unmapped host phase gives null, which the caller reports as a warning.
                return type.GetPhaseMap().TryGetValue(hostPhase.Id,out var phaseId)?linked.GetElement(phaseId) as Autodesk.Revit.DB.Phase:null;
            }
        }
        static void Export(Autodesk.Revit.DB.Document doc,Autodesk.Revit.DB.ViewSheet sheet,string pdfPath,Action<string> progress,
            Newtonsoft.Json.Linq.JObject printSettings)
        {
            // Exports into a fresh, uniquely named folder beside the target file, so leftover PDFs
            // from other exports can't be mistaken for this one.
            var folder=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(pdfPath),"export-"+Guid.NewGuid().ToString("N"));System.IO.Directory.CreateDirectory(folder);
            try{
            using(var options=PublicationPdfSettings.ExportOptions(printSettings))
            if(!SheetPublicationSession.ExportWithoutModelChanges(doc,()=>doc.Export(folder,new List<Autodesk.Revit.DB.ElementId>{sheet.Id},options),progress))
                throw new InvalidOperationException("Revit could not export "+sheet.SheetNumber+". Review its printable title block and close any PDF export in progress.");
            var files=System.IO.Directory.GetFiles(folder,"*.pdf");
            // Exactly one PDF must appear. Zero or several files are an error.
            if(files.Length!=1)throw new InvalidOperationException("Revit did not produce exactly one PDF for "+sheet.SheetNumber+".");
            // The move passes false for overwrite, so it fails if a file already exists at
            // pdfPath.
            System.IO.File.Move(files[0],pdfPath,false);
            }finally{System.IO.Directory.Delete(folder,true);}
        }
        /// <summary>
        /// Writes a 4x4 row-major matrix with the basis vectors as columns and the origin as the
        /// last column. The identity transform becomes 1,0,0,0, 0,1,0,0, 0,0,1,0, 0,0,0,1.
        /// </summary>
        static Newtonsoft.Json.Linq.JArray Matrix(Autodesk.Revit.DB.Transform t)=>new Newtonsoft.Json.Linq.JArray(t.BasisX.X,t.BasisY.X,t.BasisZ.X,t.Origin.X,t.BasisX.Y,t.BasisY.Y,t.BasisZ.Y,t.Origin.Y,t.BasisX.Z,t.BasisY.Z,t.BasisZ.Z,t.Origin.Z,0,0,0,1);
        static List<Autodesk.Revit.DB.XYZ> Deduplicate(IEnumerable<Autodesk.Revit.DB.XYZ> points)
        {
            var values=new List<Autodesk.Revit.DB.XYZ>();
            // Drops a point lying within 1e-9 of the previous kept point. The sequence A, A, B, C,
            // A becomes A, B, C, A, and the next line then removes the closing A.
            foreach(var point in points)if(values.Count==0||point.DistanceTo(values[values.Count-1])>1e-9)values.Add(point);
            // A closing point that repeats the first is removed, so the boundary is stored as an
            // open ring.
            if(values.Count>1&&values[0].DistanceTo(values[values.Count-1])<1e-9)values.RemoveAt(values.Count-1);
            return values;
        }
        /// <summary>
        /// Holds at most 1,000 warnings and skips exact repeats, so a message raised once per
        /// viewport or per element appears only once.
        /// </summary>
        static void Warn(Newtonsoft.Json.Linq.JObject payload,string text){var warnings=(Newtonsoft.Json.Linq.JArray)payload["warnings"];if(warnings.Count<1000&&!warnings.Values<string>().Contains(text))warnings.Add(Text(text,1000));}
        static string Category(Autodesk.Revit.DB.Element e)
        {
            // A null category reads as 0 and maps to "other". Flex ducts and flex pipes share the
            // labels of rigid ducts and pipes.
            switch((Autodesk.Revit.DB.BuiltInCategory)(e.Category?.Id.Value??0)){
                case Autodesk.Revit.DB.BuiltInCategory.OST_DuctTerminal:return "air_terminal";
                case Autodesk.Revit.DB.BuiltInCategory.OST_DuctCurves:
                case Autodesk.Revit.DB.BuiltInCategory.OST_FlexDuctCurves:return "duct";
                case Autodesk.Revit.DB.BuiltInCategory.OST_DuctFitting:return "duct_fitting";
                case Autodesk.Revit.DB.BuiltInCategory.OST_DuctAccessory:return "duct_accessory";
                case Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves:
                case Autodesk.Revit.DB.BuiltInCategory.OST_FlexPipeCurves:return "pipe";
                case Autodesk.Revit.DB.BuiltInCategory.OST_PipeFitting:return "pipe_fitting";
                case Autodesk.Revit.DB.BuiltInCategory.OST_PipeAccessory:return "pipe_accessory";
                case Autodesk.Revit.DB.BuiltInCategory.OST_MechanicalEquipment:return "equipment";
                case Autodesk.Revit.DB.BuiltInCategory.OST_MEPSpaces:return "space";
                case Autodesk.Revit.DB.BuiltInCategory.OST_Rooms:return "room";
                default:return "other";
            }
        }
        static Newtonsoft.Json.Linq.JObject Declare(Autodesk.Revit.DB.Element element,PublicationSource source,Dictionary<string,Newtonsoft.Json.Linq.JObject> all,Queue<(Autodesk.Revit.DB.Element,PublicationSource)> queue)
        {
            // The source key identifies an element within its model and occurrence. A repeat
            // declaration returns the first record untouched, so later sources or phases for the
            // same key are ignored.
            var reference=source.Reference(element);var sourceKey=SheetPublicationPacket.SourceKey(reference);
            if(all.TryGetValue(sourceKey,out var declared))return declared;
            if(all.Count>=MaxElements)throw new InvalidOperationException("This sheet's network exceeds 50,000 source elements. Publish a smaller sheet selection or isolate the model view.");
            var fixture=element as Autodesk.Revit.DB.FamilyInstance;
            var type=source.Document.GetElement(element.GetTypeId()) as Autodesk.Revit.DB.ElementType;
            var properties=new Newtonsoft.Json.Linq.JObject();
            // Reads flow, size and length values. The diameter parameter depends on category:
            // pipes use the pipe diameter and everything else the curve diameter.
            foreach(var item in new[]{("flow_cfm","RBS_DUCT_FLOW_PARAM"),("flow_gpm","RBS_PIPE_FLOW_PARAM"),("width_in","RBS_CURVE_WIDTH_PARAM"),("height_in","RBS_CURVE_HEIGHT_PARAM"),("diameter_in",Category(element)=="pipe"?"RBS_PIPE_DIAMETER_PARAM":"RBS_CURVE_DIAMETER_PARAM"),("length_ft","CURVE_ELEM_LENGTH")})
                if(Number(element,item.Item2) is double value){
                    // Flows and "_in" sizes are converted from internal units, and length stays in
                    // feet. An internal width of 0.5 ft gives 6 inches, and an internal duct flow
                    // of 1 cubic foot per second gives 60 cfm.
                    value=item.Item1=="flow_cfm"?Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(value,Autodesk.Revit.DB.UnitTypeId.CubicFeetPerMinute):
                        item.Item1=="flow_gpm"?Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(value,Autodesk.Revit.DB.UnitTypeId.UsGallonsPerMinute):
                        item.Item1.EndsWith("_in")?Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(value,Autodesk.Revit.DB.UnitTypeId.Inches):value;
                    // Converted values outside 0 to 1e8 are left out instead of being clamped.
                    if(double.IsFinite(value)&&value>=0&&value<=1e8)properties[item.Item1]=value;}
            properties["size"]=Text(Param(element,Autodesk.Revit.DB.BuiltInParameter.RBS_CALCULATED_SIZE),255);
            var ports=new Newtonsoft.Json.Linq.JArray();
            foreach(var connector in PhysicalConnectors(element))
            {
                // Ports use the same physical connectors the network walk follows, so port ids
                // match the connector ids in edges.
                var port=new Newtonsoft.Json.Linq.JObject{["id"]=connector.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),["domain"]=Domain(connector),["direction"]=Direction(connector),["connected"]=connector.IsConnected};
                var piping=connector.Domain==Autodesk.Revit.DB.Domain.DomainPiping;
                // Connectors whose flow Revit won't report throw the Revit
                // InvalidOperationException, and the port is then kept without a flow value.
                try{var flow=Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(connector.Flow,piping?Autodesk.Revit.DB.UnitTypeId.UsGallonsPerMinute:Autodesk.Revit.DB.UnitTypeId.CubicFeetPerMinute);
                    if(double.IsFinite(flow)&&flow>=0&&flow<=1e8)port[piping?"flow_gpm":"flow_cfm"]=flow;}
                catch(Autodesk.Revit.Exceptions.InvalidOperationException){}
                // Only piping ports record their system key and name.
                if(piping)try{if(connector.MEPSystem is Autodesk.Revit.DB.MEPSystem s){port["system_key"]=Text(s.UniqueId,255);port["system_name"]=Text(s.Name,255);}}
                    catch(Autodesk.Revit.Exceptions.InvalidOperationException){}
                ports.Add(port);
            }
            PublicationConnectorFlows.CompleteAirflow(properties,ports);
            declared=new Newtonsoft.Json.Linq.JObject{["source"]=reference,["element_id"]=element.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["category"]=Category(element),["category_name"]=Text(element.Category?.Name,255),["family"]=Text(type?.FamilyName),
                ["type"]=Text(type?.Name),["mark"]=Text(Param(element,Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_MARK),255),["name"]=Text(element.Name),
                ["system_name"]=Param(element,Autodesk.Revit.DB.BuiltInParameter.RBS_SYSTEM_NAME_PARAM),
                ["system_classification"]=Text(Param(element,Autodesk.Revit.DB.BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM) is {Length:>0} duct?duct:Param(element,Autodesk.Revit.DB.BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM),255),
                ["level"]=Text(source.Document.GetElement(element.LevelId)?.Name,255),
                ["phase_name"]=Text(source.Phase.Name,255),["space_ref"]=null,["properties"]=properties,
                ["ports"]=ports,["off_sheet"]=true};
            // The record is stored and queued before the space is declared below, so an element
            // reached again during that recursion returns the stored record instead of looping.
            all[sourceKey]=declared;queue.Enqueue((element,source));
            // Rooms and spaces also record number, name and three shared airflow parameters looked
            // up by name.
            if(element is Autodesk.Revit.DB.SpatialElement room)
            {
                properties["room_number"]=Text(room.Number,100);
                properties["room_name"]=Text(room.Name,500);
                foreach(var airflow in new[]{("vp_supply_airflow_cfm","VP_Supply_Airflow_CFM"),
                    ("vp_return_airflow_cfm","VP_Return_Airflow_CFM"),("vp_exhaust_airflow_cfm","VP_Exhaust_Airflow_CFM")})
                {
                    var parameter=element.LookupParameter(airflow.Item2);
                    if(parameter?.HasValue==true&&parameter.StorageType==Autodesk.Revit.DB.StorageType.Double)
                    {
                        var value=parameter.AsDouble();
                        // A value whose data type is airflow is converted to cfm. Other double
                        // values are kept exactly as read.
                        if(parameter.Definition.GetDataType()==Autodesk.Revit.DB.SpecTypeId.AirFlow)
                            value=Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(value,Autodesk.Revit.DB.UnitTypeId.CubicFeetPerMinute);
                        if(double.IsFinite(value)&&value>=0)properties[airflow.Item1]=value;
                    }
                }
            }
            // A family instance's space in the source phase is declared with the same source, and
            // its reference becomes "space_ref". ResolveContainingRooms then skips that element.
            if(fixture?.get_Space(source.Phase) is Autodesk.Revit.DB.Mechanical.Space space)
            {
                declared["space_ref"]=source.Reference(space);Declare(space,source,all,queue);
            }
            return declared;
        }
        static Newtonsoft.Json.Linq.JArray P(SheetPoint p)=>new Newtonsoft.Json.Linq.JArray(p.X,p.Y);
        static Newtonsoft.Json.Linq.JArray RawBounds(IEnumerable<SheetPoint> points)
        {
            // An empty point set gives null, which is how Geometry reports that nothing landed in
            // a region.
            var v=points.ToArray();if(v.Length==0)return null;
            var e=1e-10;
            // The box is padded by 1e-10 on each side. Points (1,2) and (3,0) give [1-e, 0-e, 3+e,
            // 2+e].
            return new Newtonsoft.Json.Linq.JArray(v.Min(p=>p.X)-e,v.Min(p=>p.Y)-e,v.Max(p=>p.X)+e,v.Max(p=>p.Y)+e);
        }
        static IEnumerable<Autodesk.Revit.DB.XYZ> BoxCorners(Autodesk.Revit.DB.BoundingBoxXYZ box)
        {for(int i=0;i<8;i++)yield return box.Transform.OfPoint(new Autodesk.Revit.DB.XYZ((i&1)==0?box.Min.X:box.Max.X,(i&2)==0?box.Min.Y:box.Max.Y,(i&4)==0?box.Min.Z:box.Max.Z));}
        static SheetPoint Sheet(PublicationRegion region,SheetPoint projected)
        {var p=region.ToSheet.OfPoint(new Autodesk.Revit.DB.XYZ(projected.X,projected.Y,0));return new SheetPoint(p.X,p.Y);}
        static List<SheetPoint> Project(PublicationRegion region,PublicationSource source,IEnumerable<Autodesk.Revit.DB.XYZ> points)
            =>points.Select(p=>region.Projection.OfPoint(source.ToHost.OfPoint(p)))
                .Select(p=>new SheetPoint(p.X,p.Y)).ToList();
        static Newtonsoft.Json.Linq.JObject Geometry(Autodesk.Revit.DB.Element element,Autodesk.Revit.DB.View view,PublicationSource source,
            List<PublicationRegion> regions,Newtonsoft.Json.Linq.JObject payload)
        {
            var fragments=new Newtonsoft.Json.Linq.JArray();var points=new List<SheetPoint>();
            var curveBoundaries=new List<IList<Autodesk.Revit.DB.XYZ>>();var outlinePoints=new List<Autodesk.Revit.DB.XYZ>();
            // Rooms and spaces use their tessellated boundary loops, curve-based elements use
            // their location curve, and every other element falls back to its bounding box
            // corners.
            if(element is Autodesk.Revit.DB.SpatialElement spatial)
            {
                var segments=spatial.GetBoundarySegments(new Autodesk.Revit.DB.SpatialElementBoundaryOptions());
                if(segments!=null)foreach(var loop in segments)foreach(var s in loop)curveBoundaries.Add(s.GetCurve().Tessellate());
            }
            else if(element.Location is Autodesk.Revit.DB.LocationCurve location)curveBoundaries.Add(location.Curve.Tessellate());
            else
            {
                // Host elements use the view-specific bounding box. Linked elements pass null and
                // get their model box in link coordinates, which ToHost later moves into the host.
                var box=element.get_BoundingBox(source.Link==null?view:null);
                if(box!=null)outlinePoints=BoxCorners(box).ToList();
            }
            foreach(var region in regions)
            {
                var fragmentPoints=new List<SheetPoint>();
                var segments=new Newtonsoft.Json.Linq.JArray();
                foreach(var boundary in curveBoundaries)
                {
                    var projectedPath=Project(region,source,boundary);
                    // Each consecutive pair of path points is clipped against the region boundary
                    // in projection space, and only the clipped pieces are mapped onto the sheet.
                    for(int i=1;i<projectedPath.Count;i++)foreach(var clipped in SheetPublicationMath.ClipSegment(projectedPath[i-1],projectedPath[i],region.Boundary))
                    {
                        var a=Sheet(region,clipped.Item1);var b=Sheet(region,clipped.Item2);
                        segments.Add(new Newtonsoft.Json.Linq.JArray(P(a),P(b)));fragmentPoints.Add(a);fragmentPoints.Add(b);
                    }
                }
                var outlines=new Newtonsoft.Json.Linq.JArray();
                if(outlinePoints.Count>0)
                    foreach(var polygon in SheetPublicationMath.ClipPolygon(SheetPublicationMath.Hull(Project(region,source,outlinePoints)),region.Boundary))
                    {
                        var projected=polygon.Select(p=>Sheet(region,p)).ToArray();
                        if(projected.Length>256)throw new InvalidOperationException("An element outline exceeds the publication point limit.");
                        outlines.Add(new Newtonsoft.Json.Linq.JArray(projected.Select(P)));
                        fragmentPoints.AddRange(projected);
                    }
                // A region the element never touches adds no fragment. If no region adds one,
                // Geometry returns null.
                if(fragmentPoints.Count==0)continue;
                // Limits per fragment: 256 segments, 128 outline polygons, and 256 points per
                // polygon. Any excess aborts the capture.
                if(segments.Count>256||outlines.Count>128)
                    throw new InvalidOperationException("An element's visible boundary exceeds the publication geometry limit.");
                var fragment=new Newtonsoft.Json.Linq.JObject{["region_id"]=region.Id,["bbox"]=RawBounds(fragmentPoints),
                    ["source_to_sheet"]=Matrix(region.ToSheet.Multiply(region.Projection).Multiply(source.ToHost))};
                if(segments.Count>0)fragment["segments"]=segments;
                if(outlines.Count>0)fragment["outlines"]=outlines;
                fragments.Add(fragment);
                points.AddRange(fragmentPoints);
            }
            if(fragments.Count==0)return null;
            // The overall box covers all fragments, and "source_to_host" keeps the link transform
            // on its own.
            return new Newtonsoft.Json.Linq.JObject{["fragments"]=fragments,["source_to_host"]=Matrix(source.ToHost),["bbox"]=RawBounds(points)};
        }
        static void CaptureAnnotations(Autodesk.Revit.DB.View view,string viewport,List<PublicationSource> sources,
            List<PublicationRegion> regions,bool includeModel,Dictionary<string,Newtonsoft.Json.Linq.JObject> elements,
            Queue<(Autodesk.Revit.DB.Element,PublicationSource)> queue,Newtonsoft.Json.Linq.JObject payload)
        {
            foreach(var source in sources)
            using(var collector=source.Link==null?new Autodesk.Revit.DB.FilteredElementCollector(source.Document,view.Id):new Autodesk.Revit.DB.FilteredElementCollector(view.Document,view.Id,source.Link.Id))
            foreach(var element in collector.WherePasses(new Autodesk.Revit.DB.LogicalOrFilter(
                new Autodesk.Revit.DB.ElementClassFilter(typeof(Autodesk.Revit.DB.IndependentTag)),
                new Autodesk.Revit.DB.ElementClassFilter(typeof(Autodesk.Revit.DB.TextNote)))).WhereElementIsNotElementType())
            {
                string text=element is Autodesk.Revit.DB.TextNote textNote?textNote.Text:
                    (element as Autodesk.Revit.DB.IndependentTag)?.TagText;
                // Annotations with empty or whitespace text are skipped entirely, including their
                // element references.
                if(string.IsNullOrWhiteSpace(text))continue;
                var refs=new Newtonsoft.Json.Linq.JArray();
                // Tag references are resolved only while model capture is on. Each reference is
                // declared and listed, up to 100 per tag.
                if(includeModel&&element is Autodesk.Revit.DB.IndependentTag tag)
                    foreach(Autodesk.Revit.DB.LinkElementId linked in tag.GetTaggedElementIds())
                    {
                        var owner=source;Autodesk.Revit.DB.Element target=null;
                        if(linked.LinkInstanceId!=Autodesk.Revit.DB.ElementId.InvalidElementId)
                        {
                            // Link references live on the instance in the owning
                            // view, while their element IDs belong to the
                            // referenced document.
                            var instance=view.Document.GetElement(linked.LinkInstanceId) as Autodesk.Revit.DB.RevitLinkInstance;
                            // The owning source is found by the link instance's UniqueId. A link
                            // absent from the source list leaves owner null and the reference is
                            // dropped.
                            owner=sources.FirstOrDefault(s=>s.Link?.UniqueId==instance?.UniqueId);
                            target=owner?.Document.GetElement(linked.LinkedElementId);
                        }else target=source.Document.GetElement(linked.HostElementId);
                        if(target!=null&&owner!=null){var declared=Declare(target,owner,elements,queue);if(refs.Count<100)refs.Add(declared["source"].DeepClone());}
                    }
                foreach(var region in regions)
                {
                    List<SheetPoint> projected;SheetPoint? anchor=null;
                    if(element is Autodesk.Revit.DB.TextNote note)
                    {
                        var ownerView=source.Document.GetElement(note.OwnerViewId) as Autodesk.Revit.DB.View;
                        // Text notes without an owner view can't be sized, and this aborts the
                        // capture.
                        if(ownerView==null)throw new InvalidOperationException("A visible text note has no source view for paper-size conversion.");
                        // Text width and height are paper sizes; the owner view
                        // scale converts them to model size.
                        var scale=ownerView.Scale;
                        // The text box corner is shifted left by half the width for centered text
                        // and by the full width for right-aligned text. With a paper width of 0.1
                        // ft at scale 48, the box spans 4.8 ft and centered text starts 2.4 ft
                        // before Coord.
                        var anchorOffset=note.HorizontalAlignment==Autodesk.Revit.DB.HorizontalTextAlignment.Center?-.5:
                            note.HorizontalAlignment==Autodesk.Revit.DB.HorizontalTextAlignment.Right?-1:0;
                        var origin=note.Coord+note.BaseDirection.Multiply(note.Width*scale*anchorOffset);
                        var model=new[]{origin,origin+note.BaseDirection.Multiply(note.Width*scale),
                            origin+note.BaseDirection.Multiply(note.Width*scale)-note.UpDirection.Multiply(note.Height*scale),
                            origin-note.UpDirection.Multiply(note.Height*scale)};
                        var modelOrigin=Project(region,source,new[]{note.Coord})[0];
                        // When a view has several regions, the note goes only to the regions that
                        // contain its projected insertion point. With a single region, every note
                        // is kept.
                        if(regions.Count>1&&region.Boundary.Count>0&&!SheetPublicationMath.Contains(region.Boundary,modelOrigin))continue;
                        projected=Project(region,source,model);
                    }
                    else
                    {
                        var hostTag=(Autodesk.Revit.DB.IndependentTag)element;
                        // A tag is placed by its head position, which also picks its region when
                        // the view has several.
                        var hostHead=region.Projection.OfPoint(source.ToHost.OfPoint(hostTag.TagHeadPosition));
                        anchor=new SheetPoint(hostHead.X,hostHead.Y);
                        if(regions.Count>1&&region.Boundary.Count>0&&!SheetPublicationMath.Contains(region.Boundary,anchor.Value))continue;
                        var owner=source.Document.GetElement(element.OwnerViewId) as Autodesk.Revit.DB.View;
                        // Use the owner view only for a linked tag;
                        // host-owned tags keep the viewport context.
                        var box=element.get_BoundingBox(source.Link==null?view:owner);
                        if(box==null)continue;
                        // The tag box corners are projected and reduced to a hull, and the hull
                        // drives the bounding box.
                        projected=SheetPublicationMath.Hull(Project(region,source,BoxCorners(box))).ToList();
                    }
                    // Shapes with fewer than three points, such as a box that collapsed in
                    // projection, are skipped.
                    if(projected.Count<3)continue;
                    var sheet=projected.Select(p=>Sheet(region,p)).ToArray();
                    // Linked annotations get a composite id that includes the link instance id, so
                    // the same linked tag seen through two link instances stays distinct.
                    var uid=source.Link==null?element.UniqueId:"linked:"+element.UniqueId+":"+source.Link.Id.Value;
                    var annotation=new Newtonsoft.Json.Linq.JObject{["unique_id"]=Text(uid,255),["viewport_id"]=viewport,
                        ["region_id"]=region.Id,["kind"]=(element is Autodesk.Revit.DB.TextNote?"text":"tag"),
                        ["text"]=Text(text,20000),["bbox"]=RawBounds(sheet),["element_refs"]=refs.DeepClone(),["position_method"]=anchor.HasValue?"tag_head":"text_box"};
                    if(anchor.HasValue)annotation["alignment_anchor"]=P(Sheet(region,anchor.Value));
                    ((Newtonsoft.Json.Linq.JArray)payload["annotations"]).Add(annotation);
                }
            }
        }
        static void CaptureSheetNotes(Autodesk.Revit.DB.Document doc,Autodesk.Revit.DB.ViewSheet sheet,Newtonsoft.Json.Linq.JObject payload)
        {
            // Sheet-level notes are already in sheet feet at a 1:1 scale, so no view scale or
            // region projection is applied.
            foreach(Autodesk.Revit.DB.TextNote note in new Autodesk.Revit.DB.FilteredElementCollector(doc,sheet.Id).OfClass(typeof(Autodesk.Revit.DB.TextNote)))
            {
                if(string.IsNullOrWhiteSpace(note.Text))continue;
                var anchorOffset=note.HorizontalAlignment==Autodesk.Revit.DB.HorizontalTextAlignment.Center?-.5:
                    note.HorizontalAlignment==Autodesk.Revit.DB.HorizontalTextAlignment.Right?-1:0;
                var origin=note.Coord+note.BaseDirection.Multiply(note.Width*anchorOffset);
                var points=new[]{origin,origin+note.BaseDirection.Multiply(note.Width),
                    origin+note.BaseDirection.Multiply(note.Width)-note.UpDirection.Multiply(note.Height),
                    origin-note.UpDirection.Multiply(note.Height)};
                ((Newtonsoft.Json.Linq.JArray)payload["annotations"]).Add(new Newtonsoft.Json.Linq.JObject{
                    ["unique_id"]=note.UniqueId,["viewport_id"]="sheet",["kind"]="text",
                    ["text"]=Text(note.Text,20000),["bbox"]=RawBounds(points.Select(p=>new SheetPoint(p.X,p.Y))),
                    ["element_refs"]=new Newtonsoft.Json.Linq.JArray(),["position_method"]="text_box"});
            }
        }
        static List<Autodesk.Revit.DB.Connector> PhysicalConnectors(Autodesk.Revit.DB.Element element)
        {
            // Connectors come from an MEP curve's manager or from a family instance's MEP model.
            // Elements with neither return an empty list.
            var set=(element as Autodesk.Revit.DB.MEPCurve)?.ConnectorManager?.Connectors??(element as Autodesk.Revit.DB.FamilyInstance)?.MEPModel?.ConnectorManager?.Connectors;
            // Reference and logical connectors are excluded, along with any domain other than HVAC
            // or piping.
            return set==null?new List<Autodesk.Revit.DB.Connector>():set.Cast<Autodesk.Revit.DB.Connector>().Where(c=>c.ConnectorType!=Autodesk.Revit.DB.ConnectorType.Reference&&c.ConnectorType!=Autodesk.Revit.DB.ConnectorType.Logical&&
                (c.Domain==Autodesk.Revit.DB.Domain.DomainHvac||c.Domain==Autodesk.Revit.DB.Domain.DomainPiping)).ToList();
        }
        static string Domain(Autodesk.Revit.DB.Connector c)=>c.Domain==Autodesk.Revit.DB.Domain.DomainHvac?"hvac":c.Domain==Autodesk.Revit.DB.Domain.DomainPiping?"piping":"other";
        static string Direction(Autodesk.Revit.DB.Connector c)
        {
            // Connectors that can't report a direction throw the Revit InvalidOperationException,
            // which is treated as "unknown".
            try{return c.Direction==Autodesk.Revit.DB.FlowDirectionType.In?"in":c.Direction==Autodesk.Revit.DB.FlowDirectionType.Out?"out":
                    c.Direction==Autodesk.Revit.DB.FlowDirectionType.Bidirectional?"both":"unknown";}
            catch(Autodesk.Revit.Exceptions.InvalidOperationException){return "unknown";}
        }
        static string EdgeDirection(Autodesk.Revit.DB.Connector from,Autodesk.Revit.DB.Connector to)
        {
            var fromDirection=Direction(from);var toDirection=Direction(to);
            // An out connector meeting an in connector flows from the first to the second. Out
            // meeting out, in meeting in, or any unknown side gives "unknown".
            if(fromDirection=="out"&&toDirection=="in")return "from_to";
            if(fromDirection=="in"&&toDirection=="out")return "to_from";
            if(fromDirection=="both"&&toDirection=="both")return "both";
            return "unknown";
        }
        static void CaptureNetwork(Dictionary<string,Newtonsoft.Json.Linq.JObject> elements,
            Queue<(Autodesk.Revit.DB.Element,PublicationSource)> queue,
            Newtonsoft.Json.Linq.JObject payload,CancellationToken cancellation)
        {
            var seen=new HashSet<string>(StringComparer.Ordinal);var edges=(Newtonsoft.Json.Linq.JArray)payload["connections"];
            int visited=0;
            // Breadth-first walk over the shared queue. Each newly declared neighbour is queued by
            // Declare, so the walk keeps going until no new elements appear or MaxElements is hit.
            while(queue.Count>0)
            {
                cancellation.ThrowIfCancellationRequested();
                var item=queue.Dequeue();visited++;
                foreach(var connector in PhysicalConnectors(item.Item1))
                {
                    if(!connector.IsConnected)continue;
                    foreach(Autodesk.Revit.DB.Connector other in connector.AllRefs)
                    {
                        // Skips connectors owned by the same element, reference or logical
                        // connectors, connectors in another domain, and owners that are neither
                        // MEP curves nor family instances.
                        if(other.Owner==null||other.Owner.Id==item.Item1.Id||other.ConnectorType==Autodesk.Revit.DB.ConnectorType.Reference||other.ConnectorType==Autodesk.Revit.DB.ConnectorType.Logical||other.Domain!=connector.Domain||
                            (!(other.Owner is Autodesk.Revit.DB.MEPCurve)&&!(other.Owner is Autodesk.Revit.DB.FamilyInstance)))continue;
                        // A neighbour is declared with the current element's source, so a
                        // connection never crosses from one model occurrence into another.
                        var target=Declare(other.Owner,item.Item2,elements,queue);
                        var a=item.Item2.Reference(item.Item1);var b=(Newtonsoft.Json.Linq.JObject)target["source"];
                        var aKey=SheetPublicationPacket.SourceKey(a)+":"+connector.Id;
                        var bKey=SheetPublicationPacket.SourceKey(b)+":"+other.Id;
                        // The two connector keys are ordered before joining, so one physical
                        // connection found from both ends produces a single edge.
                        var edgeKey=string.CompareOrdinal(aKey,bKey)<0?aKey+"\u001e"+bKey:bKey+"\u001e"+aKey;
                        if(!seen.Add(edgeKey))continue;
                        if(edges.Count>=MaxConnections)throw new InvalidOperationException("The sheet network exceeds 100,000 physical connections.");
                        edges.Add(new Newtonsoft.Json.Linq.JObject{["from"]=a,["from_connector"]=connector.Id.ToString(),["to"]=b.DeepClone(),
                            ["to_connector"]=other.Id.ToString(),["domain"]=Domain(connector),["direction"]=EdgeDirection(connector,other)});
                    }
                }
            }
        }
        static void CaptureQc(Autodesk.Revit.DB.Document doc,Autodesk.Revit.DB.ViewSheet sheet,int model,int project,
            Dictionary<string,Newtonsoft.Json.Linq.JObject> elements,Queue<(Autodesk.Revit.DB.Element,PublicationSource)> queue,
            Newtonsoft.Json.Linq.JObject payload,QcEngine publicationQc=null,Action<QcProgressUpdate> progress=null)
        {
            QcRunResult run;
            // A supplied engine runs the sheet directly. Otherwise the project's stored settings
            // are loaded and limited to this sheet alone.
            if(publicationQc!=null)run=publicationQc.RunPublicationSheet("Publication "+sheet.SheetNumber,sheet.Id.Value,progress);
            else
            {
                var settings=QcSettingsStore.LoadProjectSettings(project);
                settings.SelectedSheetIds=new List<long>{sheet.Id.Value};
                run=new QcEngine(doc,settings).Run("Publication "+sheet.SheetNumber,progress);
            }
            var checks=new Newtonsoft.Json.Linq.JArray(run.Checks.Select(c=>new Newtonsoft.Json.Linq.JObject{["check_id"]=Text(c.CheckId,100),
                ["check_name"]=Text(c.CheckName,300),["phase"]=Text(c.Phase,100),["passed"]=c.Passed,["not_configured"]=c.NotConfigured,["issue_count"]=c.IssueCount,
                ["notes"]=Text(c.Notes,4000)}));
            var issues=new Newtonsoft.Json.Linq.JArray();
            foreach(var issue in run.Issues)
            {
                // An issue is linked to a host element only when both the element and its view's
                // phase resolve. Otherwise "element" is null.
                var element=string.IsNullOrEmpty(issue.ElementUniqueId)?null:doc.GetElement(issue.ElementUniqueId);
                var viewId=issue.Metadata.TryGetValue("view_unique_id",out var viewIdentity)?viewIdentity?.ToString()??"":"";
                var sheetId=issue.Metadata.TryGetValue("sheet_unique_id",out var sheetIdentity)?sheetIdentity?.ToString()??"":"";
                var view=string.IsNullOrWhiteSpace(viewId)?null:doc.GetElement(viewId) as Autodesk.Revit.DB.View;
                var phase=view==null?null:PhaseKey(doc,view);
                Newtonsoft.Json.Linq.JObject source=null;
                if(element!=null&&phase!=null){
                    var publicationSource=new PublicationSource{Document=doc,Model=model,Occurrence="host",
                        Phase=(Autodesk.Revit.DB.Phase)doc.GetElement(phase),ToHost=Autodesk.Revit.DB.Transform.Identity};
                    source=(Newtonsoft.Json.Linq.JObject)Declare(element,publicationSource,elements,queue)["source"].DeepClone();
                }
                issues.Add(new Newtonsoft.Json.Linq.JObject{["check_id"]=Text(issue.CheckId,100),["check_name"]=Text(issue.CheckName,300),
                    ["phase"]=Text(issue.Phase,100),
                    ["severity"]=new[]{"error","warning","info"}.Contains(issue.Severity)?issue.Severity:"error",
                    ["message"]=Text(issue.Message,20000),["recommendation"]=Text(issue.Recommendation,20000),
                    ["sheet_unique_id"]=sheetId,["view_unique_id"]=viewId,["source_unique_id"]=Text(issue.ElementUniqueId,255),
                    ["element"]=source,["metadata"]=Newtonsoft.Json.Linq.JObject.FromObject(issue.Metadata)});
            }
            // The status is "partial" when some check is not configured for a reason other than
            // being disabled in settings.
            payload["qc"]=new Newtonsoft.Json.Linq.JObject{["status"]=run.Checks.Any(c=>c.NotConfigured&&c.Notes!="Disabled in settings")?"partial":"complete",["checks"]=checks,["issues"]=issues};
        }
        /// <summary>
        /// Joins model, occurrence and phase with a unit separator. The overload below builds the
        /// same string from a serialized reference, so a declared element can be matched back to
        /// its capture source.
        /// </summary>
        static string ContextKey(PublicationSource source)=>
            source.Model+"\u001f"+source.Occurrence+"\u001f"+source.Phase.UniqueId;
        static string ContextKey(Newtonsoft.Json.Linq.JToken source)=>
            source["model_id"]+"\u001f"+source["occurrence_key"]+"\u001f"+source["phase_key"];
        static void ResolveContainingRooms(Dictionary<string,Newtonsoft.Json.Linq.JObject> elements,
            Queue<(Autodesk.Revit.DB.Element,PublicationSource)> queue,
            Dictionary<string,PublicationSpatialView> views,Newtonsoft.Json.Linq.JObject payload,CancellationToken cancellation)
        {
            // One source per distinct context, taken from all spatial views. The first source seen
            // stands for each context.
            var contexts=views.Values.SelectMany(v=>v.Sources)
                .GroupBy(ContextKey).ToDictionary(g=>g.Key,g=>g.First(),StringComparer.Ordinal);
            var hasSpatialData=new Dictionary<string,bool>(StringComparer.Ordinal);
            var roomSources=new Dictionary<string,PublicationSource>(StringComparer.Ordinal);
            foreach(var target in elements.Values.ToArray())
            {
                cancellation.ThrowIfCancellationRequested();
                // Elements that already have a space reference, set through get_Space in Declare,
                // are left alone.
                if(target["space_ref"] is Newtonsoft.Json.Linq.JToken existing&&existing.Type==Newtonsoft.Json.Linq.JTokenType.Object)
                    continue;
                if(!new[]{"equipment","air_terminal"}.Contains((string)target["category"]))continue;
                var contextKey=ContextKey(target["source"]);
                if(!contexts.TryGetValue(contextKey,out var source))continue;
                // Each context is checked once for placed MEP spaces with area in its phase. When
                // it has any, the room fallback is skipped for all of its elements.
                if(!hasSpatialData.TryGetValue(contextKey,out bool hasSpaces))
                {
                    hasSpaces=new Autodesk.Revit.DB.FilteredElementCollector(source.Document)
                        .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_MEPSpaces).WhereElementIsNotElementType()
                        .OfType<Autodesk.Revit.DB.Mechanical.Space>().Any(s=>
                            s.Area>0&&s.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ROOM_PHASE)?.AsElementId()==source.Phase.Id);
                    hasSpatialData[contextKey]=hasSpaces;
                }
                if(hasSpaces)continue;
                var element=source.Document.GetElement((string)target["source"]["element_unique_id"]) as Autodesk.Revit.DB.FamilyInstance;
                // The spatial calculation point is preferred over the location point. Elements
                // with neither are skipped.
                var point=element?.HasSpatialElementCalculationPoint==true?element.GetSpatialElementCalculationPoint()
                    :(element?.Location as Autodesk.Revit.DB.LocationPoint)?.Point;
                if(point==null)continue;
                var hostPoint=source.ToHost.OfPoint(point);
                var rooms=new Dictionary<string,(Autodesk.Revit.DB.Architecture.Room Room,PublicationSource Source)>(StringComparer.Ordinal);
                // Looks in every source that shares a viewport with this context. The point is
                // moved through host coordinates into each source's document before asking for a
                // room.
                foreach(var context in views.Values.Where(v=>v.Sources.Any(s=>ContextKey(s)==contextKey)).SelectMany(v=>v.Sources).GroupBy(ContextKey).Select(g=>g.First()))
                {
                    var candidate=context.Document.GetRoomAtPoint(context.ToHost.Inverse.OfPoint(hostPoint),context.Phase);
                    if(candidate!=null&&candidate.Area>0)
                        rooms[SheetPublicationPacket.SourceKey(context.Reference(candidate))]=(candidate,context);
                }
                // A room is assigned only when exactly one room with area is found. Zero matches
                // is silent, while several raise a warning and leave the element unassigned.
                if(rooms.Count!=1)
                {
                    if(rooms.Count>1)
                        Warn(payload,"Ambiguous containing architectural Room for "+target["source"]["element_unique_id"]+"; review mapped occurrences and phases. No room association was inferred.");
                    continue;
                }
                var room=rooms.First();
                // The room is declared under the source where it was found, which can be a
                // different model from the element.
                var declared=Declare(room.Value.Room,room.Value.Source,elements,queue);
                target["space_ref"]=declared["source"].DeepClone();
                roomSources[room.Key]=room.Value.Source;
            }
            var occurrences=(Newtonsoft.Json.Linq.JArray)payload["occurrences"];
            // Records the element and viewport pairs already emitted, so a room drawn in a
            // viewport is added there at most once.
            var emitted=new HashSet<string>(occurrences.Select(o=>SheetPublicationPacket.SourceKey(o["element"])+"\u001e"+o["viewport_id"]),StringComparer.Ordinal);
            foreach(var occurrence in occurrences.ToArray())
            {
                var room=elements[SheetPublicationPacket.SourceKey(occurrence["element"])]["space_ref"] as Newtonsoft.Json.Linq.JObject;
                if(room==null)continue;
                var roomKey=SheetPublicationPacket.SourceKey(room);
                var viewportId=(string)occurrence["viewport_id"];
                // Only rooms resolved in this pass get geometry. Space references from get_Space
                // are not in roomSources and are skipped.
                if(!roomSources.TryGetValue(roomKey,out var roomSource)||
                    !views.TryGetValue(viewportId,out var view)||!emitted.Add(roomKey+"\u001e"+viewportId))continue;
                var element=roomSource.Document.GetElement((string)room["element_unique_id"]);
                // Room geometry is added only to viewports where a contained element appears, and
                // only when the room lands in one of that view's regions.
                if(Geometry(element,view.View,roomSource,view.Regions,payload) is Newtonsoft.Json.Linq.JObject geometry)
                {
                    elements[roomKey]["off_sheet"]=false;
                    occurrences.Add(new Newtonsoft.Json.Linq.JObject{["element"]=room.DeepClone(),
                        ["viewport_id"]=viewportId,["bbox"]=geometry["bbox"].DeepClone(),["geometry"]=geometry});
                }
            }
        }
    }
}
