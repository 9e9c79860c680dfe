// Stands in for the gateway server: sign-in, devices, connection tickets and WebSocket signalling
// between the viewer and the host agents (HostAgent.cs) that run in this same process.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using RemoteViewer.Client.Services.WebRtc;

namespace RemoteViewer.Gateway;

internal sealed record Settings(JsonElement IceServers, List<Account> Accounts, List<HostInfo> Hosts);
internal sealed record Account(string Email, string Password, string? Totp, List<string> Devices);
internal sealed record MonitorSpec(string Name, int Width, int Height);
internal sealed record SessionOption(string Id, string Label);
internal sealed record OsAccount(string User, string Password, List<SessionOption> Sessions);
internal sealed record HostInfo(string Id, string Name, string Os, bool Online, string Code, string Share, string Clipboard,
    List<MonitorSpec> Monitors, List<string> Cameras, List<string> Modes, bool Locked, OsAccount? OsAccount);
internal sealed record CodeRequest(string Code);
internal sealed record LoginRequest(string Email, string Password, string? Totp);

public sealed class GatewayServer : IAsyncDisposable
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly WebApplication _app;
    private readonly Settings _settings;
    private readonly Dictionary<string, Host> _hosts = new();
    private readonly ConcurrentDictionary<string, Host> _tickets = new();
    private readonly ConcurrentDictionary<string, Account> _tokens = new();
    private readonly ConcurrentDictionary<HostSession, byte> _sessions = new();

    public string Url { get; private set; } = "";
    /// The entitlement the hosts enforce; only a test's own call changes it.
    public Entitlement Entitlement { get; set; } = Entitlement.Parse("");
    /// Every line the gateway and its hosts print.
    public event Action<string>? Log;

    private GatewayServer(Settings settings, string folder, string url)
    {
        _settings = settings;
        foreach (var h in settings.Hosts)
            _hosts[h.Id] = new Host(h, Directory.CreateDirectory(Path.Combine(folder, h.Share)).FullName);
        var b = WebApplication.CreateSlimBuilder();
        b.WebHost.UseUrls(url);
        b.Logging.ClearProviders();
        b.Services.AddSingleton<IHostLifetime, PlainLifetime>();
        _app = b.Build();
        _app.UseWebSockets();
        _app.MapGet("/api/ice", () => Results.Json(new { iceServers = _settings.IceServers }));
        _app.MapPost("/api/connect", (CodeRequest r) => Connect(_hosts.Values.FirstOrDefault(h => h.Info.Code == r.Code), "알 수 없는 연결 코드입니다"));
        _app.MapPost("/api/login", (LoginRequest r) =>
        {
            var a = _settings.Accounts.FirstOrDefault(a => a.Email == r.Email && a.Password == r.Password
                && (string.IsNullOrEmpty(a.Totp) || a.Totp == r.Totp));
            Print($"[gw] login {r.Email}: {(a == null ? "denied" : "ok")}");
            if (a == null) return Error(401, "이메일 또는 암호가 올바르지 않습니다");
            var token = NewId();
            _tokens[token] = a;
            return Results.Json(new { token });
        });
        _app.MapGet("/api/devices", (HttpRequest req) => SignedIn(req) is { } a
            ? Results.Json(a.Devices.Select(id => _hosts[id].Info).Select(h => new { h.Id, h.Name, h.Os, h.Online }))
            : Error(401, "로그인이 필요합니다"));
        _app.MapPost("/api/devices/{id}/connect", (string id, HttpRequest req) => SignedIn(req) is { } a
            ? Connect(a.Devices.Contains(id) ? _hosts.GetValueOrDefault(id) : null, "알 수 없는 기기입니다")
            : Error(401, "로그인이 필요합니다"));
        _app.Map("/ws", Signal);
    }

    public static async Task<GatewayServer> StartAsync(string url = "http://127.0.0.1:0", string? settingsPath = null)
    {
        settingsPath = Path.GetFullPath(settingsPath ?? Path.Combine(AppContext.BaseDirectory, "gateway.json"));
        var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(settingsPath), Json)!;
        var gw = new GatewayServer(settings, Path.GetDirectoryName(settingsPath)!, url);
        await gw._app.StartAsync();
        gw.Url = gw._app.Urls.First();
        return gw;
    }

    /// Every host agent goes away mid-session: peer connections close and the viewers get "bye".
    public void DropHosts()
    {
        Print($"[gw] dropping {_sessions.Count} host session(s)");
        foreach (var s in _sessions.Keys) s.End();
    }

    /// Host-side chat to every connected viewer.
    public void Chat(string text)
    {
        Print($"[gw] host chat to {_sessions.Count} viewer(s): {text}");
        foreach (var s in _sessions.Keys) s.Send(new { t = "chat", text });
    }

    internal void Print(string line)
    {
        Console.WriteLine(line);
        Log?.Invoke(line);
    }

    private static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);

    private Account? SignedIn(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ") ? _tokens.GetValueOrDefault(auth[7..]) : null;
    }

    private IResult Connect(Host? host, string unknown)
    {
        if (host == null) return Error(404, unknown);
        if (!host.Info.Online) return Error(409, "호스트가 오프라인입니다");
        var ticket = NewId();
        _tickets[ticket] = host;
        Print($"[gw] ticket for {host.Info.Id}");
        return Results.Json(new { ticket });
    }

    private async Task Signal(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        if (!_tickets.TryRemove(ctx.Request.Query["ticket"].ToString(), out var host))
        {
            Print("[gw] unknown ticket refused");
            await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { type = "error", error = "알 수 없는 티켓입니다" }),
                WebSocketMessageType.Text, true, default);
            await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "unknown ticket", default);
            return;
        }
        var s = new HostSession(this, host, ws);
        _sessions[s] = 0;
        try { await s.RunAsync(ctx.RequestAborted); }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { Print($"[{host.Info.Id}] viewer left"); }
        catch (Exception ex) { Print($"[{host.Info.Id}] session error: {ex.Message}"); }
        finally
        {
            _sessions.TryRemove(s, out _);
            await s.DisposeAsync();
        }
    }

    // Leaves Ctrl+C and SIGTERM to end the process, as they do without a host.
    private sealed class PlainLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken ct) => Task.CompletedTask;
        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var s in _sessions.Keys) s.End();
        using var cts = new CancellationTokenSource(3000);
        try { await _app.StopAsync(cts.Token); } catch (OperationCanceledException) { }
        await _app.DisposeAsync();
    }
}
