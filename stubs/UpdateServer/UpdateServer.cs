/*
 * Stand-in for the release server that GitHubApiService asks (no external host is called in runs
 * or tests). A local HttpListener answers GET {owner}/{repo}/releases/latest with a release whose
 * tag is the version it was given and whose asset link points back at this server; the asset path
 * returns bytes computed from the owner, repository and tag. With Released off it has only the tag:
 * releases/latest gets 404, git/refs/tags lists the tag and zipball/{tag} returns the same bytes.
 * Any other path gets 404.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace MultiTables.Stubs;

public sealed class UpdateServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _version;

    /// <summary>The value for the MULTITABLES_GITHUB_API setting.</summary>
    public string BaseUrl { get; }

    /// <summary>Whether the tag is published as a release.</summary>
    public bool Released { get; set; } = true;

    public UpdateServer(string version)
    {
        _version = version;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://localhost:{port}/repos/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            var parts = context.Request.Url!.AbsolutePath.Trim('/').Split('/');
            byte[]? body = null;
            if (parts.Length == 5 && parts[3] == "releases" && parts[4] == "latest" && Released)
            {
                body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
                {
                    ["tag_name"] = _version,
                    ["assets"] = new[] { new Dictionary<string, string>
                    {
                        ["browser_download_url"] = $"{BaseUrl}{parts[1]}/{parts[2]}/download/{_version}"
                    } }
                });
            }
            else if (parts.Length == 6 && string.Join('/', parts[3..]) == "git/refs/tags")
            {
                body = JsonSerializer.SerializeToUtf8Bytes(new[] { new Dictionary<string, string> { ["ref"] = $"refs/tags/{_version}" } });
            }
            else if (parts.Length == 5 && parts[3] is "download" or "zipball")
            {
                body = Encoding.UTF8.GetBytes($"{parts[1]}/{parts[2]} {parts[4]}");
            }

            context.Response.StatusCode = body == null ? 404 : 200;
            if (body != null)
                await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
