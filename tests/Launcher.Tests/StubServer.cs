using System.Net;
using System.Net.Sockets;

namespace Launcher.Tests;

/// <summary>
/// Serves the bytes in Files by path from an HttpListener on 127.0.0.1 and records each request.
/// </summary>
internal sealed class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public Dictionary<string, byte[]> Files { get; } = new();
    public List<string> Requests { get; } = new();
    public Uri BaseUri { get; }

    public StubServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUri.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri this[string path] => new(BaseUri, path);

    /// <summary>
    /// Serves the files of the stand-in stubs/cdn, as the README's stub server does.
    /// </summary>
    public void AddCdnStub()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Launcher.slnx")))
            root = Path.GetDirectoryName(root)!;
        var cdn = Path.Combine(root, "stubs", "cdn");
        foreach (var file in Directory.GetFiles(cdn, "*", SearchOption.AllDirectories))
            Files[Path.GetRelativePath(cdn, file).Replace('\\', '/')] = File.ReadAllBytes(file);
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            string path = context.Request.Url!.AbsolutePath.TrimStart('/');
            lock (Requests)
                Requests.Add(path);
            // No length is declared, so the body is sent chunked and readers must count it themselves.
            if (Files.TryGetValue(path, out var body))
                await context.Response.OutputStream.WriteAsync(body);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// Tests that change environment variables run one at a time.
/// </summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public sealed class EnvironmentCollection;
