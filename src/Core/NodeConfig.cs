/*
 * Turns a share link into a Node and builds a full proxy configuration around it. A vmess link is
 * Base64 JSON; vless, trojan and ss links are URIs. Parse brings both forms down to host, port,
 * name, secret and a query dictionary. It then rejects unsupported protocols, security modes,
 * transports and insecure flags before filling in TLS and transport objects. PinServer and Config
 * each deep-clone the stored outbound before editing it. Config wraps the outbound with a TUN or
 * loopback inbound, DNS, routing and a local control API, and can add the UDP inbound that
 * DnsProbe.Measure sends to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace EVRALIX.Core;

/// <summary>
/// Outbound is a mutable JsonObject, so code that edits it clones it first to keep the Node's copy
/// unchanged.
/// </summary>
public sealed record Node(string Name, string Host, int Port, JsonObject Outbound)
{
    public override string ToString() => Name;
}

public static class NodeConfig
{
    private static string Decode(string s) => Uri.UnescapeDataString(s);
    /// <summary>
    /// Maps the URL-safe alphabet to the standard one and pads to a multiple of four. For example,
    /// length 6 gives (6+3)/4*4=8, so two '=' are added. A length of 1 mod 4 still throws from
    /// Convert.
    /// </summary>
    private static string FromBase64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Encoding.UTF8.GetString(Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '=')));
    }
    private static string Str(JsonNode? n) => n?.ToString() ?? "";
    /// <summary>
    /// Treats an empty value like a missing key, so the fallback applies to both.
    /// </summary>
    private static string Get(Dictionary<string, string> q, string name, string fallback = "") =>
        q.TryGetValue(name, out var v) && v.Length > 0 ? v : fallback;

    public static Node Parse(string link)
    {
        if (link.Length > 8192) throw new FormatException("线路信息过长");
        string protocol, host, name, secret;
        int port;
        Dictionary<string, string> q;
        var outbound = new JsonObject();
        if (link.StartsWith("vmess://", StringComparison.Ordinal))
        {
            var v = JsonNode.Parse(FromBase64(link[8..]))!.AsObject();
            protocol = "vmess"; host = Str(v["add"]); port = int.Parse(Str(v["port"])); name = Str(v["ps"]); secret = Str(v["id"]);
            q = new() { ["type"] = Str(v["net"]), ["security"] = Str(v["tls"]), ["sni"] = Str(v["sni"]), ["host"] = Str(v["host"]), ["path"] = Str(v["path"]), ["serviceName"] = Str(v["path"]) };
            if (Str(v["aid"]) is not ("" or "0")) throw new FormatException("不支持旧版 VMess alterId");
            outbound["security"] = "auto";
        }
        else
        {
            // 公开 SS 订阅常将 method:password、服务器和端口 Base64 后再放入 ss:// URI。
            if (link.StartsWith("ss://") && !link.Split('#')[0].Contains('@'))
                link = "ss://" + FromBase64(link[5..].Split('#')[0]) + (link.Contains('#') ? "#" + link.Split('#')[1] : "");
            // Uri.Port is -1 when the scheme has no default and no port is given, and that case
            // becomes 443. Trimming brackets stores an IPv6 literal bare.
            var u = new Uri(link); protocol = u.Scheme; host = u.IdnHost.Trim('[', ']'); port = u.Port is >= 0 ? u.Port : 443; name = Decode(u.Fragment.TrimStart('#')); secret = Decode(u.UserInfo);
            // Pieces without '=' are dropped, and for a repeated key the last value wins.
            q = u.Query.TrimStart('?')
                .Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split('=', 2))
                .Where(a => a.Length == 2)
                .GroupBy(a => Decode(a[0]))
                .ToDictionary(g => g.Key, g => Decode(g.Last()[1]));
        }
        if (protocol is not ("vless" or "trojan" or "vmess" or "ss")) throw new FormatException("暂不支持这条线路的协议");
        // This check runs after both branches, so it also catches a vmess port that parsed outside
        // 1–65535.
        if (string.IsNullOrWhiteSpace(host) || port is < 1 or > 65535 || string.IsNullOrWhiteSpace(secret)) throw new FormatException("线路参数不完整");

        outbound["type"] = protocol == "ss" ? "shadowsocks" : protocol;
        outbound["tag"] = "proxy";
        outbound["server"] = host;
        outbound["server_port"] = port;
        if (protocol == "ss")
        {
            if (q.ContainsKey("plugin")) throw new FormatException("暂不支持 Shadowsocks 插件线路");
            // A secret without a colon is taken as Base64 of method:password. Splitting at the
            // first colon keeps any later colons in the password.
            if (!secret.Contains(':')) secret = FromBase64(secret);
            var auth = secret.Split(':', 2);
            if (auth.Length != 2) throw new FormatException("线路凭据无效");
            outbound["method"] = auth[0];
            outbound["password"] = auth[1];
        }
        else
        {
            // Trojan passes the secret as a password; vless and vmess require it to parse as a
            // GUID.
            if (protocol == "trojan") outbound["password"] = secret;
            else { if (!Guid.TryParse(secret, out _)) throw new FormatException("线路标识无效"); outbound["uuid"] = secret; }
            if (protocol == "vless" && Get(q, "flow") != "") outbound["flow"] = Get(q, "flow");
            // With no security parameter, trojan assumes tls and the others assume none.
            var security = Get(q, "security", protocol == "trojan" ? "tls" : "none");
            if (security is not ("none" or "tls" or "reality")) throw new FormatException("暂不支持这条线路的安全协议");
            // sing-box helper must not honour remote insecure flags silently.
            if (Get(q, "allowInsecure") == "1" || Get(q, "insecure") == "1") throw new FormatException("线路要求跳过证书校验，已拒绝连接");
            if (security != "none")
            {
                // SNI defaults to the link's host and the fingerprint to chrome. insecure is
                // always written as false.
                var tls = new JsonObject { ["enabled"] = true, ["server_name"] = Get(q, "sni", host), ["insecure"] = false, ["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = Get(q, "fp", "chrome") } };
                if (security == "reality")
                {
                    if (Get(q, "pbk") == "") throw new FormatException("REALITY 线路缺少公钥");
                    tls["reality"] = new JsonObject { ["enabled"] = true, ["public_key"] = Get(q, "pbk"), ["short_id"] = Get(q, "sid") };
                }
                // A comma-separated alpn value becomes a JSON string array.
                if (Get(q, "alpn") != "") tls["alpn"] = new JsonArray(Get(q, "alpn").Split(',').Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
                outbound["tls"] = tls;
            }
            // tcp and raw pass the check but add no transport object.
            var transport = Get(q, "type", "tcp");
            if (transport is not ("tcp" or "raw" or "ws" or "grpc" or "httpupgrade")) throw new FormatException("Windows 版暂不支持 " + transport + " 传输，请选择其他线路");
            if (transport is "ws" or "httpupgrade")
            {
                var t = new JsonObject { ["type"] = transport, ["path"] = Get(q, "path", "/") };
                // ws carries Host as a header, whereas httpupgrade has its own host field.
                if (Get(q, "host") != "") { if (transport == "ws") t["headers"] = new JsonObject { ["Host"] = Get(q, "host") }; else t["host"] = Get(q, "host"); }
                outbound["transport"] = t;
            }
            if (transport == "grpc") outbound["transport"] = new JsonObject { ["type"] = "grpc", ["service_name"] = Get(q, "serviceName") };
        }
        // The name is cut to 100 characters and falls back to the host when blank.
        return new Node(string.IsNullOrWhiteSpace(name) ? host : name[..Math.Min(name.Length, 100)], host, port, outbound);
    }

    // 已判定的阿里云 DNS IPv4 会固定给 sing-box，但 TLS SNI 与 HTTP Host 仍是原域名。
    public static Node PinServer(Node node, string address)
    {
        if (!IPAddress.TryParse(address, out _)) throw new FormatException("线路 IP 地址无效");
        var outbound = node.Outbound.DeepClone().AsObject();
        outbound["server"] = address;
        // The with-copy keeps Host as the original domain, so region checks through DnsProbe.China
        // still see the domain rather than the pinned IP.
        return node with { Outbound = outbound };
    }

    public static JsonObject Config(Node node, int apiPort, string secret, bool tun = true, int? dnsProbePort = null)
    {
        var outbound = node.Outbound.DeepClone().AsObject();
        // The server's own domain is resolved through bootstrap, which has no detour. The remote
        // server detours through the proxy.
        outbound["domain_resolver"] = "bootstrap";
        var inbound = tun ? new JsonObject
        {
            ["type"] = "tun", ["tag"] = "evralix-tun", ["interface_name"] = "EVRALIX",
            ["address"] = new JsonArray("172.30.255.1/30", "fdfe:dcba:9876::1/126"),
            ["mtu"] = 1400, ["auto_route"] = true, ["strict_route"] = true, ["stack"] = "mixed"
        } : new JsonObject
        {
            ["type"] = "mixed", ["tag"] = "test-only", ["listen"] = "127.0.0.1", ["listen_port"] = apiPort + 1
        };
        var result = new JsonObject
        {
            ["log"] = new JsonObject { ["disabled"] = true },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray(
                    new JsonObject { ["type"] = "https", ["tag"] = "bootstrap", ["server"] = "1.1.1.1" },
                    new JsonObject { ["type"] = "https", ["tag"] = "remote", ["server"] = "1.1.1.1", ["detour"] = "proxy" }),
                ["final"] = "remote", ["strategy"] = "prefer_ipv4"
            },
            ["inbounds"] = new JsonArray(inbound), ["outbounds"] = new JsonArray(outbound),
            ["route"] = new JsonObject
            {
                ["auto_detect_interface"] = true, ["default_domain_resolver"] = "bootstrap",
                ["rules"] = new JsonArray(
                    new JsonObject { ["action"] = "sniff" },
                    new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" }),
                ["final"] = "proxy"
            },
            ["experimental"] = new JsonObject
            {
                ["clash_api"] = new JsonObject
                {
                    ["external_controller"] = "127.0.0.1:" + apiPort, ["secret"] = secret,
                    ["access_control_allow_origin"] = new JsonArray("http://127.0.0.1"),
                    ["access_control_allow_private_network"] = false
                }
            }
        };
        // DNS 和 TCP/TLS 使用正在连接的那个入口，避免把主连通性转到另一台中转
        if (DnsProbe.China(node))
        {
            ((JsonArray)result["dns"]!["servers"]!)[1] = new JsonObject
            {
                ["type"] = "udp", ["tag"] = "remote", ["server"] = "223.5.5.5", ["detour"] = "proxy"
            };
            // For cn nodes, remote becomes plain UDP to the same resolver DnsProbe.Resolver
            // returns, and only IPv4 answers are requested.
            result["dns"]!["strategy"] = "ipv4_only";
        }
        if (dnsProbePort is { } port)
        {
            // The probe is allowed only with the isolated mixed inbound, never alongside TUN.
            if (tun || port is < 1 or > 65535)
                throw new ArgumentException("DNS probe requires isolated listener");
            // Datagrams that Measure sends to this loopback port are readdressed to the region's
            // resolver on port 53.
            result["inbounds"]!.AsArray().Add(new JsonObject
            {
                ["type"] = "direct", ["tag"] = "dns-probe", ["listen"] = "127.0.0.1",
                ["listen_port"] = port, ["network"] = "udp",
                ["override_address"] = DnsProbe.Resolver(node), ["override_port"] = 53
            });
            var rules = result["route"]!["rules"]!.AsArray();
            // Inserting at index 0 places this rule ahead of the sniff and hijack-dns rules, so
            // probe queries route straight to the proxy.
            rules.Insert(0, new JsonObject { ["inbound"] = new JsonArray("dns-probe"), ["action"] = "route", ["outbound"] = "proxy" });
        }
        return result;
    }
}
