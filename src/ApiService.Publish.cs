using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    /// <summary>The two drawing-publisher calls only PublishSheetsWindow makes (Preflight, Upload), through the same transport.</summary>
    public partial class ApiService
    {
        /// <summary>The project's equipment of one kind ("terminal_unit" or "ahu"), each item with its "label".</summary>
        public async Task<JArray> DrawingTargetsAsync(int projectId, string kind, CancellationToken cancellation = default) =>
            (JArray)await SendAsync("GET", $"projects/{projectId}/drawings/equipment-targets/?kind={Uri.EscapeDataString(kind)}", null, cancellation);

        /// <summary>One sheet's PDF and optional gzip model file as multipart form data; each file is re-hashed against its SHA-256 before it is sent.</summary>
        public Task DrawingUploadSheetAsync(int projectId, string publicationId, string sheetUniqueId, string pdfPath, string modelPath,
            CancellationToken cancellation, string pdfSha256, string modelSha256) =>
            Transport().SendAsync("POST", $"projects/{projectId}/drawings/publications/{Uri.EscapeDataString(publicationId)}/sheets/", () =>
            {
                var form = new MultipartFormDataContent
                {
                    { new StringContent(sheetUniqueId), "unique_id" },
                    { new StringContent(pdfSha256 ?? ""), "pdf_sha256" },
                    { PublicationCliTransport.FileContent(pdfPath, pdfSha256, "application/pdf"), "pdf", Path.GetFileName(pdfPath) }
                };
                if (modelPath != null)
                {
                    form.Add(new StringContent(modelSha256 ?? ""), "model_sha256");
                    form.Add(PublicationCliTransport.FileContent(modelPath, modelSha256, "application/gzip"), "model", Path.GetFileName(modelPath));
                }
                return form;
            }, cancellation);
    }
}
