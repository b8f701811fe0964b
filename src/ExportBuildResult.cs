using System.Collections.Generic;

namespace BrariVia
{
    /// <summary>The spaces and zones ExporterSession.BuildExportPayloadAsync built for upload.</summary>
    public class ExportBuildResult
    {
        public List<HvacSpace> Spaces { get; set; }
        public List<HvacZone> Zones { get; set; }
    }
}
