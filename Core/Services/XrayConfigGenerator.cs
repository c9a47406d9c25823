/*
 * Builds xray's JSON config for one server: a SOCKS inbound on loopback at the given port, a VLESS
 * proxy outbound over Reality/TCP or XHTTP/TLS, a freedom outbound tagged direct, and a rule
 * sending whitelist domains to direct. The whitelist is read on every Generate call, so a refresh
 * takes effect at the next engine start.
 */
using System.Text.Json;
using ELTATOR.Core.Models;

namespace ELTATOR.Core.Services;

/// <summary>The xray config: a loopback SOCKS inbound, a VLESS outbound to the server, whitelisted domains direct.</summary>
public class XrayConfigGenerator
{
    private readonly WhitelistService _whitelist;

    public XrayConfigGenerator(WhitelistService whitelist)
    {
        _whitelist = whitelist;
    }

    /// <summary>
    /// Hysteria2 dials the server's Host unchanged.
    /// </summary>
    public static string GetHysteriaDialAddress(ServerEntry server) => server.Host;

    /// <param name="server">A Reality server, or an XHTTP one (Transport "xhttp").</param>
    /// <param name="uplink">Interface the direct outbound binds to, so it bypasses the tunnel; null for none.</param>
    public string Generate(ServerEntry server, string uuid, int socksPort, string? uplink = null)
    {
        // SNI falls back to Host, and for XHTTP it is also the host value.
        var sni = server.Sni ?? server.Host;
        // A null Transport is not xhttp, so Reality over TCP is the default.
        var xhttp = (server.Transport ?? "").Equals("xhttp", StringComparison.OrdinalIgnoreCase);
        object stream = xhttp
            ? new
            {
                network = "xhttp",
                security = "tls",
                tlsSettings = new { serverName = sni },
                xhttpSettings = new { path = server.Path ?? "/", host = sni }
            }
            : new
            {
                network = "tcp",
                security = "reality",
                realitySettings = new { serverName = sni, publicKey = server.PublicKey, shortId = server.ShortId, fingerprint = "chrome" }
            };
        // Each domain gets xray's "domain:" prefix, e.g. a.com becomes domain:a.com.
        var domains = _whitelist.Domains.Select(d => "domain:" + d).ToArray();
        var config = new
        {
            log = new { loglevel = "warning" },
            inbounds = new object[]
            {
                new
                {
                    tag = "socks",
                    listen = "127.0.0.1",
                    port = socksPort,
                    protocol = "socks",
                    settings = new { udp = true },
                    sniffing = new { enabled = true, destOverride = new[] { "http", "tls", "quic" } }
                }
            },
            outbounds = new object[]
            {
                new
                {
                    tag = "proxy",
                    protocol = "vless",
                    settings = new
                    {
                        vnext = new[]
                        {
                            new
                            {
                                // Only Reality uses the xtls-rprx-vision flow; XHTTP sends an
                                // empty flow.
                                address = server.Host,
                                port = server.Port,
                                users = new[] { new { id = uuid, encryption = "none", flow = xhttp ? "" : "xtls-rprx-vision" } }
                            }
                        }
                    },
                    streamSettings = stream
                },
                uplink == null
                    ? new { tag = "direct", protocol = "freedom" }
                    : new { tag = "direct", protocol = "freedom", streamSettings = new { sockopt = new { @interface = uplink } } }
            },
            routing = new
            {
                rules = domains.Length == 0
                    ? Array.Empty<object>()
                    : new object[] { new { type = "field", domain = domains, outboundTag = "direct" } }
            }
        };
        // Anonymous property names are serialized as written, so they become xray's keys, and
        // @interface is written as "interface". With no domains the rules list is empty, and xray
        // sends all traffic to its first outbound, proxy.
        return JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
    }
}
