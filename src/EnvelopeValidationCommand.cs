/*
 * Runs a read-only validation export of the MEP spaces in the open Revit model, driven by a JSON
 * request file that sits beside the assembly. It selects spaces either by an explicit id list or
 * by boundary-segment count. It then writes three or four JSON files to the requested output
 * directory: a baseline from a reflected ExtractSurfaceData method, the normalized export payload,
 * a per-room summary, and an optional cutout probe report. Any exception is shown in a dialog and
 * returned as a failed result.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

namespace BrariVia
{
    /// <summary>
    /// Report-only validation. Never modifies the supplied Revit document.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class EnvelopeValidationCommand13 : IExternalCommand
    {
        /// <summary>
        /// Delegates to a new EnvelopeValidationCommand, so both command classes run the same code.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
            => new EnvelopeValidationCommand().Execute(data, ref message, elements);
    }

    /// <summary>
    /// Report-only validation. Never modifies the supplied Revit document.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class EnvelopeValidationCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                string root = Path.GetDirectoryName(typeof(EnvelopeValidationCommand).Assembly.Location);
                // The request file must be in the assembly's folder; if it is missing, the read
                // throws and the outer catch reports the failure.
                string requestFile = Path.Combine(root, "normalization-validation-request.json");
                var request = JObject.Parse(File.ReadAllText(requestFile));
                // output_directory is required, because a missing value casts to null and
                // Path.GetFullPath rejects null.
                string output = Path.GetFullPath((string)request["output_directory"]);
                Directory.CreateDirectory(output);
                Document doc = data.Application.ActiveUIDocument?.Document
                    ?? throw new InvalidOperationException("Open a model before running normalization validation.");
                // Ids are compared as strings against the element id value, so entries must look
                // like "12345".
                var requested = new HashSet<string>(
                    ((JArray)request["space_ids"] ?? new JArray())
                    .Select(v => v.ToString()));
                // Only spaces with a positive area take part, both in selection and in the total
                // passed to the baseline method.
                var all = new FilteredElementCollector(doc).OfClass(typeof(SpatialElement))
                    .OfType<Space>().Where(s => s.Area > 0).ToList();
                int maxRooms = request["max_rooms"]?.Value<int?>() ?? 24;
                // An explicit id list wins and ignores max_rooms. Otherwise "simple" mode keeps
                // spaces with 4 to 8 boundary segments, fewest first, with ties broken by id. Any
                // other mode takes the most-segmented spaces first. For example, in simple mode
                // with max_rooms 2 and counts 5, 9 and 4, the 9 is dropped and the spaces with 4
                // and then 5 are taken.
                var selectedRooms = requested.Count > 0 ? all.Where(s => requested.Contains(s.Id.Value.ToString())).ToList()
                    : ((string)request["selection_mode"] == "simple"
                        ? all.Select(s => new { Space = s, Boundaries = BoundaryCount(s) })
                            .Where(x => x.Boundaries >= 4 && x.Boundaries <= 8)
                            .OrderBy(x => x.Boundaries).ThenBy(x => x.Space.Id.Value).Take(maxRooms).Select(x => x.Space).ToList()
                        : all.OrderByDescending(BoundaryCount).ThenBy(s => s.Id.Value).Take(maxRooms).ToList());
                var items = selectedRooms.Select(s => new SpaceReviewItem { SpaceElementId = s.Id.Value, SpaceUniqueId = s.UniqueId, IsSelected = true }).ToList();

                // Finds a non-public static method on BrariVia.Command in the already-loaded
                // assembly named BrariVia; the result is null if either lookup fails.
                var legacyMethod = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "BrariVia")?
                    .GetType("BrariVia.Command")?.GetMethod("ExtractSurfaceData",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                var legacy = new JArray();
                // Runs unless include_legacy is explicitly false, because a missing key yields
                // null, which is not false. The method must also exist and take exactly five
                // parameters, which are passed in that order.
                if (request["include_legacy"]?.Value<bool?>() != false && legacyMethod != null && legacyMethod.GetParameters().Length == 5)
                    foreach (var space in selectedRooms)
                        legacy.Add(new JObject
                        {
                            ["space_id"] = space.Id.Value,
                            ["surfaces"] = JToken.FromObject(
                                legacyMethod.Invoke(null, new object[] { doc, space, all, new OpeningGeometryExtractor(), null }))
                        });
                // The file is written even when no baseline was produced, in which case it holds
                // an empty array.
                File.WriteAllText(Path.Combine(output, "legacy-baseline.json"), legacy.ToString());

                // Setting include_geometry to false skips the ceiling index, and that null also
                // makes GeometryVersion null in the metadata.
                CeilingCandidateIndex ceilingCandidates = request["include_geometry"]?.Value<bool?>() == false
                    ? null : CeilingCandidateIndex.Build(doc);
                var versioned = Command.BuildExportSpacesWithProgress(doc, items, null, ceilingCandidates);
                // Zone names are de-duplicated and empty ones dropped; project_id defaults to 1
                // here and for the rooms.
                var zones = versioned.Select(s => s.ZoneName).Where(n => !string.IsNullOrEmpty(n))
                    .Distinct().Select(n => new DjangoZone { Name = n, Project = request["project_id"]?.Value<int?>() ?? 1 }).ToList();
                var export = new RevitImportPayload
                {
                    Rooms = ApiService.BuildRevitRoomPayload(request["project_id"]?.Value<int?>() ?? 1, versioned),
                    Zones = zones,
                    Metadata = new RevitImportMetadata
                    {
                        GeometryVersion = ceilingCandidates == null ? (int?)null : 1,
                        PluginVersion = typeof(EnvelopeValidationCommand).Assembly.GetName().Version.ToString(),
                        RevitFileName = doc.Title,
                        ExportedAt = DateTime.UtcNow.ToString("o")
                    }
                };
                File.WriteAllText(Path.Combine(output, "normalized-export.json"), JsonConvert.SerializeObject(export, Formatting.Indented));
                // space_count covers every positive-area space, while selected_count covers only
                // the exported rooms. Versioned counts fragments stamped with the current
                // normalizer version.
                var summary = new JObject
                {
                    ["model"] = doc.Title,
                    ["space_count"] = all.Count,
                    ["selected_count"] = versioned.Count,
                    ["rooms"] = JArray.FromObject(versioned.Select(s => new
                    {
                        s.SpaceElementId,
                        s.Name,
                        s.Number,
                        s.Area,
                        s.Volume,
                        GeometrySegments = s.Geometry?.Segments.Count,
                        Fragments = s.Surfaces.Count,
                        Versioned = s.Surfaces.Count(f => f.NormalizationVersion == RoomEnvelopeNormalizer.Version),
                        FragmentAreaTotal = s.Surfaces.Sum(f => f.AreaFt2),
                        OpeningTotal = s.Surfaces.Sum(f => f.Openings.Sum(o => o.AreaFt2)),
                        Issues = s.Surfaces.SelectMany(f => f.NormalizationIssues).Distinct().ToList()
                    }))
                };
                File.WriteAllText(Path.Combine(output, "validation-summary.json"), summary.ToString());
                // Blank ids are dropped and duplicates removed; an absent or non-array value skips
                // the probe entirely.
                var probeHostIds = (request["cutout_probe_host_ids"] as JArray)?
                    .Select(v => v.ToString()).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
                if (probeHostIds != null && probeHostIds.Count > 0)
                {
                    JToken probeReport;
                    // A probe failure is written into the report file instead of failing the whole
                    // command.
                    try { probeReport = CutoutEvidenceProbe.Collect(doc, selectedRooms, probeHostIds); }
                    catch (Exception probeError)
                    { probeReport = new JObject { ["status"] = "probe_failed", ["error"] = probeError.ToString() }; }
                    File.WriteAllText(Path.Combine(output, "cutout-probe.json"), probeReport.ToString(Formatting.Indented));
                }
                TaskDialog.Show("BrariVia local normalization validation",
                    $"Read-only export complete: {versioned.Count} rooms.\n{output}");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Revit shows the full exception text through the message parameter.
                message = ex.ToString();
                TaskDialog.Show("Normalization validation", message);
                return Result.Failed;
            }
        }
        /// <summary>
        /// Sums the segments of every boundary loop measured at the finish face. A null result or
        /// any exception counts as 0, which places that space last in the default mode and excludes
        /// it in simple mode.
        /// </summary>
        private static int BoundaryCount(Space space)
        {
            try { using (var opts = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish })
                return space.GetBoundarySegments(opts)?.Sum(l => l.Count) ?? 0; }
            catch { return 0; }
        }
    }
}
