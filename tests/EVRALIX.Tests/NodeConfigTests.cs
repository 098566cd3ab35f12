/*
 * Tests NodeConfig: parsing vless, vmess, trojan and shadowsocks share links into nodes whose
 * outbound JSON is checked field by field, refusing bad links with a message of their own,
 * building whole configurations for the tunnel and for an isolated DNS probe, and pinning a node's
 * server to a literal IP. Each test builds its nodes from link strings with Parse, then reads the
 * resulting JSON nodes.
 */
using System.Text;
using System.Text.Json.Nodes;
using EVRALIX.Core;
using Xunit;
namespace EVRALIX.Tests;

public class NodeConfigTests
{
    private const string Id = "b831381d-6324-4d53-ad4f-8cda48b30811";
    /// <summary>
    /// Standard Base64 with '=' padding; the SIP002 case trims the padding so unpadded user info is
    /// covered.
    /// </summary>
    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    /// <summary>
    /// A vmess link is Base64 of a JSON object; only aid varies, so "0" parses and "64" is refused.
    /// </summary>
    private static string Vmess(string aid) => "vmess://" + Base64($$"""{"add":"v.example.com","port":"443","id":"{{Id}}","aid":"{{aid}}","net":"grpc","path":"svc","tls":"tls","ps":"VM"}""");

    [Fact]
    public void ParsesEachProtocol()
    {
        // The fragment is percent-decoded UTF-8 and becomes the node name; pbk and sid go under
        // tls.reality, and sni becomes tls.server_name.
        var reality = NodeConfig.Parse($"vless://{Id}@r.example.com:443?security=reality&pbk=KEY&sid=ab&sni=www.example.org&flow=xtls-rprx-vision#%E6%97%A5%E6%9C%AC");
        Assert.Equal(("日本", "vless", "xtls-rprx-vision"), (reality.Name, reality.Outbound["type"]!.ToString(), reality.Outbound["flow"]!.ToString()));
        Assert.Equal("""{"enabled":true,"public_key":"KEY","short_id":"ab"}""", reality.Outbound["tls"]!["reality"]!.ToJsonString());
        Assert.Equal("www.example.org", reality.Outbound["tls"]!["server_name"]!.ToString());

        // path is percent-decoded ("%2Fws" gives "/ws") and host becomes a Host header; with no
        // security parameter no tls object is written at all.
        var ws = NodeConfig.Parse($"vless://{Id}@w.example.com:8443?type=ws&host=cdn.example.com&path=%2Fws");
        Assert.Equal("""{"type":"ws","path":"/ws","headers":{"Host":"cdn.example.com"}}""", ws.Outbound["transport"]!.ToJsonString());
        Assert.Null(ws.Outbound["tls"]);

        // The JSON port "443" comes out as the number 443, aid "0" maps to security "auto", the
        // grpc path becomes service_name, and tls server_name falls back to the address.
        var vmess = NodeConfig.Parse(Vmess("0"));
        Assert.Equal(("VM", 443, "auto", Id), (vmess.Name, vmess.Port, vmess.Outbound["security"]!.ToString(), vmess.Outbound["uuid"]!.ToString()));
        Assert.Equal("""{"type":"grpc","service_name":"svc"}""", vmess.Outbound["transport"]!.ToJsonString());
        Assert.Equal("v.example.com", vmess.Outbound["tls"]!["server_name"]!.ToString());

        // With no fragment the name falls back to the host, and trojan gets TLS enabled with the
        // host as server name.
        var trojan = NodeConfig.Parse("trojan://pass@t.example.com:443");
        Assert.Equal(("t.example.com", "pass", true), (trojan.Name, trojan.Outbound["password"]!.ToString(), (bool)trojan.Outbound["tls"]!["enabled"]!));
        Assert.Equal("t.example.com", trojan.Outbound["tls"]!["server_name"]!.ToString());

        // SIP002 form: only the method and password are Base64, the host and port stay plain.
        var sip002 = NodeConfig.Parse("ss://" + Base64("aes-256-gcm:secret").TrimEnd('=') + "@s.example.com:8388#SS");
        Assert.Equal(("shadowsocks", "aes-256-gcm", "secret", 8388), (sip002.Outbound["type"]!.ToString(), sip002.Outbound["method"]!.ToString(), sip002.Outbound["password"]!.ToString(), sip002.Port));

        // Legacy form: the whole userinfo, host and port are Base64. The method ends at the first
        // colon, so the password keeps its own colon ("pa:ss").
        var legacy = NodeConfig.Parse("ss://" + Base64("chacha20-ietf-poly1305:pa:ss@s.example.com:8388") + "#Old");
        Assert.Equal(("Old", "s.example.com", "chacha20-ietf-poly1305", "pa:ss"), (legacy.Name, legacy.Host, legacy.Outbound["method"]!.ToString(), legacy.Outbound["password"]!.ToString()));
    }

    /// <summary>
    /// Each refusal has a distinct message; the last case checks a length limit with an
    /// 8192-character password.
    /// </summary>
    public static TheoryData<string, string> Refusals => new()
    {
        { "http://h.example.com:80", "暂不支持这条线路的协议" },
        { "trojan://@h.example.com:443", "线路参数不完整" },
        { "trojan://pass@h.example.com:443?allowInsecure=1", "线路要求跳过证书校验，已拒绝连接" },
        { "ss://YWVzLTI1Ni1nY206cA@h.example.com:8388?plugin=obfs-local", "暂不支持 Shadowsocks 插件线路" },
        { Vmess("64"), "不支持旧版 VMess alterId" },
        { "vless://not-a-uuid@h.example.com:443", "线路标识无效" },
        { $"vless://{Id}@h.example.com:443?security=reality", "REALITY 线路缺少公钥" },
        { $"vless://{Id}@h.example.com:443?type=kcp", "Windows 版暂不支持 kcp 传输，请选择其他线路" },
        { "trojan://" + new string('a', 8192) + "@h.example.com:443", "线路信息过长" },
    };

    [Theory, MemberData(nameof(Refusals))]
    public void RefusesWithItsOwnMessage(string link, string message) => Assert.Equal(message, Assert.Throws<FormatException>(() => NodeConfig.Parse(link)).Message);

    [Fact]
    public void ConfigChoosesInboundDnsAndProbe()
    {
        var node = NodeConfig.Parse("trojan://pass@t.example.com:443#Tokyo");
        // With only the node, a control port and a secret, the config gets a tun inbound and an
        // https DNS server as the second entry, and Parse itself adds no domain_resolver to the
        // outbound.
        var tun = NodeConfig.Config(node, 9090, "s");
        Assert.Equal("tun", tun["inbounds"]![0]!["type"]!.ToString());
        Assert.Equal("https", tun["dns"]!["servers"]![1]!["type"]!.ToString());
        Assert.Null(node.Outbound["domain_resolver"]);

        var isolated = NodeConfig.Config(NodeConfig.Parse("trojan://pass@t.example.com:443#上海 中国"), 9090, "s", false, 5353);
        Assert.Equal("""{"type":"mixed","tag":"test-only","listen":"127.0.0.1","listen_port":9091}""", isolated["inbounds"]![0]!.ToJsonString());
        Assert.Equal("""{"type":"udp","tag":"remote","server":"223.5.5.5","detour":"proxy"}""", isolated["dns"]!["servers"]![1]!.ToJsonString());
        Assert.Equal("ipv4_only", isolated["dns"]!["strategy"]!.ToString());
        Assert.Equal((5353, "223.5.5.5"), ((int)isolated["inbounds"]![1]!["listen_port"]!, isolated["inbounds"]![1]!["override_address"]!.ToString()));
        Assert.Equal("""{"inbound":["dns-probe"],"action":"route","outbound":"proxy"}""", isolated["route"]!["rules"]![0]!.ToJsonString());

        // Asking for tun mode and a probe port together is refused.
        Assert.Throws<ArgumentException>(() => NodeConfig.Config(node, 9090, "s", true, 5353));
    }

    [Fact]
    public void PinServerSetsLiteralIpOnACopy()
    {
        var node = NodeConfig.Parse("trojan://pass@t.example.com:443");
        // PinServer returns a copy: the copy's server is the IP while the original still holds the
        // host name, and TLS server_name keeps the host name. A host name in place of an IP is
        // refused.
        var pinned = NodeConfig.PinServer(node, "203.0.113.7");
        Assert.Equal(("203.0.113.7", "t.example.com"), (pinned.Outbound["server"]!.ToString(), node.Outbound["server"]!.ToString()));
        Assert.Equal("t.example.com", pinned.Outbound["tls"]!["server_name"]!.ToString());
        Assert.Throws<FormatException>(() => NodeConfig.PinServer(node, "t.example.com"));
    }
}
