/*
 * Tests UpdatePackage: comparing version strings, accepting download URLs only on the exact
 * download host and path, and extracting a package. Extraction drops the single top folder and
 * refuses packages with a wrong size or hash, unsafe or duplicate paths, more than one top folder
 * or no core file. Zip and Hash are also used by PortalTests to build and describe packages.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using EVRALIX.Core;
using Xunit;
namespace EVRALIX.Tests;

public class UpdatePackageTests
{
    // A zip at PATH whose entries hold their own names as text.
    public static string Zip(string path, params string[] names)
    {
        // Each entry holds its own name as text, so a test can tell which entry ended up at a
        // given path.
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (string name in names)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(name);
        return path;
    }
    /// <summary>
    /// Uppercase hex SHA-256 of the whole file, as passed to Extract and written into install jobs.
    /// </summary>
    public static string Hash(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
    /// <summary>
    /// One temp folder for all tests in this class; Guid names keep the cases apart.
    /// </summary>
    private static readonly string Folder = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// An unparsable version such as "1.x" never counts as newer.
    /// </summary>
    [Theory]
    [InlineData("1.2.0", "1.1.9", true)]
    [InlineData("1.0.0", "1.0.1", false)]
    [InlineData("1.x", "1.0.0", false)]
    public void NewerComparesVersions(string remote, string current, bool newer) => Assert.Equal(newer, UpdatePackage.Newer(remote, current));

    /// <summary>
    /// Only the exact host on the default port, with no user info or query and the windows download
    /// path, is accepted; a longer host that merely starts with the same name is refused.
    /// </summary>
    [Theory]
    [InlineData("https://downloads.vendor.example/portal/download/windows/EVRALIX-1.2.0.zip", true)]
    [InlineData("https://downloads.vendor.example.evil.test/portal/download/windows/a.zip", false)]
    [InlineData("https://downloads.vendor.example:8443/portal/download/windows/a.zip", false)]
    [InlineData("https://user@downloads.vendor.example/portal/download/windows/a.zip", false)]
    [InlineData("https://downloads.vendor.example/portal/download/windows/a.zip?x=1", false)]
    [InlineData("https://downloads.vendor.example/portal/download/macos/a.zip", false)]
    public void TrustedUrlTakesOnlyTheDownloadHost(string url, bool trusted) => Assert.Equal(trusted, UpdatePackage.TrustedUrl(new Uri(url)));

    [Fact]
    public void ExtractLandsFilesWithoutTopFolder()
    {
        // The "v2/" directory entry is included, and files still land without the v2 folder.
        string zip = Zip(Path.Combine(Folder, "good.zip"), "v2/", "v2/EVRALIX.exe", "v2/core/sing-box.exe");
        string destination = Path.Combine(Folder, "good");
        UpdatePackage.Extract(zip, destination, Hash(zip), new FileInfo(zip).Length);
        Assert.Equal("v2/core/sing-box.exe", File.ReadAllText(Path.Combine(destination, "core", "sing-box.exe")));
        Assert.True(File.Exists(Path.Combine(destination, "EVRALIX.exe")));
    }

    [Theory]
    [InlineData("v2/EVRALIX.exe v2/core/sing-box.exe", 1, false, "更新包大小不正确")]
    [InlineData("v2/EVRALIX.exe v2/core/sing-box.exe", 0, true, "更新包校验失败")]
    [InlineData("v2/EVRALIX.exe v2/../x.dll", 0, false, "更新包路径无效")]
    [InlineData("v2/EVRALIX.exe v2/evralix.EXE", 0, false, "更新包文件重复")]
    [InlineData("v2/EVRALIX.exe v3/x.dll", 0, false, "更新包目录无效")]
    [InlineData("v2/EVRALIX.exe", 0, false, "更新包缺少运行组件")]
    public void ExtractRefusesBadPackages(string names, int extraBytes, bool wrongHash, string message)
    {
        string zip = Zip(Path.Combine(Folder, Guid.NewGuid() + ".zip"), names.Split(' '));
        string hash = wrongHash ? new string('0', 64) : Hash(zip);
        var error = Assert.Throws<InvalidDataException>(() => UpdatePackage.Extract(zip, Path.Combine(Folder, Guid.NewGuid().ToString()), hash, new FileInfo(zip).Length + extraBytes));
        Assert.Equal(message, error.Message);
    }
}
