using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    /// <summary>The exporter's part of ApiService: the envelope payload and its upload to revit/import/.</summary>
    public partial class ApiService
    {
        /// <summary>Maps built HvacSpaces to the import contract's rooms (same-named properties; geometry through DjangoRoomGeometry.From).</summary>
        public static List<DjangoRoom> BuildRevitRoomPayload(int projectId, List<HvacSpace> spaces)
        {
            return (spaces ?? new List<HvacSpace>()).Select(space => new DjangoRoom
            {
                Geometry = DjangoRoomGeometry.From(space.Geometry),
                RevitIdentitySource = space.IdentitySource,
                RevitSpaceElementId = space.SpaceElementId,
                RevitSpaceUniqueId = space.SpaceUniqueId,
                RevitLevelElementId = space.LevelElementId,
                RevitLevelName = space.LevelName,
                RevitPhaseName = space.PhaseName,
                RevitCreatedPhaseName = space.CreatedPhaseName,
                RevitDemolishedPhaseName = space.DemolishedPhaseName,
                RevitDepartment = space.Department,
                RevitSyncStatus = space.SyncStatus,
                Project = projectId,
                Name = space.Name,
                Number = space.Number,
                InternalNumber = space.InternalNumber,
                Area = space.Area,
                Volume = space.Volume,
                Height = space.Height,
                ZoneName = space.ZoneName,
                Surfaces = (space.Surfaces ?? new List<HvacSurface>()).Select(surface => new DjangoSurface
                {
                    NormalizationVersion = surface.NormalizationVersion,
                    AreaBasis = surface.AreaBasis,
                    OpeningScope = surface.OpeningScope,
                    GeometryData = surface.GeometryData,
                    SurfaceKey = surface.SurfaceKey,
                    SurfaceType = surface.SurfaceType,
                    Orientation = surface.Orientation,
                    Name = surface.Name,
                    AreaFt2 = surface.AreaFt2,
                    UValue = surface.UValue,
                    BoundaryCondition = surface.BoundaryCondition,
                    BoundarySource = surface.BoundarySource,
                    RevitSurfaceTypeName = surface.RevitSurfaceTypeName,
                    RevitConstructionName = surface.RevitConstructionName,
                    RevitElementId = surface.RevitElementId,
                    RevitElementUniqueId = surface.RevitElementUniqueId,
                    RevitLinkName = surface.RevitLinkName,
                    RevitLayerStack = surface.RevitLayerStack,
                    RevitUValueParam = surface.RevitUValueParam,
                    RevitUValueEstimated = surface.RevitUValueEstimated,
                    UValueSource = surface.UValueSource,
                    Notes = surface.Notes,
                    UValueUnit = surface.UValueUnit,
                    SourceElements = surface.SourceElements,
                    NormalizationIssues = surface.NormalizationIssues,
                    Openings = (surface.Openings ?? new List<HvacOpening>()).Select(opening => new DjangoOpening
                    {
                        GeometryData = opening.GeometryData,
                        OpeningType = opening.OpeningType,
                        Name = opening.Name,
                        AreaFt2 = opening.AreaFt2,
                        UValue = opening.UValue,
                        Shgc = opening.Shgc,
                        VisibleTransmittance = opening.VisibleTransmittance,
                        RevitFamilyName = opening.RevitFamilyName,
                        RevitTypeName = opening.RevitTypeName,
                        RevitElementId = opening.RevitElementId,
                        RevitElementUniqueId = opening.RevitElementUniqueId,
                        Notes = opening.Notes,
                        SourceElements = opening.SourceElements,
                        OpeningKey = opening.OpeningKey,
                        UValueUnit = opening.UValueUnit
                    }).ToList()
                }).ToList()
            }).ToList();
        }

        /// <summary>POST /api/revit/import/ (through the add-in proxy); the server upserts rooms by their Revit unique id.</summary>
        public async Task<UpsertResponse<DjangoRoomResponse>> UploadRevitImportAsync(RevitImportPayload payload, CancellationToken cancellation = default)
        {
            JToken response = await SendAsync("POST", "revit/import/", JObject.FromObject(payload), cancellation);
            return response.ToObject<UpsertResponse<DjangoRoomResponse>>();
        }
    }
}
