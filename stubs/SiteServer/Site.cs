// Stand-in for the game's web site: the feed's files, the access API and the bug report API.
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using LostWithin.Shared;

namespace LostWithin.SiteServer;

public sealed class Site : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _siteDir;

    public string Url { get; }

    private Site(string siteDir, int port)
    {
        _siteDir = Path.GetFullPath(siteDir);
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
    }

    /// <summary>Serves siteDir on 127.0.0.1; port 0 takes a free one.</summary>
    public static Site Start(string siteDir, int port = 0)
    {
        var site = new Site(siteDir, port == 0 ? FreePort() : port);
        site._listener.Start();
        _ = site.AcceptAsync();
        return site;
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var (req, resp) = (ctx.Request, ctx.Response);
        string path = req.Url!.AbsolutePath;
        try
        {
            if (req.HttpMethod == "GET") await SendFileAsync(resp, path);
            else if (req.HttpMethod == "POST" && path == "/api/activate.php")
                // The access server is a licence check and is not rebuilt: every key is refused.
                await SendJsonAsync(resp, new { ok = false, error = "invalid" });
            else if (req.HttpMethod == "POST" && path == BugLayout.ScriptUrl)
            {
                using var ms = new MemoryStream();
                await req.InputStream.CopyToAsync(ms);
                await SendJsonAsync(resp, Reports(ms.ToArray()));
            }
            else resp.StatusCode = 404;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            resp.StatusCode = 500;
        }
        Console.WriteLine($"{req.HttpMethod} {path} {resp.StatusCode}");
        resp.Close();
    }

    private async Task SendFileAsync(HttpListenerResponse resp, string urlPath)
    {
        string? file = null;
        try { file = FileHashing.ResolveUnder(_siteDir, Uri.UnescapeDataString(urlPath).TrimStart('/')); }
        catch (InvalidDataException) { }
        if (file is null || !File.Exists(file)) { resp.StatusCode = 404; return; }
        await using var fs = File.OpenRead(file);
        resp.ContentLength64 = fs.Length;
        await fs.CopyToAsync(resp.OutputStream);
    }

    private static async Task SendJsonAsync<T>(HttpListenerResponse resp, T value)
    {
        byte[] body = Json.Serialize(value);
        resp.ContentType = "application/json";
        resp.ContentLength64 = body.Length;
        await resp.OutputStream.WriteAsync(body);
    }

    private object Reports(byte[] body)
    {
        string? action = JsonNode.Parse(body)?["action"]?.GetValue<string>();
        var report = Json.Deserialize<BugReport>(body)!;
        if (action == "mine") return new { ok = true, reports = Mine(report.Machine) };
        if (action != "submit") return new { ok = false, error = "bad_request" };

        bool idea = BugLayout.IsIdea(report.Kind);
        if (!(idea ? BugLayout.IdeaCategories : BugLayout.Categories).Contains(report.Category)
            || (!idea && string.IsNullOrWhiteSpace(report.Where))
            || report.Title.Trim().Length < 3 || report.Text.Trim().Length < 10)
            return new { ok = false, error = "bad_request" };
        if (report.Image is not null && !IsJpeg(report.Image)) return new { ok = false, error = "bad_image" };

        report.Id = Guid.NewGuid().ToString("N")[..12];
        report.Created = DateTimeOffset.UtcNow;
        string target = Path.Combine(_siteDir, BugLayout.ReportPath(report.Id));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllBytes(target, Json.Serialize(report));
        return new { ok = true, id = report.Id };
    }

    private static bool IsJpeg(string base64)
    {
        var bytes = new byte[base64.Length];
        return Convert.TryFromBase64String(base64, bytes, out int n) && n > 3
            && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
    }

    private List<MyBugReport> Mine(string machine)
    {
        string dir = Path.Combine(_siteDir, BugLayout.Dir);
        if (!Directory.Exists(dir)) return [];
        string statusPath = Path.Combine(_siteDir, BugLayout.StatusName);
        var statuses = File.Exists(statusPath)
            ? Json.Deserialize<BugStatusFile>(File.ReadAllBytes(statusPath))!.Reports : [];
        return Directory.EnumerateFiles(dir, "r-*.json")
            .Select(f => Json.Deserialize<BugReport>(File.ReadAllBytes(f))!)
            .Where(r => r.Machine == machine)
            .OrderBy(r => r.Created)
            .Select(r =>
            {
                var status = statuses.GetValueOrDefault(r.Id) ?? new BugStatus();
                return new MyBugReport
                {
                    Kind = r.Kind, Id = r.Id, Created = r.Created, Category = r.Category, Where = r.Where,
                    Title = r.Title, Status = status.Status, Reply = status.Reply, Updated = status.Updated,
                };
            }).ToList();
    }
}
