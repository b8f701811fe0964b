/*
 * Works out which sheets of a saved packet the server has already fully received, so a retry can
 * skip them. The server status must describe the same publication, project, model and sheet count,
 * and every packet file must have exactly one receipt.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
namespace BrariVia;
public static class PublicationUploadPlan
{
    public static HashSet<string> ReceivedSheets(JObject packet, JToken status)
    {
        var received = new HashSet<string>(StringComparer.Ordinal);
        var files = packet["files"] as JArray;
        var receipts = status?["sheets"] as JArray;
        if (files is null || receipts is null || (string)status["id"] != (string)packet["publication_id"] ||
            (int?)status["project_id"] != (int?)packet["project_id"] || (int?)status["model_id"] != (int?)packet["request"]?["model_id"] ||
            receipts.Count != files.Count)
            throw new InvalidOperationException("The server publication does not match this saved packet. Refresh its status before retrying.");
        var sent = new Dictionary<string, JToken>(StringComparer.Ordinal);
        foreach (var receipt in receipts)
        {
            var id = (string)receipt["unique_id"];
            // A blank or repeated unique id makes the whole receipt list invalid.
            if (string.IsNullOrWhiteSpace(id) || !sent.TryAdd(id, receipt))
                throw new InvalidOperationException("The server returned an invalid sheet receipt list.");
        }
        foreach (var file in files)
        {
            var id = (string)file["unique_id"];
            if (id is null || !sent.TryGetValue(id, out var receipt))
                throw new InvalidOperationException("The server publication has different sheets from this saved packet.");
            // A receipt without both an upload id and a version id counts as not yet received, and
            // its sheet will be sent again.
            if (string.IsNullOrWhiteSpace((string)receipt["upload_id"]) || string.IsNullOrWhiteSpace((string)receipt["version_id"]))
                continue;
            var pdfSha = (string)receipt["pdf_sha256"];
            var modelSha = (string)receipt["model_sha256"];
            var includesModel = file["model"] is not null && file["model"].Type == JTokenType.String;
            // Any checksum the server reports must match the packet. A model checksum on a sheet
            // whose packet has no model file is also a mismatch.
            if (!string.IsNullOrWhiteSpace(pdfSha) && !pdfSha.Equals((string)file["pdf_sha256"], StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrWhiteSpace(modelSha) && !(includesModel && modelSha.Equals((string)file["model_sha256"], StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("A received sheet has different file checksums from this saved packet. Restore the original packet or capture a new publication.");
            // A sheet counts as received when a PDF checksum is present and, if the packet carries
            // a model, a model checksum is present too.
            if (!string.IsNullOrWhiteSpace(pdfSha) && (!includesModel || !string.IsNullOrWhiteSpace(modelSha)))
                received.Add(id);
        }
        return received;
    }
}
