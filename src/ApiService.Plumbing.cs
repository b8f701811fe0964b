using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    /// <summary>The calls only the plumbing export and riser placement make, through the same transport.</summary>
    public partial class ApiService
    {
        /// <summary>The project's shared rooms: {revision, results:[{id, number, name, source_references}]}.</summary>
        public Task<JObject> PlumbingRoomCatalogAsync(int projectId) =>
            PlumbingRequestAsync("GET", $"projects/{projectId}/plumbing/room-catalog/", null);

        /// <summary>The project's riser diagrams: [{id, name, fits}].</summary>
        public Task<JArray> RiserDiagramsAsync(int projectId, CancellationToken cancellation = default) =>
            PlumbingListAsync($"projects/{projectId}/riser-diagrams/", cancellation);

        /// <summary>One riser diagram as RiserViewWriter draws it: {id, name, layout{fits, width_in, height_in, frame, primitives}}.</summary>
        public Task<JObject> RiserDiagramAsync(int projectId, int diagramId, CancellationToken cancellation = default) =>
            PlumbingRequestAsync("GET", $"projects/{projectId}/riser-diagrams/{diagramId}/", null, cancellation);
    }
}
