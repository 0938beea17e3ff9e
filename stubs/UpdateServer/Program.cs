// A stand-in for the game's update and support server, which cannot be had here. It answers the
// few requests MirageCheck makes, on 127.0.0.1 only, from a patch folder given at start:
//   dotnet run --project stubs/UpdateServer -- --patch DIR [--pin-file FILE] [--maintenance]
// Point the program at it with MIRAGE_CHECK_HOST=127.0.0.1 and MIRAGE_CHECK_PIN=<the pin it prints>.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

string? Option(string name) => Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var patch = Path.GetFullPath(Option("--patch") ?? throw new ArgumentException("--patch DIR is needed"));
var pinFile = Option("--pin-file");
var maintenance = args.Contains("--maintenance");
// Reports are kept beside the patch folder, one file each, named by the ID they were given.
var reports = Path.Combine(Path.GetDirectoryName(patch)!, "reports");

// A new self-signed certificate each start; the program trusts it only through its pin.
using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddIpAddress(IPAddress.Loopback);
request.CertificateExtensions.Add(names.Build());
var certificate = X509CertificateLoader.LoadPkcs12(
    request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)).Export(X509ContentType.Pfx), null);
var pin = "sha256/" + Convert.ToBase64String(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, 8443, l => l.UseHttps(certificate));
    k.Listen(IPAddress.Loopback, 80);
});
var app = builder.Build();

app.MapGet("/api/status", () => Results.Json(new
{
    online = true,
    maintenance,
    serverTimeUtc = DateTime.UtcNow.ToString("o"),
    build = "stand-in",
}));

app.MapGet("/patch/manifest.json", () => Results.Json(new
{
    version = Path.GetFileName(patch),
    files = Directory.EnumerateFiles(patch, "*", SearchOption.AllDirectories).Select(f => new
    {
        path = Path.GetRelativePath(patch, f).Replace('\\', '/'),
        size = new FileInfo(f).Length,
        sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(f))),
    }),
}));

app.MapGet("/patch/{**name}", (string name) =>
{
    var file = Path.Combine(patch, name);
    return File.Exists(file)
        ? Results.File(file, "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound();
});

app.MapPost("/api/support/report", async (HttpRequest http) =>
{
    var id = "DG-" + RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 8);
    Directory.CreateDirectory(reports);
    await using (var file = File.Create(Path.Combine(reports, id + ".json")))
        await http.Body.CopyToAsync(file);
    return Results.Text("ID " + id);
});

// The store window's entry: a redirect to where the form says.
app.MapPost("/shop/enter", async (HttpRequest http) => Results.Redirect((await http.ReadFormAsync())["to"].ToString()));

app.Lifetime.ApplicationStarted.Register(() =>
{
    Console.WriteLine(pin);
    // Written once the ports listen, so a caller waiting for the file knows the server is up.
    if (pinFile != null) File.WriteAllText(pinFile, pin);
});
app.Run();
