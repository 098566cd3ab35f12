/*
 * Checks whether a remote version is newer, whether a download address matches one fixed location,
 * and unpacks an update zip into a destination folder. Extract checks the zip's size and SHA-256
 * hash before opening it, then validates and writes each entry, then requires two executables to
 * exist.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
namespace EVRALIX.Core;

public static class UpdatePackage
{
    /// <summary>
    /// Both strings must parse as System.Version or the result is false; comparison is per
    /// component, so "1.10" is newer than "1.9".
    /// </summary>
    public static bool Newer(string remote, string current) => System.Version.TryParse(remote, out var a) && System.Version.TryParse(current, out var c) && a > c;
    public static bool TrustedUrl(Uri uri) => uri.Scheme == "https" && uri.Host == "downloads.vendor.example" && uri.IsDefaultPort && uri.UserInfo == "" && uri.AbsolutePath.StartsWith("/portal/download/windows/", StringComparison.Ordinal) && uri.Query == "";
    public static void Extract(string zip, string destination, string hash, long bytes)
    {
        var info = new FileInfo(zip);
        if (info.Length != bytes || bytes <= 0 || bytes > 300_000_000)
            throw new InvalidDataException("更新包大小不正确");
        using (var input = File.OpenRead(zip)) if (!Convert.ToHexString(SHA256.HashData(input)).Equals(hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包校验失败");
        using var archive = ZipFile.OpenRead(zip);
        // Length is each entry's uncompressed size, so the sum caps unpacked volume.
        if (archive.Entries.Count == 0 || archive.Entries.Count > 2000 || archive.Entries.Sum(x => x.Length) > 1_000_000_000L)
            throw new InvalidDataException("更新包内容无效");
        string? root = null;
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            var parts = entry.FullName.Replace('\\', '/').Split('/');
            if (parts.Length < 2 || parts.Any(p => p is "." or ".." || p.Contains(':')) || parts[0].Length == 0) throw new InvalidDataException("更新包路径无效");
            // Every entry must share one top-level folder, which is stripped:
            // "pkg/core/sing-box.exe" becomes "core/sing-box.exe".
            root ??= parts[0]; if (root != parts[0]) throw new InvalidDataException("更新包目录无效");
            var rel = string.Join(Path.DirectorySeparatorChar, parts.Skip(1));
            // The root folder's own entry "pkg/" leaves an empty path and is skipped.
            if (rel.Length == 0) continue;
            var target = Path.GetFullPath(Path.Combine(destination, rel));
            // The appended separator stops a sibling folder such as "dest2" from passing the
            // prefix check.
            if (!target.StartsWith(Path.GetFullPath(destination) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包路径越界");
            if (entry.FullName.EndsWith('/')) { Directory.CreateDirectory(target); continue; }
            if (!files.Add(rel)) throw new InvalidDataException("更新包文件重复");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Without the overwrite flag, this throws if the file already exists.
            entry.ExtractToFile(target);
        }
        if (!File.Exists(Path.Combine(destination, "EVRALIX.exe")) || !File.Exists(Path.Combine(destination, "core", "sing-box.exe"))) throw new InvalidDataException("更新包缺少运行组件");
    }
}
