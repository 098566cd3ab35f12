using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
namespace EVRALIX.Core;

public static class CoreHashes
{
    public static readonly Dictionary<string, string> Values = new()
    {
        ["amd64"] = "aad0ede010eafa7b277e520464f3a66fde820103d737eff739f40f3cc9451dcc", ["arm64"] = "0ce5fbdad0c28fed8ee92f5e011db5a6eca9ec3a4c310f9a03d92f9162977d6e"
    };
}

public sealed class Api : IDisposable
{
    public const string Origin = "https://connect.vpnservice.example";
    public const string ApiOrigin = "https://api.vpnservice.example";
    public string Token { get; set; } = "";
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    public async Task<JsonObject> Request(string path, JsonObject? body = null, bool anonymous = false)
    {
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, ApiOrigin + "/portal/api/v1/" + path);
        if (!anonymous) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
        if (body != null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        // Headers-read mode lets the body be read as text before the size check.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        string text = await response.Content.ReadAsStringAsync();
        // Responses over 1,048,576 characters are rejected before parsing.
        if (text.Length > 1024 * 1024) throw new InvalidOperationException("服务器响应过大");
        JsonObject json;
        // A non-JSON body is reported with the HTTP status code instead of a parse error.
        try { json = JsonNode.Parse(text)!.AsObject(); }
        catch { throw new InvalidOperationException("服务器暂时无法访问，请稍后重试（" + (int)response.StatusCode + "）"); }
        // An authenticated 401 clears Token so later calls go out with an empty bearer value until
        // it is set again.
        if (!response.IsSuccessStatusCode) { if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !anonymous) Token = ""; throw new InvalidOperationException(json["error"]?.ToString() ?? "请求失败"); }
        return json;
    }
    public void Dispose() => http.Dispose();
}
