using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using EVRALIX.Core;
using Xunit;
namespace EVRALIX.Tests;

/// <summary>
/// Starts stubs/Portal, the stand-in for the vendor portal and download host, on a folder of packages.
/// </summary>
public sealed class Portal : IDisposable
{
    /// <summary>
    /// Passed to the portal as its packages folder; tests put EVRALIX-&lt;version&gt;.zip files
    /// here.
    /// </summary>
    public readonly string Packages = Directory.CreateTempSubdirectory().FullName;
    private readonly Process process;

    public Portal()
    {
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "Portal"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        // The packages path goes after "--" so it reaches the program rather than dotnet run; the
        // environment variable lowers the default log level to Warning.
        process = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { "run", "--project", Path.Combine(root, "stubs", "Portal"), "--", Packages }, Environment = { ["Logging__LogLevel__Default"] = "Warning" } })!;
        // Polls every 500 ms until port 443 accepts a TCP connection. The exception filter
        // swallows refusals only while the two minutes have not run out and the process is alive,
        // so a failed start surfaces as a SocketException.
        for (var deadline = DateTime.UtcNow.AddMinutes(2); ; Thread.Sleep(500))
        {
            try { using var client = new TcpClient("127.0.0.1", 443); return; }
            catch (SocketException) when (DateTime.UtcNow < deadline && !process.HasExited) { }
        }
    }

    /// <summary>
    /// Kill(true) ends the whole process tree, which includes the program that dotnet run started.
    /// </summary>
    public void Dispose() { process.Kill(true); process.Dispose(); }
}

public class PortalTests(Portal portal) : IClassFixture<Portal>
{
    // An install of an earlier version, with the two files Apply requires.
    private static string Install()
    {
        // Both files hold "old", so a test can tell which files the update replaced.
        string target = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(target, "core"));
        File.WriteAllText(Path.Combine(target, "EVRALIX.exe"), "old");
        File.WriteAllText(Path.Combine(target, "core", "sing-box.exe"), "old");
        return target;
    }

    // The id of a process that has exited, as the client has when Apply runs.
    private static int Exited()
    {
        // The Unix true command exits at once; waiting for it makes sure the id belongs to a
        // process that has exited.
        using var exited = Process.Start("true");
        exited.WaitForExit();
        return exited.Id;
    }

    [Fact]
    public async Task UpdateIsDownloadedStagedAndInstalled()
    {
        // Version 99.0.0 lies ahead of the client version, and every entry sits under one top
        // folder.
        UpdatePackageTests.Zip(Path.Combine(portal.Packages, "EVRALIX-99.0.0.zip"), "EVRALIX-99.0.0/EVRALIX.exe", "EVRALIX-99.0.0/core/sing-box.exe");
        var updater = new ClientUpdater();
        // The first check downloads, verifies and stages the package; the second returns null
        // because it is already staged.
        Assert.Equal("新版 99.0.0 已自动下载并校验，退出客户端后自动安装，下次打开生效。", await updater.Check());
        Assert.Null(await updater.Check());

        // The cache folder is relative to the working directory and may hold jobs of earlier runs,
        // so the newest job.json is taken.
        string staged = Directory.GetFiles("EVRALIX-UpdateCache", "job.json", SearchOption.AllDirectories).OrderBy(File.GetLastWriteTimeUtc).Last();
        var job = JsonSerializer.Deserialize<ClientUpdater.InstallJob>(File.ReadAllText(staged))!;
        string target = Install();
        // The job is rewritten to aim at a throwaway install and an exited parent, so Apply
        // replaces nothing in the test's own folder.
        File.WriteAllText(staged, JsonSerializer.Serialize(job with { Target = target, Parent = Exited() }));
        ClientUpdater.Apply(staged);
        Assert.Equal("更新完成", File.ReadAllText(Path.Combine(Path.GetDirectoryName(staged)!, "result.txt")));
        Assert.Equal("EVRALIX-99.0.0/core/sing-box.exe", File.ReadAllText(Path.Combine(target, "core", "sing-box.exe")));
    }

    [Fact]
    public void FailedInstallIsRolledBack()
    {
        // plugins/blocked.dll is the entry made to fail; added.dll is new, so after rollback it
        // must be gone.
        string zip = UpdatePackageTests.Zip(Path.Combine(Directory.CreateTempSubdirectory().FullName, "update.zip"), "v2/EVRALIX.exe", "v2/added.dll", "v2/core/sing-box.exe", "v2/plugins/blocked.dll");
        string target = Install();
        // A folder where a file goes makes that copy fail; subfolders are copied after the top level.
        Directory.CreateDirectory(Path.Combine(target, "plugins", "blocked.dll"));
        string job = Path.Combine(Path.GetDirectoryName(zip)!, "job.json");
        // The job is written by hand with the zip's own hash and length, so no portal is involved.
        File.WriteAllText(job, JsonSerializer.Serialize(new ClientUpdater.InstallJob(target, zip, UpdatePackageTests.Hash(zip), new FileInfo(zip).Length, Exited())));
        ClientUpdater.Apply(job);
        // Apply records its outcome in result.txt beside the job file.
        Assert.StartsWith("更新失败", File.ReadAllText(Path.Combine(Path.GetDirectoryName(job)!, "result.txt")));
        Assert.Equal(("old", "old", false), (File.ReadAllText(Path.Combine(target, "EVRALIX.exe")), File.ReadAllText(Path.Combine(target, "core", "sing-box.exe")), File.Exists(Path.Combine(target, "added.dll"))));
    }

    [Fact]
    public async Task ApiAnswersAnonymousCallsAndClearsTokenOn401()
    {
        // The token is set, but an anonymous request still gets an answer; the next authenticated
        // call hits the portal's catch-all 401 route, its error text becomes the exception
        // message, and the token is emptied.
        using var api = new Api { Token = "expired" };
        Assert.NotNull((await api.Request("client-updates/?platform=windows&arch=x64", anonymous: true))["available"]);
        Assert.Equal("登录已失效，请重新登录。", (await Assert.ThrowsAsync<InvalidOperationException>(() => api.Request("account/"))).Message);
        Assert.Equal("", api.Token);
    }
}
