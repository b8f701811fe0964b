/*
 * Validates the change request that a saved publication request targets and builds the label shown
 * for it. Label relies on Reference, so packets from the milestone workflow throw there too.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
namespace BrariVia;
public static class PublicationTarget
{
    public static JToken Reference(JObject request)
    {
        var value = request["change_request_id"];
        if (request["milestone"] is not null || request["milestone_id"] is not null || value is null)
            throw new InvalidOperationException("This saved packet uses the former milestone workflow. Keep its files and capture a new publication targeting Current.");
        if (value.Type == JTokenType.String && (string)value == "new")
            return value.DeepClone();
        if (value.Type == JTokenType.Integer && (long)value > 0)
            return value.DeepClone();
        // A string is accepted as a GUID or as plain positive digits. NumberStyles.None rejects
        // signs and spaces, so "42" passes but "+42" and " 42" do not.
        if (value.Type == JTokenType.String && (Guid.TryParse((string)value, out _) ||
            (long.TryParse((string)value, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0)))
            return value.DeepClone();
        throw new InvalidOperationException("Choose a new or open change request against Current.");
    }
    public static string Label(JObject packet)
    {
        var reference = Reference((JObject)packet["request"]);
        if (packet["change_request_number"]?.Type == JTokenType.Integer)
            return "Current · Change request #" + packet["change_request_number"];
        if ((string)reference == "new")
            return "Current · New change request";
        // A numeric reference such as "42" reads "Update #42"; a GUID reference falls to the
        // generic label.
        return long.TryParse(reference.ToString(), out var number)
            ? "Current · Update #" + number
            : "Current · Selected change request";
    }
}
