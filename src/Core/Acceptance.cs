/*
 * Builds a JSON report on whether traffic really flows through the adapter named "EVRALIX". It
 * snapshots that adapter's byte counters and resolves a host name. It reads egress IP and country
 * from a trace endpoint, times a 2 MiB download and a 512 KiB upload, then compares the counter
 * deltas. "result" starts as FAIL, becomes PASS only when every check holds, and otherwise becomes
 * CHECK_REQUIRED. Exceptions leave FAIL and add an error type and message.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
namespace EVRALIX.Core;

public static class Acceptance
{
    /// <summary>
    /// Throws if no adapter is named "EVRALIX"; the catch below reports it as a failure.
    /// </summary>
    private static IPInterfaceStatistics Stats() => NetworkInterface.GetAllNetworkInterfaces().First(n => n.Name == "EVRALIX").GetIPStatistics();
    public static async Task<JsonObject> Connected()
    {
        var result = new JsonObject { ["version"] = ClientUpdater.CurrentVersion, ["time_utc"] = DateTimeOffset.UtcNow.ToString("O"), ["result"] = "FAIL" };
        try
        {
            var before = Stats();
            long beforeRx = before.BytesReceived, beforeTx = before.BytesSent;
            using var dnsDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var dns = await Dns.GetHostAddressesAsync("www.microsoft.com", dnsDeadline.Token);
            result["dns_ok"] = dns.Length > 0;
            // UseProxy is false so a configured system proxy does not carry the probes.
            using var client = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
            string trace = await client.GetStringAsync("https://www.cloudflare.com/cdn-cgi/trace");
            var fields = trace.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=', 2)).Where(x => x.Length == 2).ToDictionary(x => x[0], x => x[1]);
            result["egress_ip"] = fields.GetValueOrDefault("ip", "");
            result["egress_country"] = fields.GetValueOrDefault("loc", "");
            result["https_ok"] = fields.ContainsKey("ip");
            var watch = Stopwatch.StartNew();
            var data = await client.GetByteArrayAsync("https://speed.cloudflare.com/__down?bytes=2097152");
            result["download_bytes"] = data.Length; result["download_seconds"] = watch.Elapsed.TotalSeconds;
            watch.Restart();
            using var payload = new ByteArrayContent(new byte[512 * 1024]); using var upload = await client.PostAsync("https://speed.cloudflare.com/__up", payload);
            upload.EnsureSuccessStatusCode();
            result["upload_bytes"] = 512 * 1024; result["upload_seconds"] = watch.Elapsed.TotalSeconds;
            // The pause comes before the second counter snapshot.
            await Task.Delay(1100);
            var after = Stats();
            long rx = after.BytesReceived - beforeRx, tx = after.BytesSent - beforeTx;
            result["adapter_rx_delta"] = rx; result["adapter_tx_delta"] = tx;
            // PASS needs the full 2,097,152 bytes downloaded, more than 1,048,576 bytes received
            // and more than 262,144 bytes sent on the adapter. That is over half of each transfer,
            // plus a DNS answer and an "ip" field.
            result["result"] = data.Length == 2_097_152 && rx > 1_048_576 && tx > 262_144 && dns.Length > 0 && fields.ContainsKey("ip") ? "PASS" : "CHECK_REQUIRED";
        }
        catch (Exception exception) { result["error_type"] = exception.GetType().Name; result["error"] = exception is TaskCanceledException ? "Network probe timed out" : exception is HttpRequestException ? "HTTPS or transfer probe failed" : "Network probe failed"; }
        return result;
    }
}
