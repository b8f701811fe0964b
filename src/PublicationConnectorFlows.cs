/*
 * Fills in a missing flow_cfm property from a connector's HVAC ports and leaves an existing value
 * untouched.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    public static class PublicationConnectorFlows
    {
        public static void CompleteAirflow(JObject properties, JArray ports)
        {
            if (properties.ContainsKey("flow_cfm")) return;
            // Only HVAC ports with a numeric, finite flow from 0 to 1e8 count.
            var hvac = ports.OfType<JObject>()
                .Where(p => (string)p["domain"] == "hvac" &&
                    (p["flow_cfm"]?.Type == JTokenType.Integer || p["flow_cfm"]?.Type == JTokenType.Float) &&
                    double.IsFinite((double)p["flow_cfm"]) && (double)p["flow_cfm"] >= 0 && (double)p["flow_cfm"] <= 1e8)
                .ToArray();
            if (hvac.Length == 0) return;
            double inbound = hvac.Where(p => (string)p["direction"] == "in").Sum(p => (double)p["flow_cfm"]);
            double outbound = hvac.Where(p => (string)p["direction"] == "out").Sum(p => (double)p["flow_cfm"]);
            // Takes the largest of the inbound total, the outbound total and any single port. For
            // example, inbound 300 and 200 with outbound 450 gives 500. Ports with another
            // direction count only through the single-port maximum, and a result above 1e8 is not
            // stored.
            double flow = Math.Max(Math.Max(inbound, outbound), hvac.Max(p => (double)p["flow_cfm"]));
            if (flow <= 1e8) properties["flow_cfm"] = flow;
        }
    }
}
