/*
 * View model of the mobile viewer screen, switching between a chooser, a code mode that posts the
 * code to /api/connect, and an unattended mode that logs in, lists devices and posts to a device's
 * connect path. Both connect paths go through StartAsync, which resolves a ticket and ICE
 * configuration, ends the running session and starts a WebRtcViewer on a background task. Viewer
 * events reach the UI only through OnUi, which drops them once _viewer is another viewer, and End
 * clears _viewer first, so an older session's late events or end change nothing.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RemoteViewer.Client.Services;
using RemoteViewer.Client.Services.WebRtc;
using SIPSorcery.Net;

namespace RemoteViewer.Mobile.ViewModels;

/// <summary>One of the signed-in user's devices, as GET /api/devices lists it.</summary>
public sealed record DeviceRow(string Id, string Name, string Os, bool Online)
{
    public string Subtitle => $"{Os} · {(Online ? "온라인" : "오프라인")}";
}

public partial class MainViewModel : ObservableObject
{
    private const int MaxLogLines = 200;
    private static readonly Thickness NormalMargin = new(12);
    /// <summary>
    /// One client serves every request; a request exceeding the 10-second timeout throws
    /// TaskCanceledException, which Fail reports as an unreachable gateway.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly Queue<string> _logLines = new();
    private WebRtcViewer? _viewer;
    private CancellationTokenSource? _cts;
    private string? _token;
    /// <summary>
    /// 0 or 1, shared by the decode thread and the UI thread: 1 means a frame has been posted and
    /// not yet drawn.
    /// </summary>
    private int _framePending;

    [ObservableProperty] private Thickness _gridMargin = NormalMargin;
    [ObservableProperty] private bool _showTop = true;
    [ObservableProperty] private bool _busy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBanner))] private string _statusBanner = "";
    [ObservableProperty] private string _gateway = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsChooser), nameof(IsCodeMode), nameof(IsUnattendedMode))]
    private ViewMode _mode;
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _totp = "";
    [ObservableProperty] private bool _loggedIn;
    [ObservableProperty] private DeviceRow? _selectedDevice;
    [ObservableProperty] private WriteableBitmap? _frame;
    [ObservableProperty] private bool _showLogPanel;
    [ObservableProperty] private string _log = "";

    public bool HasBanner => StatusBanner.Length > 0;
    public bool IsChooser => Mode == ViewMode.Chooser;
    public bool IsCodeMode => Mode == ViewMode.Code;
    public bool IsUnattendedMode => Mode == ViewMode.Unattended;
    public ObservableCollection<DeviceRow> Devices { get; } = new();
    public bool IsFullscreen { get; private set; }

    public void ApplyLaunchArgs(string? gateway, string? code, bool autoConnect, string? mode,
                                string? email, string? password, string? device)
    {
        if (gateway != null) Gateway = gateway;
        if (code != null) Code = code;
        if (email != null) Email = email;
        if (password != null) Password = password;
        // An explicit mode, matched case-insensitively, wins; otherwise a code picks Code mode and
        // an email picks Unattended, and with neither Mode stays as it was. Example: mode null,
        // code "123" and an email give Code.
        if (Enum.TryParse<ViewMode>(mode, true, out var m)) Mode = m;
        else if (!string.IsNullOrEmpty(code)) Mode = ViewMode.Code;
        else if (!string.IsNullOrEmpty(email)) Mode = ViewMode.Unattended;
        if (!autoConnect) return;
        // Auto-connect in any mode but Unattended runs the code path, so with no code it stops at
        // the banner asking for one.
        if (Mode == ViewMode.Unattended) _ = LoginAndConnectAsync(device);
        else ConnectCommand.Execute(null);
    }

    [RelayCommand] private void ChooseCode() => Mode = ViewMode.Code;
    [RelayCommand] private void ChooseUnattended() => Mode = ViewMode.Unattended;
    [RelayCommand] private void Back() => Mode = ViewMode.Chooser;

    [RelayCommand]
    private async Task Connect()
    {
        if (GatewayBase() is not { } gw) return;
        var code = Code.Trim();
        if (code.Length == 0) { StatusBanner = "연결 코드를 입력하세요"; return; }
        // The viewer keeps this resolver for reconnects, so each reconnect posts the same code to
        // /api/connect again.
        await StartAsync(gw, "code " + code, ct => ResolveAsync(gw, "/api/connect", new { code }, null, ct));
    }

    [RelayCommand]
    private async Task Login()
    {
        if (GatewayBase() is not { } gw) return;
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(Password)) { StatusBanner = "이메일과 비밀번호를 입력하세요"; return; }
        // The previous login is cleared first, so a failed attempt leaves no token, no devices and
        // LoggedIn false.
        LoggedIn = false;
        _token = null;
        Devices.Clear();
        try
        {
            var r = await SendAsync<JsonElement>(HttpMethod.Post, gw + "/api/login",
                new { email = Email.Trim(), password = Password, totp = Totp.Trim() }, null, default);
            _token = r.GetProperty("token").GetString();
            await LoadDevicesAsync(gw);
            // Set only after the device list loads; if loading fails the new token stays in _token
            // while LoggedIn remains false.
            LoggedIn = true;
            StatusBanner = $"로그인했습니다 · 기기 {Devices.Count}대";
        }
        catch (Exception ex) { StatusBanner = Fail(ex); }
    }

    [RelayCommand]
    private async Task RefreshDevices()
    {
        if (GatewayBase() is not { } gw) return;
        try { await LoadDevicesAsync(gw); }
        catch (Exception ex) { StatusBanner = Fail(ex); }
    }

    [RelayCommand]
    private async Task ConnectDevice()
    {
        if (GatewayBase() is not { } gw) return;
        if (SelectedDevice is not { } d) { StatusBanner = "연결할 기기를 선택하세요"; return; }
        // Captured now, so reconnects of this session keep this token even if a later login
        // replaces _token.
        var token = _token;
        var path = $"/api/devices/{Uri.EscapeDataString(d.Id)}/connect";
        await StartAsync(gw, d.Name, ct => ResolveAsync(gw, path, null, token, ct));
    }

    [RelayCommand] private void Disconnect() => End("연결을 끊었습니다");
    [RelayCommand] private void ToggleKeyboard() => MobileViewerPlatform.ToggleKeyboard?.Invoke();
    [RelayCommand] private void ToggleLog() => ShowLogPanel = !ShowLogPanel;
    [RelayCommand] private void ToggleFullscreen() => SetFullscreen(!IsFullscreen);

    public void ExitFullscreen() => SetFullscreen(false);

    private void SetFullscreen(bool on)
    {
        IsFullscreen = on;
        ShowTop = !on;
        GridMargin = on ? default : NormalMargin;
        MobileViewerPlatform.SetImmersive?.Invoke(on);
    }

    private async Task LoginAndConnectAsync(string? device)
    {
        await Login();
        if (!LoggedIn || string.IsNullOrEmpty(device)) return;
        // The device argument may be an id or a name; with no match SelectedDevice is null and
        // ConnectDevice only sets its banner.
        SelectedDevice = Devices.FirstOrDefault(d => d.Id == device || d.Name == device);
        await ConnectDevice();
    }

    private async Task LoadDevicesAsync(string gw)
    {
        var list = await SendAsync<DeviceRow[]>(HttpMethod.Get, gw + "/api/devices", null, _token, default);
        // Cleared only after the request succeeded, so a failed refresh keeps the old list.
        Devices.Clear();
        foreach (var d in list) Devices.Add(d);
    }

    private string? GatewayBase()
    {
        var gw = Gateway.Trim().TrimEnd('/');
        if (gw.Length == 0) StatusBanner = "게이트웨이 주소를 입력하세요";
        return gw.Length == 0 ? null : gw;
    }

    private static async Task<(string ticket, RTCConfiguration config)> ResolveAsync(
        string gw, string path, object? body, string? token, CancellationToken ct)
    {
        // A POST always carries a JSON body, an empty object when none is given; the ICE
        // configuration is then fetched on every resolve, without the token.
        var r = await SendAsync<JsonElement>(HttpMethod.Post, gw + path, body ?? new { }, token, ct);
        var ice = await Http.GetStringAsync(gw + "/api/ice", ct);
        return (r.GetProperty("ticket").GetString()!, IceConfigLoader.Build(ice));
    }

    private static async Task<T> SendAsync<T>(HttpMethod method, string url, object? body, string? token, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, url);
        if (body != null) req.Content = JsonContent.Create(body);
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var res = await Http.SendAsync(req, ct);
        // A non-success status throws HttpRequestException with StatusCode set, which the Fail
        // cases match; network failures leave StatusCode null.
        res.EnsureSuccessStatusCode();
        return (await res.Content.ReadFromJsonAsync<T>(ct))!;
    }

    private static string Fail(Exception ex)
    {
        AppLog.Write("[mobile] " + ex.Message);
        // 404, 401 and 409 get fixed messages, a failure with no status or a timeout gets the
        // unreachable-gateway message, and anything else shows its own text.
        return ex switch
        {
            HttpRequestException { StatusCode: HttpStatusCode.NotFound } => "연결 코드나 기기를 찾을 수 없습니다",
            HttpRequestException { StatusCode: HttpStatusCode.Unauthorized } => "이메일, 비밀번호 또는 2단계 코드가 올바르지 않습니다",
            HttpRequestException { StatusCode: HttpStatusCode.Conflict } => "기기가 오프라인입니다",
            HttpRequestException { StatusCode: null } or TaskCanceledException => "게이트웨이에 연결할 수 없습니다",
            _ => "오류: " + ex.Message,
        };
    }

    private async Task StartAsync(string gw, string peer,
        Func<CancellationToken, Task<(string ticket, RTCConfiguration config)>> resolve)
    {
        StatusBanner = "연결 중…";
        (string ticket, RTCConfiguration config) first;
        // Resolving comes before End, so a failed resolve leaves any running session as it was and
        // changes only the banner.
        try { first = await resolve(default); }
        catch (Exception ex) { StatusBanner = Fail(ex); return; }

        // Ends the previous session with an empty banner; its RunSessionAsync later finds _viewer
        // changed and leaves the new session alone.
        End("");
        _logLines.Clear();
        Log = "";
        SessionDiag.Session("viewer", gw, peer);
        var ws = gw.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? "wss" + gw[5..] : "ws" + gw[4..];
        // A failed re-resolve returns null so the viewer backs off and tries again.
        var viewer = new WebRtcViewer(ws, first.ticket, first.config, reconnect: async ct =>
        {
            try { return await resolve(ct); }
            catch { return null; }
        });
        var cts = new CancellationTokenSource();
        viewer.Log += m => OnUi(viewer, () => AddLog(m));
        viewer.ControlChannelOpen += () => OnUi(viewer, () => StatusBanner = "연결됨");
        viewer.ReconnectStarting += () => OnUi(viewer, () => StatusBanner = "재연결 중…");
        // When the platform shows video on its own surface, decoded frames are never turned into
        // bitmaps here.
        if (!MobileViewerPlatform.UsesSurfaceVideo) viewer.FrameDecoded += (px, w, h) => OnFrame(viewer, px, w, h);
        _viewer = viewer;
        _cts = cts;
        MobileViewerPlatform.InputSink = viewer.SendInput;
        Busy = true;
        StatusBanner = "연결 중…";
        _ = RunSessionAsync(viewer, cts.Token);
    }

    private async Task RunSessionAsync(WebRtcViewer viewer, CancellationToken ct)
    {
        // Task.Run keeps the session loop off the UI thread, and the viewer is disposed however
        // RunAsync ends; its exceptions are only logged.
        try { await Task.Run(async () => { try { await viewer.RunAsync(ct); } finally { await viewer.DisposeAsync(); } }); }
        catch (Exception ex) { AppLog.Write("[mobile] " + ex.Message); }
        // Only the current session may reset the screen; an older one has already been replaced.
        if (_viewer == viewer) End("세션이 종료되었습니다");
    }

    private void End(string banner)
    {
        if (_viewer == null) return;
        _viewer = null;
        _cts?.Cancel();
        MobileViewerPlatform.InputSink = null;
        if (IsFullscreen) ExitFullscreen();
        Busy = false;
        Frame = null;
        StatusBanner = banner;
    }

    private void OnUi(WebRtcViewer viewer, Action a) =>
        Dispatcher.UIThread.Post(() => { if (_viewer == viewer) a(); });

    private void AddLog(string line)
    {
        _logLines.Enqueue(line);
        if (_logLines.Count > MaxLogLines) _logLines.Dequeue();
        Log = string.Join('\n', _logLines);
    }

    // Decode thread: keeps at most one frame waiting for the UI thread and drops the rest.
    private void OnFrame(WebRtcViewer viewer, byte[] px, int w, int h)
    {
        // A frame must be exactly width × height × 4 bytes of BGRA, so 1280 × 720 needs 3,686,400
        // bytes; if the flag was already 1, a frame is still waiting and this one is dropped.
        if (w <= 0 || h <= 0 || px.Length != w * h * 4 || Interlocked.Exchange(ref _framePending, 1) == 1) return;
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared before the viewer check, so the next frame can be posted even when this one
            // is discarded.
            _framePending = 0;
            if (_viewer != viewer) return;
            var bmp = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
            using (var fb = bmp.Lock())
                for (int y = 0; y < h; y++) Marshal.Copy(px, y * w * 4, fb.Address + y * fb.RowBytes, w * 4);
            var old = Frame;
            Frame = bmp;
            // The old bitmap is disposed only after Frame points at the new one.
            old?.Dispose();
        });
    }
}
