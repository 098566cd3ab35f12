// Stand-in for the vendor's portal (api.vpnservice.example) and download host
// (downloads.vendor.example), which can't be reached from this machine. It serves the client-update
// answer and the downloads from a folder of EVRALIX-<version>.zip packages, and holds no accounts.
// Usage: dotnet run --project stubs/Portal -- PACKAGES_FOLDER (as root: it binds 127.0.0.1:443 and
// edits /etc/hosts).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

string folder = Path.GetFullPath(args.Length > 0 ? args[0] : "packages");
string[] hosts = ["api.vpnservice.example", "downloads.vendor.example"];
// The hosts file is the setting that points the client's own host names at this machine.
foreach (string host in hosts)
    if (!File.ReadLines("/etc/hosts").Any(line => line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Skip(1).Contains(host)))
        File.AppendAllText("/etc/hosts", "127.0.0.1 " + host + "\n");

// A self-signed certificate for both names, trusted through the current user's Root store.
using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=EVRALIX portal stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
foreach (string host in hosts) names.AddDnsName(host);
request.CertificateExtensions.Add(names.Build());
var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
{
    store.Open(OpenFlags.ReadWrite);
    // Certificates of earlier runs go, so the store holds only the one in use.
    foreach (var old in store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, certificate.Subject, false)) store.Remove(old);
    store.Add(X509CertificateLoader.LoadCertificate(certificate.Export(X509ContentType.Cert)));
}

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapGet("/portal/api/v1/client-updates/", () =>
{
    // The newest package by the version in its name; the answer is computed from the file itself.
    var newest = Directory.GetFiles(folder, "EVRALIX-*.zip")
        .Select(path => (Path: path, Version: Version.TryParse(Path.GetFileNameWithoutExtension(path)["EVRALIX-".Length..], out var version) ? version : null))
        .Where(package => package.Version != null).OrderBy(package => package.Version).LastOrDefault();
    if (newest.Path == null) return Results.Json(new { available = false });
    using var input = File.OpenRead(newest.Path);
    return Results.Json(new
    {
        available = true, version = newest.Version!.ToString(),
        url = "https://downloads.vendor.example/portal/download/windows/" + Path.GetFileName(newest.Path),
        sha256 = Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant(), bytes = input.Length
    });
});
app.MapGet("/portal/download/windows/{name}", (string name) =>
    Path.GetFileName(name) == name && File.Exists(Path.Combine(folder, name)) ? Results.File(Path.Combine(folder, name), "application/zip") : Results.NotFound());
app.Map("/portal/api/v1/{**path}", () => Results.Json(new { error = "登录已失效，请重新登录。" }, statusCode: 401));
app.Run();
