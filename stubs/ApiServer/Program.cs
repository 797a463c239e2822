// Stand-in for the VPN service's API server (a sign-in service, not rebuilt here). It serves /api/auth,
// /api/version, /api/changelog and the installers from a data folder, on 127.0.0.1 only.
// Data folder: keys.txt (accepted keys, one a line), CHANGELOG.md, releases/ (file names carry versions).
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ApiServer;

public static class Program
{
    // Usage: ApiServer <data folder> [port]
    public static void Main(string[] args)
    {
        int port = args.Length > 1 ? int.Parse(args[1]) : 5080;
        Start(args[0], port);
        Console.WriteLine($"VPN_API_URL=http://127.0.0.1:{port}/api");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string dataDir, int port)
    {
        string prefix = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        string root = Path.GetFullPath(dataDir);
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                try { Serve(context, root, prefix); }
                catch (Exception ex) { context.Response.StatusCode = 500; Console.Error.WriteLine(ex.Message); }
                finally { context.Response.Close(); }
            }
        });
        return listener;
    }

    private static void Serve(HttpListenerContext context, string dataDir, string prefix)
    {
        var response = context.Response;
        string path = context.Request.Url!.LocalPath;
        string releases = Path.Combine(dataDir, "releases");
        string release = Path.Combine(releases, Path.GetFileName(path));
        Console.WriteLine($"{context.Request.HttpMethod} {path}");

        if (path == "/api/auth")
        {
            string? header = context.Request.Headers["Authorization"];
            var keys = File.ReadAllLines(Path.Combine(dataDir, "keys.txt")).Select(k => k.Trim()).Where(k => k != "");
            response.StatusCode = header is not null && keys.Any(k => header == "Bearer " + k) ? 200 : 401;
        }
        else if (path == "/api/version")
        {
            var latest = Directory.GetFiles(releases)
                .Select(f => (Name: Path.GetFileName(f), Version: Version.Parse(Regex.Match(Path.GetFileName(f), @"\d+(\.\d+)+").Value)))
                .MaxBy(r => r.Version);
            Send(response, JsonSerializer.Serialize(new
            {
                version = latest.Version.ToString(),
                url = prefix + "releases/" + Uri.EscapeDataString(latest.Name),
            }), "application/json");
        }
        else if (path == "/api/changelog")
        {
            Send(response, File.ReadAllText(Path.Combine(dataDir, "CHANGELOG.md")), "text/markdown; charset=utf-8");
        }
        else if (path.StartsWith("/releases/") && File.Exists(release))
        {
            response.ContentType = "application/octet-stream";
            response.OutputStream.Write(File.ReadAllBytes(release));
        }
        else
        {
            response.StatusCode = 404;
        }
    }

    private static void Send(HttpListenerResponse response, string text, string contentType)
    {
        response.ContentType = contentType;
        response.OutputStream.Write(Encoding.UTF8.GetBytes(text));
    }
}
