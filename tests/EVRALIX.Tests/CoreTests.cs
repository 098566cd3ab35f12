/*
 * Tests the region label from host and name, the refusal of a core file whose hash does not match,
 * and the early failure of the acceptance check when no network probe can run. Tests in the
 * assembly run one at a time.
 */
using EVRALIX.Core;
using Xunit;
// Serial, so the timed DNS samples are not slowed by the other tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace EVRALIX.Tests;

public class CoreTests
{
    [Theory]
    [InlineData("node.example.cn", "Tokyo", "cn")]
    [InlineData("a.example.com", "🇨🇳 上海 01", "cn")]
    [InlineData("a.example.com", "China Telecom", "cn")]
    [InlineData("a.example.com", "CNAME Chinatown", "")]
    public void RegionSaysCnOnlyForChina(string host, string name, string region) => Assert.Equal(region, NodeLabel.Region(host, name));

    [Fact]
    public async Task CoreWithWrongHashIsRefusedAndNotStarted()
    {
        // A shell script is put where the core executable goes; if it were ever run it would
        // create the marker file.
        string core = Path.Combine(AppContext.BaseDirectory, "core", "sing-box.exe"), marker = Path.Combine(AppContext.BaseDirectory, "core", "started");
        Directory.CreateDirectory(Path.GetDirectoryName(core)!);
        File.WriteAllText(core, "#!/bin/sh\ntouch '" + marker + "'\n");
        // The script is made executable, so it is the hash check and not file permissions that
        // keeps Start from running it.
        File.SetUnixFileMode(core, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var manager = new CoreManager();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => manager.Start(NodeConfig.Parse("trojan://secret@a.example.com:443#A")));
        Assert.Equal("sing-box 核心文件缺失或已被修改，请重新安装客户端", error.Message);
        // Neither a running manager nor a marker file may exist, so the core is refused before it
        // is launched.
        Assert.False(manager.Running || File.Exists(marker));
    }

    [Fact]
    public async Task AcceptanceWithoutAdapterFailsBeforeProbing()
    {
        // Run with no tunnel up, so the result has to report failure before any probe sends data.
        var result = await Acceptance.Connected();
        Assert.Equal(("FAIL", ClientUpdater.CurrentVersion, "InvalidOperationException", "Network probe failed"), (result["result"]!.ToString(), result["version"]!.ToString(), result["error_type"]!.ToString(), result["error"]!.ToString()));
        // No DNS or HTTPS probe ran, so nothing was sent.
        Assert.False(result.ContainsKey("dns_ok"));
    }
}
