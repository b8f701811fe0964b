using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrariVia
{
    public partial class ApiService
    {
        /// <summary>The project's HCAI and ASHRAE room calculations, one record per room (ExportCalculationsCommand).</summary>
        public async Task<List<RoomCalculationData>> RoomCalculationsAsync(int projectId, CancellationToken cancellation = default) =>
            (await SendAsync("GET", $"projects/{projectId}/room-calculations/", null, cancellation)).ToObject<List<RoomCalculationData>>();
    }
}
