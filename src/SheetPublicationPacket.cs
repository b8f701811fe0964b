/*
 * Turns a captured sheet packet into page-normalized geometry, using the single-page PDF published
 * for that sheet. Normalize reads the PDF frame through ReadFrame, maps boxes, outlines, segments,
 * positions and anchors into the unit page square, and clips them to it. It then removes
 * viewports, occurrences and annotations that end up off the page. Seal stores a digest of the
 * identifying fields, and Open recomputes that digest and rehashes each listed PDF and each
 * string-named model file. PDFs are capped at 64 MiB, and model payloads at 64 MiB expanded and 16
 * MiB compressed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;

namespace BrariVia;

public static class SheetPublicationPacket
{
    public const long MaxPdfBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Throws once the file exceeds MaxPdfBytes (67,108,864 bytes); a file of exactly that size
    /// passes.
    /// </summary>
    public static void ValidatePdfSize(string pdf)
    {
        if (new FileInfo(pdf).Length > MaxPdfBytes)
            throw new InvalidOperationException(
                "A published sheet PDF may not exceed 64 MiB. Reduce PDF quality or paper size and capture a new publication.");
    }

    public static readonly JObject Units = new()
    {
        ["length"] = "ft", ["size"] = "in", ["flow"] = "cfm", ["liquid_flow"] = "gpm",
        ["paper"] = "pt", ["geometry"] = "normalized_visible_page"
    };

    public static readonly JObject PdfOptions = new()
    {
        ["vector"] = true, ["zoom_percent"] = 100, ["centered"] = true,
        ["paper_from_sheet"] = true, ["hide_crop_boundaries"] = true,
        ["hide_scope_boxes"] = true, ["hide_reference_planes"] = true,
        ["hide_unreferenced_view_tags"] = true
    };

    /// <summary>
    /// Requires exactly one page and records the media and crop boxes in points as [left, bottom,
    /// right, top]. When print settings are given, CustomPaper is true for any paper_format other
    /// than "Default", including a missing one. ZoomPercent falls back to 100.
    /// </summary>
    public static SheetPdfFrame ReadFrame(string pdf, double[] outline, JObject printSettings = null)
    {
        ValidatePdfSize(pdf);
        using var document = PdfDocument.Open(pdf);
        if (document.NumberOfPages != 1)
            throw new InvalidOperationException("Publish one PDF page for each source sheet.");
        var page = document.GetPage(1);
        var media = page.MediaBox.Bounds;
        var crop = page.CropBox.Bounds;
        var frame = new SheetPdfFrame
        {
            SheetOutlineFeet = outline,
            MediaBoxPoints = [media.Left, media.Bottom, media.Right, media.Top],
            CropBoxPoints = [crop.Left, crop.Bottom, crop.Right, crop.Top],
            Rotation = page.Rotation.Value,
            CustomPaper = printSettings != null
                && (string)printSettings["paper_format"] != "Default",
            FitToPaper = (string)printSettings?["zoom_mode"] == "fit",
            ZoomPercent = (double?)printSettings?["zoom_percent"] ?? 100
        };
        frame.Validate();
        return frame;
    }

    public static JObject Normalize(JObject captured, string pdf, JObject printSettings = null)
    {
        // Works on a deep copy, so the caller's packet keeps its private outline field and raw
        // coordinates. The outline is dropped from the output but kept under coordinate_audit.
        var workingPacket = (JObject)captured.DeepClone();
        var outline = ((JArray)workingPacket["_sheet_outline_ft"]).Values<double>().ToArray();
        workingPacket.Remove("_sheet_outline_ft");
        var frame = ReadFrame(pdf, outline, printSettings);
        var sheet = (JObject)workingPacket["sheet"];
        sheet["width_points"] = frame.WidthPoints;
        sheet["height_points"] = frame.HeightPoints;
        sheet["rotation"] = frame.Rotation;
        workingPacket["schema_version"] = 1;
        workingPacket["units"] = Units.DeepClone();
        workingPacket["coordinate_audit"] = new JObject
        {
            ["sheet_outline_ft"] = new JArray(outline),
            ["media_box_points"] = new JArray(frame.MediaBoxPoints),
            ["crop_box_points"] = new JArray(frame.CropBoxPoints),
            ["paper_mapping"] = frame.PaperMapping,
            ["print_scale"] = frame.PrintScale
        };

        var viewports = (JArray)workingPacket["viewports"];
        var visible = new HashSet<string>(StringComparer.Ordinal);
        // Each loop iterates a ToArray snapshot because items are removed inside the loop.
        foreach (var viewport in viewports.OfType<JObject>().ToArray())
        {
            var bounds = Box(viewport["bounds"], frame);
            // A viewport whose box falls wholly outside the page is removed, and its ID stays out
            // of visible.
            if (bounds == null)
                viewport.Remove();
            else
            {
                viewport["bounds"] = bounds;
                visible.Add((string)viewport["unique_id"]);
            }
        }
        // Items whose viewport_id is "sheet" pass this filter regardless of the viewports.
        visible.Add("sheet");
        var occurrences = (JArray)workingPacket["occurrences"];
        foreach (var occurrence in occurrences.OfType<JObject>().ToArray())
        {
            if (!visible.Contains((string)occurrence["viewport_id"]))
            {
                occurrence.Remove();
                continue;
            }
            var geometry = (JObject)occurrence["geometry"];
            var fragments = geometry["fragments"] as JArray ?? [];
            foreach (var fragment in fragments.OfType<JObject>().ToArray())
            {
                NormalizeShape(fragment, frame);
                // A fragment left with no bbox had nothing on the page after clipping.
                if (fragment["bbox"] == null) fragment.Remove();
            }
            NormalizeShape(geometry, frame);
            var boxes = (geometry["fragments"] as JArray ?? [])
                .Select(f => f["bbox"]).Where(b => b != null).ToArray();
            // When fragments survive, the box is their union; for example, [0.1,0.2,0.3,0.4] and
            // [0.25,0.1,0.5,0.3] give [0.1,0.1,0.5,0.4]. Otherwise the geometry's own recomputed
            // box is used.
            var bounds = boxes.Length > 0 ? Union(boxes) : geometry["bbox"];
            // The box moves from the geometry to the occurrence, and an occurrence with no visible
            // box is removed.
            geometry.Remove("bbox");
            if (bounds == null) occurrence.Remove();
            else occurrence["bbox"] = bounds.DeepClone();
        }
        // An element is off_sheet when no remaining occurrence has the same source key, so this
        // must run after the occurrence filtering above.
        var renderedSources = new HashSet<string>(
            ((JArray)workingPacket["occurrences"]).Select(o => SourceKey(o["element"])),
            StringComparer.Ordinal);
        foreach (var element in (JArray)workingPacket["elements"])
            element["off_sheet"] = !renderedSources.Contains(SourceKey(element["source"]));

        var annotations = (JArray)workingPacket["annotations"];
        foreach (var annotation in annotations.OfType<JObject>().ToArray())
        {
            if (!visible.Contains((string)annotation["viewport_id"]))
            {
                annotation.Remove();
                continue;
            }
            var bounds = Box(annotation["bbox"], frame);
            if (bounds == null) { annotation.Remove(); continue; }
            annotation["bbox"] = bounds;
            // The anchor is not clipped: an anchor outside the page removes the whole annotation,
            // even when its box is visible.
            if (annotation["alignment_anchor"] is JArray anchor)
            {
                var point = frame.Normalize(
                    new SheetPoint((double)anchor[0], (double)anchor[1]));
                if (point.X < 0 || point.X > 1 || point.Y < 0 || point.Y > 1)
                    annotation.Remove();
                else annotation["alignment_anchor"] = Point(point);
            }
        }
        return workingPacket;
    }

    /// <summary>
    /// Clamps each coordinate to [0, 1]. Every caller here passes points that were clipped to the
    /// page or checked to lie on it.
    /// </summary>
    private static JArray Point(SheetPoint p) => new(Math.Clamp(p.X, 0, 1), Math.Clamp(p.Y, 0, 1));

    private static List<SheetPoint> Points(JToken token, SheetPdfFrame frame) =>
        token.Select(p => frame.Normalize(new SheetPoint((double)p[0], (double)p[1]))).ToList();

    /// <summary>
    /// Returns null for no points or for points wholly outside the unit square, and otherwise their
    /// clamped extent as [left, bottom, right, top]. A zero-width or zero-height extent is widened
    /// by 1e-7 on each side within [0, 1]. A vertical line at x = 0.5 spans 0.4999999 to 0.5000001,
    /// and one at x = 1 spans 0.9999999 to 1.
    /// </summary>
    private static JArray Bounds(IEnumerable<SheetPoint> points)
    {
        var all = points.ToArray();
        if (all.Length == 0) return null;
        var left = all.Min(p => p.X); var bottom = all.Min(p => p.Y);
        var right = all.Max(p => p.X); var top = all.Max(p => p.Y);
        if (right < 0 || top < 0 || left > 1 || bottom > 1) return null;
        left = Math.Clamp(left, 0, 1); bottom = Math.Clamp(bottom, 0, 1);
        right = Math.Clamp(right, 0, 1); top = Math.Clamp(top, 0, 1);
        if (right - left < 0.0000001) { left = Math.Max(0, left - 0.0000001); right = Math.Min(1, right + 0.0000001); }
        if (top - bottom < 0.0000001) { bottom = Math.Max(0, bottom - 0.0000001); top = Math.Min(1, top + 0.0000001); }
        if (!(right > left && top > bottom)) return null;
        return new JArray(left, bottom, right, top);
    }

    /// <summary>
    /// All four corners are mapped, not just two, so the min and max cover the box whatever
    /// orientation the frame's mapping gives it.
    /// </summary>
    private static JArray Box(JToken box, SheetPdfFrame frame)
    {
        if (box == null) return null;
        var left = (double)box[0]; var bottom = (double)box[1];
        var right = (double)box[2]; var top = (double)box[3];
        return Bounds([
            frame.Normalize(new(left, bottom)), frame.Normalize(new(left, top)),
            frame.Normalize(new(right, bottom)), frame.Normalize(new(right, top))]);
    }

    /// <summary>
    /// Boxes are [left, bottom, right, top]. The sequence is enumerated four times, so callers pass
    /// an array.
    /// </summary>
    private static JArray Union(IEnumerable<JToken> boxes) =>
        new(boxes.Min(b => (double)b[0]), boxes.Min(b => (double)b[1]),
            boxes.Max(b => (double)b[2]), boxes.Max(b => (double)b[3]));

    /// <summary>
    /// Rewrites a shape in place in page coordinates. The outline (used only with at least three
    /// points) and the outlines are clipped to the page square, each returned piece is stored under
    /// outlines, and segments are clipped the same way. A position is kept only if it lands on the
    /// page. The bbox is rebuilt from all kept points, or removed when none remain, which callers
    /// treat as not visible.
    /// </summary>
    private static void NormalizeShape(JObject shape, SheetPdfFrame frame)
    {
        var points = new List<SheetPoint>();
        var outlines = new JArray();
        var sourceOutlines = new List<JToken>();
        if (shape["outline"] is JArray o && o.Count >= 3) sourceOutlines.Add(o);
        if (shape["outlines"] is JArray many) sourceOutlines.AddRange(many);
        foreach (var sourceOutline in sourceOutlines)
        {
            foreach (var clipped in SheetPublicationMath.ClipPolygon(Points(sourceOutline, frame), Page))
            {
                outlines.Add(new JArray(clipped.Select(Point)));
                points.AddRange(clipped);
            }
        }
        shape.Remove("outline");
        shape.Remove("outlines");
        if (outlines.Count > 0) shape["outlines"] = outlines;

        var segments = new JArray();
        foreach (var raw in shape["segments"] as JArray ?? [])
        {
            // Each raw segment is read as its first two points.
            var ends = Points(raw, frame);
            foreach (var clipped in SheetPublicationMath.ClipSegment(ends[0], ends[1], Page))
            {
                segments.Add(new JArray(Point(clipped.Item1), Point(clipped.Item2)));
                points.Add(clipped.Item1); points.Add(clipped.Item2);
            }
        }
        shape.Remove("segments");
        if (segments.Count > 0) shape["segments"] = segments;

        if (shape["position"] is JArray position)
        {
            var point = frame.Normalize(new SheetPoint((double)position[0], (double)position[1]));
            if (point.X >= 0 && point.X <= 1 && point.Y >= 0 && point.Y <= 1)
            { shape["position"] = Point(point); points.Add(point); }
            else shape.Remove("position");
        }
        shape.Remove("bbox");
        if (Bounds(points) is { } bounds) shape["bbox"] = bounds;
    }

    /// <summary>
    /// Joins the four identity fields with U+001F as separator; string.Join treats a missing (null)
    /// field as empty.
    /// </summary>
    public static string SourceKey(JToken source) =>
        string.Join("\u001f", (string)source["model_id"], (string)source["element_unique_id"],
            (string)source["occurrence_key"], (string)source["phase_key"]);

    public static string Sha256(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public static void WriteJson(string path, JObject value)
    {
        // The text goes to a .pending file first and replaces path, overwriting it, only once
        // fully written. The output is compact UTF-8 without a byte-order mark.
        var partial = path + ".pending";
        File.WriteAllText(partial, value.ToString(Newtonsoft.Json.Formatting.None), new UTF8Encoding(false));
        File.Move(partial, path, true);
    }

    public static void WriteModel(string file, JObject payload)
    {
        var json = payload.ToString(Newtonsoft.Json.Formatting.None);
        // The expanded-size limit is checked before anything is written.
        if (Encoding.UTF8.GetByteCount(json) > 64 * 1024 * 1024)
            throw new InvalidOperationException(
                "The expanded model payload exceeds 64 MiB. Publish a smaller model view.");
        using (var output = File.Create(file))
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
        using (var writer = new StreamWriter(gzip, new UTF8Encoding(false)))
            writer.Write(json);
        // The using block ends first, so the gzip stream is closed and the length covers the whole
        // compressed file.
        if (new FileInfo(file).Length > 16 * 1024 * 1024)
            throw new InvalidOperationException(
                "The compressed model payload exceeds 16 MiB. Publish a smaller model view.");
    }

    public static string PacketFile(string folder, string name)
    {
        // Only a bare file name is accepted; a directory part, "..", or a colon throws.
        if (string.IsNullOrWhiteSpace(name) || Path.GetFileName(name) != name
            || name.Contains("..") || name.Contains(':'))
            throw new InvalidOperationException("The saved packet has an invalid local file name.");
        return Path.Combine(folder, name);
    }

    /// <summary>
    /// Hashes only project_id, server_origin, request and files, plus navigation and packages when
    /// present. Because content_sha256 is outside the digest, Seal can store it in the same packet.
    /// The identity object is built in a fixed key order, so the same inputs give the same compact
    /// JSON and hash.
    /// </summary>
    private static string ContentDigest(JObject packet)
    {
        var identity = new JObject
        {
            ["project_id"] = packet["project_id"]?.DeepClone(),
            ["server_origin"] = packet["server_origin"]?.DeepClone(),
            ["request"] = packet["request"]?.DeepClone(),
            ["files"] = packet["files"]?.DeepClone()
        };
        if (packet["navigation"] != null) identity["navigation"] = packet["navigation"].DeepClone();
        if (packet["packages"] != null) identity["packages"] = packet["packages"].DeepClone();
        return Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(identity.ToString(Newtonsoft.Json.Formatting.None))))
            .ToLowerInvariant();
    }

    public static void Seal(JObject packet) => packet["content_sha256"] = ContentDigest(packet);

    public static JObject Open(string folder)
    {
        using var reader = File.OpenText(Path.Combine(folder, "packet.json"));
        // Dates stay plain strings, so re-serialising for the digest reproduces the stored text.
        // Nesting deeper than 32 levels fails the load.
        using var jsonReader = new Newtonsoft.Json.JsonTextReader(reader)
        { DateParseHandling = Newtonsoft.Json.DateParseHandling.None, MaxDepth = 32 };
        var packet = JObject.Load(jsonReader);
        // Requires packet_version 1, a request object, and between 1 and 1000 files.
        if ((int?)packet["packet_version"] != 1 || packet["request"] is not JObject
            || packet["files"] is not JArray files || files.Count is < 1 or > 1000)
            throw new InvalidOperationException("Choose a complete BrariVia sheet publication packet.");
        if ((string)packet["content_sha256"] != ContentDigest(packet))
            throw new InvalidOperationException("The saved packet metadata changed. Capture a new publication.");
        // The request's sheets must list the same unique_id values as files, in the same order.
        if (packet["request"]["sheets"] is not JArray requestedSheets
            || requestedSheets.Count != files.Count
            || !requestedSheets.Select(s => (string)s["unique_id"])
                .SequenceEqual(files.Select(f => (string)f["unique_id"]), StringComparer.Ordinal))
            throw new InvalidOperationException("The saved files do not match their frozen sheet manifest.");
        foreach (var file in files)
        {
            var pdf = PacketFile(folder, (string)file["pdf"]);
            // The size check runs before hashing, so an oversized PDF throws the size error
            // instead of being hashed.
            if (File.Exists(pdf)) ValidatePdfSize(pdf);
            if (!File.Exists(pdf) || Sha256(pdf) != (string)file["pdf_sha256"])
                throw new InvalidOperationException("A saved PDF changed or is missing. Capture a new publication.");
            // A model file is optional and is checked only when model is a string.
            if (file["model"]?.Type == JTokenType.String)
            {
                var model = PacketFile(folder, (string)file["model"]);
                if (!File.Exists(model) || Sha256(model) != (string)file["model_sha256"])
                    throw new InvalidOperationException(
                        "A saved model payload changed or is missing. Capture a new publication.");
            }
        }
        return packet;
    }

    /// <summary>
    /// Corners of the unit square in counterclockwise order, used as the clip window for outlines
    /// and segments.
    /// </summary>
    private static readonly SheetPoint[] Page =
    [new(0, 0), new(1, 0), new(1, 1), new(0, 1)];
}
