/*
 * Finds a newer client build, downloads and validates it, and installs it only after the client
 * exits. Check fetches release metadata, streams the package under a size cap, and validates it
 * through UpdatePackage.Extract. It then copies the running executable into the same per-attempt
 * folder and writes an InstallJob there. InstallOnExit launches that copy with --apply-update.
 * Apply runs in that new process: it waits for the old client, re-validates the package, and
 * overwrites the install directory with per-file backups, rolling back on any failure. A non-null
 * jobFile means an update is staged and blocks further checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EVRALIX.Core;
namespace EVRALIX;

public sealed class ClientUpdater
{
    public static string CurrentVersion => typeof(ClientUpdater).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    private DateTime lastCheck = DateTime.MinValue;
    private string? jobFile;
    private bool checking;
    public record Release(bool Available, string? Version, string? Url, string? Sha256, long Bytes);
    public record InstallJob(string Target, string Zip, string Hash, long Bytes, int Parent);

    public async Task<string?> Check()
    {
        // Returns null, meaning nothing to report, while a check is running, once an update is
        // staged, or within 5 seconds of the last attempt.
        if (checking || jobFile != null || (DateTime.UtcNow - lastCheck).TotalSeconds < 5) return null;
        checking = true; lastCheck = DateTime.UtcNow; string? folder = null;
        try
        {
            // With redirects off, a 3xx answer fails EnsureSuccessStatusCode, so the bytes can
            // only come from the URL that passed TrustedUrl.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };
            string arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            using var checkTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            string json = await http.GetStringAsync("https://api.vpnservice.example/portal/api/v1/client-updates/?platform=windows&arch=" + arch, checkTimeout.Token);
            var release = JsonSerializer.Deserialize<Release>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The full four-part assembly version is compared here, not the three-part
            // CurrentVersion.
            string current = typeof(ClientUpdater).Assembly.GetName().Version?.ToString() ?? "0.0.0";
            if (release is null || !release.Available || !UpdatePackage.Newer(release.Version, current)) return null;
            // A missing or relative URL, an untrusted host, or a declared size outside 1 to
            // 300,000,000 bytes throws into the catch below, which returns the retry message.
            if (!Uri.TryCreate(release.Url, UriKind.Absolute, out Uri? url) || !UpdatePackage.TrustedUrl(url) || release.Bytes <= 0 || release.Bytes > 300_000_000) throw new InvalidDataException();
            // Each attempt gets its own GUID-named folder, so files from an earlier failed attempt
            // never mix with a new download.
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EVRALIX-UpdateCache", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string zip = Path.Combine(folder, "update.zip");
            using var downloadTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            using (HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, downloadTimeout.Token))
            {
                response.EnsureSuccessStatusCode();
                using (Stream source = await response.Content.ReadAsStreamAsync()) using (FileStream target = File.Create(zip))
                {
                    byte[] buffer = new byte[65536];
                    long total = 0;
                    int count;
                    // The running total is checked before each write. With Bytes = 1,000, a stream
                    // that reaches 1,001 bytes throws, and the file stays at most the declared
                    // size.
                    while ((count = await source.ReadAsync(buffer, downloadTimeout.Token)) > 0)
                    {
                        total += count;
                        if (total > release.Bytes) throw new InvalidDataException();
                        await target.WriteAsync(buffer.AsMemory(0, count), downloadTimeout.Token);
                    }
                }
            }
            // Extraction here only proves the package matches the expected hash and size before a
            // job is recorded. Apply extracts again from the zip rather than reusing this folder.
            UpdatePackage.Extract(zip, Path.Combine(folder, "validated"), release.Sha256!, release.Bytes);
            // The installer runs from this copy outside the install directory, so it can overwrite
            // the installed EVRALIX.exe.
            File.Copy(Environment.ProcessPath!, Path.Combine(folder, "EVRALIX.exe"));
            jobFile = Path.Combine(folder, "job.json");
            // Setting jobFile marks the update as staged. The recorded process id is what Apply
            // waits on before touching files.
            File.WriteAllText(jobFile, JsonSerializer.Serialize(new InstallJob(AppContext.BaseDirectory, zip, release.Sha256!, release.Bytes, Environment.ProcessId)));
            return "新版 " + release.Version + " 已自动下载并校验，退出客户端后自动安装，下次打开生效。";
        }
        catch
        {
            // Any failure clears the staged job and deletes the attempt folder, so the next check
            // starts clean.
            jobFile = null;
            if (folder != null) try { Directory.Delete(folder, true); } catch { }
            return "自动更新暂未完成，下次打开会重试；当前版本可继续使用。";
        }
        finally { checking = false; }
    }
    public void InstallOnExit()
    {
        if (jobFile == null) return;
        // Clearing jobFile after the launch means a second call starts nothing.
        Process.Start(new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(jobFile)!, "EVRALIX.exe")) { UseShellExecute = false, ArgumentList = { "--apply-update", jobFile } });
        jobFile = null;
    }
    public static void Apply(string jobFile)
    {
        string? target = null; var backups = new List<(string Target, string? Backup)>();
        try
        {
            var job = JsonSerializer.Deserialize<InstallJob>(File.ReadAllText(jobFile))!;
            target = Path.GetFullPath(job.Target);
            // The target must already contain both the client executable and the core before
            // anything is overwritten.
            if (!File.Exists(Path.Combine(target, "EVRALIX.exe")) || !File.Exists(Path.Combine(target, "core", "sing-box.exe"))) throw new InvalidDataException();
            // Waits up to 60 seconds for the old client and gives up silently if it is still
            // running. ArgumentException means that process has already exited.
            try { using Process p = Process.GetProcessById(job.Parent); if (!p.WaitForExit(60000)) return; } catch (ArgumentException) { }
            using Mutex mutex = new(true, @"Local\EVRALIX-Windows-Client", out bool created);
            // If the name already exists, a client was started again meanwhile, so the install is
            // abandoned.
            if (!created) return;
            string dir = Path.GetDirectoryName(jobFile)!;
            string stage = Path.Combine(dir, "install");
            UpdatePackage.Extract(job.Zip, stage, job.Hash, job.Bytes);
            foreach (string source in Directory.GetFiles(stage, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(stage, source); string destination = Path.Combine(target, relative);
                // Every existing directory from the destination's parent up to the root is
                // checked, and a reparse point anywhere aborts the install into the catch below.
                for (var directory = new DirectoryInfo(Path.GetDirectoryName(destination)!); directory != null; directory = directory.Parent)
                    if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException();
                if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) throw new IOException();
                // An existing file is copied to backup under the same relative path. A new file
                // gets a null backup, which tells rollback to delete it.
                string? backup = File.Exists(destination) ? Path.Combine(dir, "backup", relative) : null;
                if (backup != null) { Directory.CreateDirectory(Path.GetDirectoryName(backup)!); File.Copy(destination, backup); }
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // The entry is recorded before the overwrite, so a copy that fails partway is
                // still restored.
                backups.Add((destination, backup));
                File.Copy(source, destination, true);
            }
            File.WriteAllText(Path.Combine(dir, "result.txt"), "更新完成");
        }
        catch
        {
            // Rollback walks the entries in reverse order, restoring each backup or deleting each
            // new file. Errors are swallowed per entry so one failure does not stop the rest.
            foreach ((string location, string? saved) in backups.AsEnumerable().Reverse()) try { if (saved != null) File.Copy(saved, location, true); else File.Delete(location); } catch { }
            try { File.WriteAllText(Path.Combine(Path.GetDirectoryName(jobFile)!, "result.txt"), "更新失败，已尝试恢复原版本。请从官网下载新版。"); } catch { }
        }
    }
}
