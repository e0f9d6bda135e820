// Stand-in for ObtaVo's licence API and update feed, for tries and tests only; it is not the publisher's service.
// It serves https://localhost:PORT with a self-signed certificate and an RS256 signing key pair that it makes at each
// start (nothing secret is committed), and writes into --out an ObtaVo.services.xml that points the program at it
// (the public key as RSA XML, enforceLicensing="false") and the certificate as localhost.crt, for cert-sync --user.
//   Licence API: /license/activate, /license/validate, /license/deactivate (and /license/status) always refuse (403).
//   Update feed: /stable.jws and /beta.jws sign an offer of the --installer file, read at each request (its size and
//   SHA-256), one patch above the version that the asking program names in its User-Agent; the offer's URL serves
//   the same file.
// Usage: dotnet services.dll --installer FILE [--out FOLDER] [--port N]
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
if (!options.TryGetValue("installer", out string installer))
{
    Console.Error.WriteLine("Usage: dotnet services.dll --installer FILE [--out FOLDER] [--port N]");
    return 2;
}
string output = Path.GetFullPath(options.GetValueOrDefault("out", "."));
int port = int.Parse(options.GetValueOrDefault("port", "0"));
if (port == 0)
{
    var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
}
string origin = "https://localhost:" + port;

using RSA signing = RSA.Create(2048);
using RSA tlsKey = RSA.Create(2048);
var request = new CertificateRequest("CN=localhost", tlsKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));

string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
string Sign(Dictionary<string, object> claims)
{
    string body = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}")) + "." + Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims));
    return body + "." + Base64Url(signing.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
}

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.MapMethods("/license/{action}", new[] { "GET", "POST" }, () => Results.Json(new { status = "invalid_key" }, statusCode: 403));
app.MapGet("/{channel:regex(^(stable|beta)$)}.jws", (string channel, HttpRequest asked) =>
{
    Match current = Regex.Match(asked.Headers.UserAgent.ToString(), @"\AObtaVo/(\d+)\.(\d+)\.(\d+)");
    if (!current.Success) return Results.BadRequest();
    string version = current.Groups[1].Value + "." + current.Groups[2].Value + "." + (int.Parse(current.Groups[3].Value) + 1) + (channel == "beta" ? "-beta.1" : "");
    byte[] file = File.ReadAllBytes(installer);
    return Results.Text(Sign(new Dictionary<string, object>
    {
        ["iss"] = "ObtaVo", ["aud"] = "ObtaVo", ["version"] = version, ["channel"] = channel,
        ["url"] = origin + "/download/ObtaVoSetup-" + version + ".exe",
        ["sha256"] = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant(), ["size"] = file.Length,
        ["notes"] = "Stand-in release " + version + " of " + Path.GetFileName(installer) + " (" + file.Length + " bytes).",
    }), "application/jose");
});
app.MapGet("/download/{name}", (string name) => Results.File(File.ReadAllBytes(installer), "application/octet-stream"));
await app.StartAsync();

string key = signing.ToXmlString(false);
File.WriteAllText(Path.Combine(output, "localhost.crt"), certificate.ExportCertificatePem());
string services = Path.Combine(output, "ObtaVo.services.xml");
new XElement("ObtaVoServices", new XAttribute("licenceApi", origin), new XAttribute("updateFeed", origin), new XAttribute("enforceLicensing", "false"),
    new XElement("LicencePublicKey", key), new XElement("UpdatePublicKey", key)).Save(services + ".tmp");
File.Move(services + ".tmp", services, true);
Console.WriteLine("ObtaVo services stand-in on " + origin + "; wrote " + services);
await app.WaitForShutdownAsync();
return 0;
