// Stand-in for the release server, which can't be reached here: serves one release channel on
// 127.0.0.1, a manifest and a package zip, both made from its arguments.
// Usage: ReleaseChannel PORT VERSION [BUILD_FOLDER]; without a build folder the channel is disabled.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: ReleaseChannel PORT VERSION [BUILD_FOLDER]");
    return 1;
}
using var channel = ReleaseChannel.Start(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : null);
Console.WriteLine($"Serving {args[1]}; set LAUNCHER_MANIFEST_URL={channel.ManifestUrl}");
await Task.Delay(Timeout.Infinite);
return 0;

public sealed class ReleaseChannel : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly byte[] _manifest;
    private readonly byte[]? _package;

    public string ManifestUrl { get; }

    private ReleaseChannel(int port, string version, string? buildFolder)
    {
        var root = $"http://127.0.0.1:{port}/";
        ManifestUrl = root + "stable.json";
        if (buildFolder != null)
        {
            using var zip = new MemoryStream();
            ZipFile.CreateFromDirectory(buildFolder, zip);
            _package = zip.ToArray();
        }
        _manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            enabled = _package != null,
            version,
            package = _package == null ? null : new
            {
                url = root + "package.zip",
                sizeBytes = _package.LongLength,
                sha256 = Convert.ToHexString(SHA256.HashData(_package))
            }
        });
        _listener.Prefixes.Add(root);
    }

    public static ReleaseChannel Start(int port, string version, string? buildFolder)
    {
        var channel = new ReleaseChannel(port, version, buildFolder);
        channel._listener.Start();
        _ = channel.ServeAsync();
        return channel;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            var body = context.Request.Url!.AbsolutePath switch
            {
                "/stable.json" => _manifest,
                "/package.zip" => _package,
                _ => null
            };
            if (body == null) context.Response.StatusCode = 404;
            else
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
