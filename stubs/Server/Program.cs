/*
 * Stand-in server (not a real service): a forward proxy on loopback that answers every address
 * from a folder, in place of the task servers, the product sites and the JD picture API.
 *   dotnet Server.dll <folder> <port> <ca-dir>
 * http comes as absolute URIs, https through CONNECT with TLS from a per-host certificate signed by
 * the CA in <ca-dir> (ca.crt, ca.key). A request is answered from <folder>/<host>/<path>: where
 * <path> is a folder, the file in it whose name (less extension) occurs in the URL-decoded query
 * (the longest), else its default.*; a chosen file or <path>.redirect ending in .redirect holds a
 * URL to answer 302 with. Each POST is appended to <folder>/posted.log; a POST to the JD picture
 * API stores the image under <folder>/uploads/ and answers the address that serves it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;

string folder = Path.GetFullPath(args[0]);
int port = int.Parse(args[1]);
var ca = X509Certificate2.CreateFromPemFile(Path.Combine(args[2], "ca.crt"), Path.Combine(args[2], "ca.key"));
var certs = new ConcurrentDictionary<string, X509Certificate2>();
var logLock = new object();

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"stand-in server on 127.0.0.1:{port} answering from {folder}");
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
            var (method, target, headers, body) = await ReadRequest(stream);
            if (method == null) return;
            if (method == "CONNECT")
            {
                string host = target.Split(':')[0], authority = target.EndsWith(":443") ? host : target;
                await Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                var ssl = new SslStream(stream);
                await ssl.AuthenticateAsServerAsync(certs.GetOrAdd(host, MakeCert));
                stream = ssl;
                (method, target, headers, body) = await ReadRequest(stream);
                if (method == null) return;
                target = "https://" + authority + target;
            }
            else if (!target.StartsWith("http"))
            {
                target = "http://" + headers.GetValueOrDefault("host", "localhost") + target;
            }
            await Answer(stream, method, new Uri(target), body);
        }
        catch (Exception ex)
        {
            Console.WriteLine("error: " + ex.Message);
        }
    }
}

async Task<(string, string, Dictionary<string, string>, byte[])> ReadRequest(Stream stream)
{
    var head = new List<byte>();
    var one = new byte[1];
    while (!(head.Count >= 4 && head[^1] == '\n' && head[^2] == '\r' && head[^3] == '\n' && head[^4] == '\r'))
    {
        if (await stream.ReadAsync(one) == 0) return (null, null, null, null);
        head.Add(one[0]);
    }
    var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
    var first = lines[0].Split(' ');
    var headers = lines.Skip(1).Where(l => l.Contains(':'))
        .ToDictionary(l => l[..l.IndexOf(':')].Trim().ToLowerInvariant(), l => l[(l.IndexOf(':') + 1)..].Trim());
    var body = new byte[int.Parse(headers.GetValueOrDefault("content-length", "0"))];
    await stream.ReadExactlyAsync(body);
    return (first[0], first[1], headers, body);
}

async Task Answer(Stream stream, string method, Uri uri, byte[] body)
{
    string url = uri.ToString();
    if (method == "POST")
    {
        lock (logLock)
            File.AppendAllText(Path.Combine(folder, "posted.log"), $"POST {url}\n{Encoding.UTF8.GetString(body)}\n\n");
        if (uri.Host == "api.jd.com" && uri.AbsolutePath == "/routerjson")
        {
            var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
            var image = Convert.FromBase64String(System.Text.Json.JsonDocument.Parse(form["360buy_param_json"]).RootElement.GetProperty("image_data").GetString());
            string name = Convert.ToHexString(MD5.HashData(image)).ToLowerInvariant() + ".jpg";
            Directory.CreateDirectory(Path.Combine(folder, "uploads"));
            File.WriteAllBytes(Path.Combine(folder, "uploads", name), image);
            Console.WriteLine($"POST {url} -> uploads/{name}");
            await Send(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(
                "{\"jingdong_imgzone_picture_upload_response\":{\"picture_url\":\"http://uploads/" + name + "\",\"code\":\"0\"}}"));
            return;
        }
    }
    string file = Find(uri);
    Console.WriteLine($"{method} {url} -> {(file != null ? Path.GetRelativePath(folder, file) : method == "POST" ? "posted.log" : "404")}");
    if (file == null)
        await Send(stream, method == "POST" ? "200 OK" : "404 Not Found", "text/plain", Array.Empty<byte>());
    else if (file.EndsWith(".redirect"))
        await Send(stream, "302 Found", "text/plain", Array.Empty<byte>(), "Location: " + File.ReadAllText(file).Trim() + "\r\n");
    else
        await Send(stream, "200 OK", ContentType(file), File.ReadAllBytes(file));
}

string Find(Uri uri)
{
    string path = Path.Combine(folder, uri.Authority, HttpUtility.UrlDecode(uri.AbsolutePath).TrimStart('/'));
    if (!Path.GetFullPath(path).StartsWith(folder)) return null;
    if (Directory.Exists(path))
    {
        string query = HttpUtility.UrlDecode(uri.Query);
        var files = Directory.GetFiles(path);
        return files.Where(f => Path.GetFileNameWithoutExtension(f).Length > 0 && query.Contains(Path.GetFileNameWithoutExtension(f)))
                   .OrderByDescending(f => Path.GetFileNameWithoutExtension(f).Length).FirstOrDefault()
               ?? files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == "default");
    }
    if (File.Exists(path)) return path;
    return File.Exists(path + ".redirect") ? path + ".redirect" : null;
}

string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
{
    ".html" or ".htm" => "text/html; charset=utf-8",
    ".json" => "application/json; charset=utf-8",
    ".js" => "application/javascript",
    ".css" => "text/css",
    ".jpg" or ".jpeg" => "image/jpeg",
    ".png" => "image/png",
    _ => "text/plain; charset=utf-8"
};

async Task Send(Stream stream, string status, string type, byte[] content, string extra = "")
{
    await Write(stream, $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {content.Length}\r\n{extra}Connection: close\r\n\r\n");
    await stream.WriteAsync(content);
    await stream.FlushAsync();
}

async Task Write(Stream stream, string text) => await stream.WriteAsync(Encoding.ASCII.GetBytes(text));

X509Certificate2 MakeCert(string host)
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    if (IPAddress.TryParse(host, out var ip)) san.AddIpAddress(ip); else san.AddDnsName(host);
    request.CertificateExtensions.Add(san.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    var serial = RandomNumberGenerator.GetBytes(16);
    serial[0] &= 0x7f;
    using var cert = request.Create(ca, ca.NotBefore, ca.NotAfter, serial);
    return X509CertificateLoader.LoadPkcs12(cert.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);
}
