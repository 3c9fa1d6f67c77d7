// Stand-in, for the tests only, for the https servers the program talks to and that cannot be
// reached here: the ClamAV signature mirrors, the report server and VirusTotal. It is an HTTP proxy
// on 127.0.0.1 that answers "CONNECT host:443" and then speaks TLS (HTTP/1.1) with a self-signed
// certificate for those hosts. By Host, under one root folder: GET serves <root>/<host><path> (404
// when there is none), POST stores a JSON body as a new file under <root>/<host><path>/ (400 when it
// is not JSON), and www.virustotal.com answers 401 without an x-apikey.
// Usage: StubServer <root> <pem> — writes the certificate to <pem>, then prints its port.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var root = args[0];
string[] hosts =
{
    "database.clamav.net", "clamav.mirror.garr.it", "clamav.mirror.digitalpacific.com.au",
    "reports.example", "www.virustotal.com"
};

using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=VellaBex PreCheck stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
foreach (var host in hosts) names.AddDnsName(host);
request.CertificateExtensions.Add(names.Build());
var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
File.WriteAllText(args[1], cert.ExportCertificatePem());

var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
Console.WriteLine(((IPEndPoint)listener.LocalEndpoint).Port);

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using var _ = client;
    try
    {
        var net = client.GetStream();
        if (await ReadHead(net) is not { } connect || !connect[0].StartsWith("CONNECT ")) return;
        await net.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));

        using var tls = new SslStream(net);
        await tls.AuthenticateAsServerAsync(cert);
        while (await ReadHead(tls) is { } head)
        {
            var line = head[0].Split(' ');
            var headers = new Dictionary<string, string>();
            foreach (var h in head.Skip(1))
            {
                var pair = h.Split(':', 2);
                headers[pair[0].Trim().ToLowerInvariant()] = pair[1].Trim();
            }
            var body = new byte[int.Parse(headers.GetValueOrDefault("content-length", "0"))];
            await tls.ReadExactlyAsync(body);

            var host = headers["host"].Split(':')[0];
            var path = Path.Combine(root, host, Uri.UnescapeDataString(line[1].Split('?')[0]).TrimStart('/'));
            var (status, reply) = (404, Array.Empty<byte>());
            if (host == "www.virustotal.com" && string.IsNullOrEmpty(headers.GetValueOrDefault("x-apikey")))
                status = 401;
            else if (line[0] == "POST")
                status = Store(path, body) ? 200 : 400;
            else if (File.Exists(path))
                (status, reply) = (200, File.ReadAllBytes(path));

            await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Length: {reply.Length}\r\n\r\n"));
            await tls.WriteAsync(reply);
        }
    }
    catch (Exception ex) when (ex is IOException or AuthenticationException) { }
}

bool Store(string folder, byte[] body)
{
    try { JsonDocument.Parse(body).Dispose(); }
    catch (JsonException) { return false; }
    Directory.CreateDirectory(folder);
    File.WriteAllBytes(Path.Combine(folder, Guid.NewGuid().ToString("N") + ".json"), body);
    return true;
}

static async Task<List<string>?> ReadHead(Stream stream)
{
    var text = new StringBuilder();
    var one = new byte[1];
    while (await stream.ReadAsync(one) == 1)
    {
        text.Append((char)one[0]);
        if (text.Length >= 4 && text.ToString(text.Length - 4, 4) == "\r\n\r\n")
            return text.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries).ToList();
    }
    return null;
}
