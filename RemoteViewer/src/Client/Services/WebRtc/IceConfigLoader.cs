/*
 * Turns an ICE config JSON string into a SIPSorcery RTCConfiguration. Each iceServers entry adds
 * one RTCIceServer per non-empty URL, all sharing that entry's username and credential. Blank
 * input gives a configuration with no servers.
 */
namespace RemoteViewer.Client.Services.WebRtc;

using System.Text.Json.Nodes;
using SIPSorcery.Net;

/// <summary>
/// Parses live ICE config response (JSON with iceServers array) and builds
/// SIPSorcery RTCConfiguration with optional relay-only transport policy.
/// </summary>
public static class IceConfigLoader
{
    public static RTCConfiguration Build(string iceJson, bool relayOnly = false)
    {
        var config = new RTCConfiguration { iceServers = new List<RTCIceServer>() };

        if (!string.IsNullOrWhiteSpace(iceJson))
        {
            // A missing iceServers key yields an empty array, so nothing is added.
            var iceServers = JsonNode.Parse(iceJson)?["iceServers"]?.AsArray() ?? new JsonArray();
            foreach (var e in iceServers)
            {
                // urls may be an array or one string; a lone string is wrapped, and a missing one
                // becomes "" which the filter below drops.
                var urlList = e?["urls"] is JsonArray ua ? ua.Select(u => u!.GetValue<string>()).ToList() : new List<string> { e?["urls"]?.GetValue<string>() ?? "" };
                foreach (var url in urlList.Where(u => !string.IsNullOrEmpty(u)))
                {
                    config.iceServers.Add(new RTCIceServer
                    {
                        urls = url, username = e?["username"]?.GetValue<string>(), credential = e?["credential"]?.GetValue<string>()
                    });
                }
            }
        }

        if (relayOnly)
        {
            config.iceTransportPolicy = RTCIceTransportPolicy.relay;
        }

        return config;
    }
}
