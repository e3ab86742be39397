// Stand-in of the warranty web service (api.warranty.example), which can't be had here. It is reached the way
// dotnetwarrantydll reaches the service, as the HTTP proxy that the registry names: it listens on a loopback
// port, answers CONNECT api.warranty.example:443 and serves TLS there with a certificate signed by a test CA of
// its own (ca.pem beside this program; Mono trusts it after `cert-sync --user ca.pem`). It issues OAuth tokens
// to the clients and answers asset-entitlements for the service tags of warranty-data.json.
// Usage: dotnet WarrantyService.dll [port]   (no port: any free one; the first line printed names it)
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

const string Host = "api.warranty.example";
var dir = AppContext.BaseDirectory;
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "warranty-data.json")))!;
var tokens = new ConcurrentDictionary<string, bool>();
var certificate = ServerCertificate(dir);
var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 0);
listener.Start();
Console.WriteLine($"listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}, CA {Path.Combine(dir, "ca.pem")}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using (client)
    {
        try
        {
            Stream stream = client.GetStream();
            var (connect, _) = await ReadHead(stream);
            if (connect?.Split(' ') is not ["CONNECT", $"{Host}:443", ..])
            {
                await Write(stream, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n");
                return;
            }
            await Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
            var tls = new SslStream(stream);
            await tls.AuthenticateAsServerAsync(certificate);
            while (await ReadHead(tls) is (string request, var headers))
            {
                if (headers.GetValueOrDefault("expect") == "100-continue")
                    await Write(tls, "HTTP/1.1 100 Continue\r\n\r\n");
                var body = new byte[int.Parse(headers.GetValueOrDefault("content-length") ?? "0")];
                await tls.ReadExactlyAsync(body);
                var parts = request.Split(' ');
                var (status, json) = Answer(parts[0], new Uri($"https://{Host}{parts[1]}"), headers, Encoding.UTF8.GetString(body));
                Console.WriteLine($"{request} -> {status}");
                await Write(tls, $"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nContent-Length: {Encoding.UTF8.GetByteCount(json)}\r\n\r\n{json}");
            }
        }
        catch (Exception e) when (e is IOException or AuthenticationException)
        {
            Console.WriteLine(e.Message);
        }
    }
}

(string, string) Answer(string method, Uri uri, Dictionary<string, string> headers, string body)
{
    if (method == "POST" && uri.AbsolutePath == "/auth/oauth/v2/token")
    {
        var form = Pairs(body);
        var secret = data["clients"]?[form.GetValueOrDefault("client_id") ?? ""]?.GetValue<string>();
        if (secret == null || secret != form.GetValueOrDefault("client_secret") || form.GetValueOrDefault("grant_type") != "client_credentials")
            return ("401 Unauthorized", "{\"error\":\"invalid_client\"}");
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        tokens[token] = true;
        return ("200 OK", new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600, ["scope"] = "oob" }.ToJsonString());
    }
    if (method == "GET" && uri.AbsolutePath == "/PROD/sbil/eapi/v5/asset-entitlements")
    {
        var authorization = headers.GetValueOrDefault("authorization") ?? "";
        if (!authorization.StartsWith("Bearer ") || !tokens.ContainsKey(authorization.Substring(7)))
            return ("401 Unauthorized", "{\"error\":\"invalid_token\"}");
        var assets = new JsonArray();
        foreach (var tag in (Pairs(uri.Query.TrimStart('?')).GetValueOrDefault("servicetags") ?? "").Split(','))
        {
            var asset = data["assets"]?[tag]?.DeepClone().AsObject() ?? new JsonObject { ["invalid"] = true, ["entitlements"] = new JsonArray() };
            asset["serviceTag"] = tag;
            asset["invalid"] ??= false;
            assets.Add(asset);
        }
        return ("200 OK", assets.ToJsonString());
    }
    return ("404 Not Found", "{}");
}

static Dictionary<string, string> Pairs(string text) =>
    text.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('=', 2))
        .ToDictionary(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')), p => Uri.UnescapeDataString((p.Length > 1 ? p[1] : "").Replace('+', ' ')));

// The request line and the headers (names lower-cased), or no line at the end of the stream.
static async Task<(string?, Dictionary<string, string>)> ReadHead(Stream stream)
{
    var head = new List<byte>();
    var one = new byte[1];
    while (!(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
    {
        if (await stream.ReadAsync(one) == 0)
            return (null, new());
        head.Add(one[0]);
    }
    var lines = Encoding.UTF8.GetString(head.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
    return (lines[0], lines.Skip(1).Select(l => l.Split(':', 2)).ToDictionary(h => h[0].Trim().ToLowerInvariant(), h => h[1].Trim()));
}

static Task Write(Stream stream, string text) => stream.WriteAsync(Encoding.UTF8.GetBytes(text)).AsTask();

// A leaf certificate for the host, signed by the test CA that is made once and kept beside the program
// (its name is new each time: cert-sync drops a CA whose name it already holds).
static X509Certificate2 ServerCertificate(string dir)
{
    string caPem = Path.Combine(dir, "ca.pem"), caKey = Path.Combine(dir, "ca.key");
    if (!File.Exists(caPem) || !File.Exists(caKey))
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest($"CN=Warranty Service Stand-in Test CA {DateTime.UtcNow:yyyyMMddHHmmss}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        using var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        File.WriteAllText(caKey, rsa.ExportRSAPrivateKeyPem());
        File.WriteAllText(caPem, ca.ExportCertificatePem());
    }
    using var issuer = X509Certificate2.CreateFromPemFile(caPem, caKey);
    var key = RSA.Create(2048);
    var leaf = new CertificateRequest($"CN={Host}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName(Host);
    leaf.CertificateExtensions.Add(names.Build());
    leaf.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    var serial = RandomNumberGenerator.GetBytes(8);
    serial[0] &= 0x7F;
    using var signed = leaf.Create(issuer, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), serial);
    return signed.CopyWithPrivateKey(key);
}
