/*
 * CoreHashes pins one SHA-256 digest per architecture for the bundled core executable.
 * CoreManager.Start stops any previous core, checks the executable against that digest, and picks
 * a loopback API port and a random secret. It writes a NodeConfig file to the temp folder,
 * launches the core, and polls its /version endpoint until it answers. Stop kills the process tree
 * and deletes the config. Api sends JSON requests to the portal API with a bearer token and turns
 * error responses into exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
namespace EVRALIX.Core;

public static class CoreHashes
{
    /// <summary>
    /// Keys match the architecture names computed in Start. Start compares the digests
    /// case-insensitively against Convert.ToHexString's uppercase output.
    /// </summary>
    public static readonly Dictionary<string, string> Values = new()
    {
        ["amd64"] = "aad0ede010eafa7b277e520464f3a66fde820103d737eff739f40f3cc9451dcc", ["arm64"] = "0ce5fbdad0c28fed8ee92f5e011db5a6eca9ec3a4c310f9a03d92f9162977d6e"
    };
}

/// <summary>
/// Runs the bundled sing-box core for one node; only the build pinned in CoreHashes is started.
/// </summary>
public sealed class CoreManager
{
    private Process? process;
    private string? configFile;
    public bool Running => process != null;

    public async Task Start(Node node, int? dnsProbePort = null)
    {
        Stop();
        string core = Path.Combine(AppContext.BaseDirectory, "core", "sing-box.exe");
        // Any architecture other than x64 or Arm64 maps to "", which has no entry, so Start
        // refuses to run.
        string arch = RuntimeInformation.ProcessArchitecture switch { Architecture.X64 => "amd64", Architecture.Arm64 => "arm64", _ => "" };
        string hash = "";
        // A missing file leaves hash empty, and an empty hash never matches a pinned digest.
        if (File.Exists(core)) using (var input = File.OpenRead(core)) hash = Convert.ToHexString(SHA256.HashData(input));
        if (!CoreHashes.Values.TryGetValue(arch, out var pinned) || !hash.Equals(pinned, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("sing-box 核心文件缺失或已被修改，请重新安装客户端");
        int apiPort = FreePort();
        // Sixteen random bytes give a 32-character hex secret. It is written into the config and
        // sent as the bearer token in the readiness probe.
        string secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        configFile = Path.Combine(Path.GetTempPath(), "evralix-" + Guid.NewGuid().ToString("N") + ".json");
        // A null dnsProbePort passes true as the fourth argument. A given port passes false
        // together with that port.
        await File.WriteAllTextAsync(configFile, NodeConfig.Config(node, apiPort, secret, dnsProbePort == null, dnsProbePort).ToJsonString());
        process = Process.Start(new ProcessStartInfo(core) { UseShellExecute = false, CreateNoWindow = true, ArgumentList = { "run", "-c", configFile } });
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", secret);
        // The core counts as started once its clash API answers with this secret, within 15 seconds.
        for (var deadline = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < deadline && process is { HasExited: false }; await Task.Delay(200))
        {
            // Refused connections, 2-second timeouts and non-success statuses all retry after 200
            // ms until the deadline passes or the process exits.
            try { using var response = await http.GetAsync("http://127.0.0.1:" + apiPort + "/version"); if (response.IsSuccessStatusCode) return; }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
        }
        // Reached on timeout or early exit. Stop removes the process and the config before the
        // error is raised.
        Stop();
        throw new InvalidOperationException("sing-box 核心启动失败，请检查线路或稍后重试");
    }

    public void Stop()
    {
        // Kill(true) ends the whole process tree. Errors are swallowed so Stop works from any
        // state, including a half-finished Start.
        if (process != null) try { if (!process.HasExited) { process.Kill(true); process.WaitForExit(5000); } process.Dispose(); } catch { }
        process = null;
        // The config holds the clash API secret, so it does not outlive the core.
        if (configFile != null) try { File.Delete(configFile); } catch { }
        configFile = null;
    }

    /// <summary>
    /// A free loopback port whose next port is free too, since the isolated config listens there.
    /// </summary>
    private static int FreePort()
    {
        // Port 0 asks the OS for an ephemeral port. If port + 1 is busy, or is out of range when
        // the port is 65535, the loop tries another. Both listeners are disposed on return,
        // releasing the ports for the core.
        while (true)
        {
            using var api = new TcpListener(IPAddress.Loopback, 0);
            api.Start();
            int port = ((IPEndPoint)api.LocalEndpoint).Port;
            try { using var next = new TcpListener(IPAddress.Loopback, port + 1); next.Start(); return port; }
            catch (SocketException) { }
            catch (ArgumentOutOfRangeException) { }
        }
    }
}

public sealed class Api : IDisposable
{
    public const string Origin = "https://connect.vpnservice.example";
    public const string ApiOrigin = "https://api.vpnservice.example";
    public string Token { get; set; } = "";
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    public async Task<JsonObject> Request(string path, JsonObject? body = null, bool anonymous = false)
    {
        // A null body means GET, otherwise POST with a JSON body. A path such as "client-updates/"
        // is appended to the versioned prefix.
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, ApiOrigin + "/portal/api/v1/" + path);
        if (!anonymous) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
        if (body != null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        string text = await response.Content.ReadAsStringAsync();
        // The whole body is read first. Bodies longer than 1,048,576 characters are rejected
        // before parsing.
        if (text.Length > 1024 * 1024) throw new InvalidOperationException("服务器响应过大");
        JsonObject json;
        // A body that is not JSON, or is JSON but not an object, becomes a message carrying the
        // numeric status code.
        try { json = JsonNode.Parse(text)!.AsObject(); }
        catch { throw new InvalidOperationException("服务器暂时无法访问，请稍后重试（" + (int)response.StatusCode + "）"); }
        // A 401 on an authenticated request clears Token. The exception text comes from the body's
        // "error" field when it is present.
        if (!response.IsSuccessStatusCode) { if (response.StatusCode == HttpStatusCode.Unauthorized && !anonymous) Token = ""; throw new InvalidOperationException(json["error"]?.ToString() ?? "请求失败"); }
        return json;
    }
    public void Dispose() => http.Dispose();
}
