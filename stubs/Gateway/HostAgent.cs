// Stands in for the host agent on the remote PC: offers a peer connection, streams a test picture
// (ffmpeg testsrc2), a tone and a camera (ffmpeg smptebars), and answers the control and file channels.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using RemoteViewer.Client.Services;
using SIPSorcery.Net;

namespace RemoteViewer.Gateway;

/// A host's own state, kept across its sessions.
internal sealed class Host(HostInfo info, string share)
{
    public HostInfo Info => info;
    public string Share => share;
    public int Monitor { get; set; }
    public string Clipboard { get; set; } = info.Clipboard;
    public bool Locked { get; set; } = info.Locked;
    public int LoginsLeft { get; set; } = 3;
    public string Mode { get; set; } = info.Modes.FirstOrDefault() ?? "console";
}

/// One viewer's session with a host agent.
internal sealed class HostSession(GatewayServer gw, Host host, WebSocket ws) : IAsyncDisposable
{
    private const int Chunk = 16384;
    private static readonly JsonSerializerOptions Readable = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly RTCPeerConnection _pc = new();
    private readonly SemaphoreSlim _wsLock = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private readonly object _lock = new();
    private readonly List<string> _pendingIce = new();
    private bool _offerSent;
    private int _ended, _mediaStarted;
    private RTCDataChannel? _ctrl, _file;
    private H264Source? _screen, _camera;
    private int _fps = 15, _kbps = 1500, _maxWidth;
    private long _lastKeyframe;
    private FileStream? _upload;
    private string _uploadName = "";
    private long _uploadSize;
    private Task _bye = Task.CompletedTask;

    private string Id => host.Info.Id;
    private bool Allowed(string feature) => gw.Entitlement.Allows(feature);

    public async Task RunAsync(CancellationToken ct)
    {
        // Same track order as the viewer: screen video, sound, camera video.
        var h264 = new SDPAudioVideoMediaFormat(SDPMediaTypesEnum.video, 96, "H264", 90000, 1);
        var opus = new SDPAudioVideoMediaFormat(SDPMediaTypesEnum.audio, 111, "opus", 48000, 2, "minptime=10;useinbandfec=1");
        _pc.addTrack(new MediaStreamTrack(SDPMediaTypesEnum.video, false, new List<SDPAudioVideoMediaFormat> { h264 }, MediaStreamStatusEnum.SendOnly));
        _pc.addTrack(new MediaStreamTrack(SDPMediaTypesEnum.audio, false, new List<SDPAudioVideoMediaFormat> { opus }, MediaStreamStatusEnum.SendOnly));
        _pc.addTrack(new MediaStreamTrack(SDPMediaTypesEnum.video, false, new List<SDPAudioVideoMediaFormat> { h264 }, MediaStreamStatusEnum.SendOnly));
        _pc.onicecandidate += c =>
        {
            lock (_pendingIce) if (!_offerSent) { _pendingIce.Add(c.candidate); return; }
            _ = SendSignal(new { type = "ice", candidate = c.candidate });
        };
        _pc.onconnectionstatechange += st =>
        {
            gw.Print($"[{Id}] peer connection {st}");
            if (st == RTCPeerConnectionState.connected && Interlocked.Exchange(ref _mediaStarted, 1) == 0) StartMedia();
            else if (st is RTCPeerConnectionState.failed or RTCPeerConnectionState.disconnected or RTCPeerConnectionState.closed) End();
        };
        _pc.OnReceiveReport += (_, media, rtcp) =>
        {
            if (media == SDPMediaTypesEnum.video && rtcp.Feedback?.Header.PayloadFeedbackMessageType == PSFBFeedbackTypesEnum.PLI) Keyframe();
        };
        _ctrl = await _pc.createDataChannel("control");
        _ctrl.onopen += OnControlOpen;
        _ctrl.onmessage += (_, _, data) => OnControl(Encoding.UTF8.GetString(data));
        _file = await _pc.createDataChannel("file");
        _file.onmessage += OnFile;
        var offer = _pc.createOffer();
        await _pc.setLocalDescription(offer);
        await SendSignal(new { type = "offer", sdp = offer.sdp });
        string[] early;
        lock (_pendingIce) { _offerSent = true; early = _pendingIce.ToArray(); }
        foreach (var c in early) await SendSignal(new { type = "ice", candidate = c });
        gw.Print($"[{Id}] offered a session ({gw.Entitlement})");
        if (gw.Entitlement.MaxSessionSecs is > 0 and var cap) _ = ExpireAfter(cap);

        var buf = new byte[8192];
        using var msg = new MemoryStream();
        while (_ended == 0)
        {
            var r = await ws.ReceiveAsync(buf, ct);
            if (r.MessageType == WebSocketMessageType.Close) break;
            msg.Write(buf, 0, r.Count);
            if (!r.EndOfMessage) continue;
            var m = JsonNode.Parse(msg.ToArray())!;
            msg.SetLength(0);
            switch ((string?)m["type"])
            {
                case "answer":
                    var res = _pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = (string)m["sdp"]! });
                    gw.Print($"[{Id}] answer: {res}");
                    break;
                case "ice":
                    _pc.addIceCandidate(new RTCIceCandidateInit { candidate = (string)m["candidate"]! });
                    break;
                case "bye":
                    gw.Print($"[{Id}] viewer said bye");
                    End();
                    break;
            }
        }
        End();
        await _bye;
    }

    /// The host goes away: the peer connection closes and the viewer gets "bye".
    public void End()
    {
        if (Interlocked.Exchange(ref _ended, 1) == 1) return;
        gw.Print($"[{Id}] session ended");
        _cts.Cancel();
        lock (_lock) { _screen?.Stop(); _camera?.Stop(); }
        try { _pc.close(); } catch { }
        _bye = Task.Run(async () =>
        {
            await SendSignal(new { type = "bye" });
            await _wsLock.WaitAsync();
            try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", default); } catch { } finally { _wsLock.Release(); }
        });
    }

    public void Send(object msg)
    {
        try { _ctrl?.send(JsonSerializer.Serialize(msg, GatewayServer.Json)); } catch { }
    }

    private async Task SendSignal(object msg)
    {
        await _wsLock.WaitAsync();
        try
        {
            if (ws.State == WebSocketState.Open)
                await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(msg), WebSocketMessageType.Text, true, default);
        }
        catch { }
        finally { _wsLock.Release(); }
    }

    private async Task ExpireAfter(int secs)
    {
        try { await Task.Delay(secs * 1000, _cts.Token); } catch (OperationCanceledException) { return; }
        gw.Print($"[{Id}] session cap of {secs}s reached");
        Send(new { t = "expired" });
        await Task.Delay(200);
        End();
    }

    private void StartMedia()
    {
        RestartScreen();
        _ = Task.Run(async () =>
        {
            // A 440 Hz tone, 20 ms of 48 kHz stereo PCM16 per Opus packet, paced by the clock.
            var enc = new OpusAudioEncoder();
            var pcm = new byte[3840];
            var clock = Stopwatch.StartNew();
            for (long n = 0; !_cts.IsCancellationRequested; n++)
            {
                for (int i = 0; i < 960; i++)
                {
                    var v = (short)(6000 * Math.Sin(2 * Math.PI * 440 * ((n * 960 + i) % 48000) / 48000));
                    BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4), v);
                    BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4 + 2), v);
                }
                if (enc.Encode(pcm) is { } packet) try { _pc.SendAudio(960, packet); } catch { }
                var wait = (n + 1) * 20 - clock.ElapsedMilliseconds;
                if (wait > 0) try { await Task.Delay((int)wait, _cts.Token); } catch (OperationCanceledException) { }
            }
        });
    }

    private void RestartScreen()
    {
        lock (_lock)
        {
            if (_ended == 1) return;
            var mon = host.Info.Monitors[host.Monitor];
            int w = mon.Width, h = mon.Height;
            if (_maxWidth > 0 && w > _maxWidth) { h = h * _maxWidth / w; w = _maxWidth; }
            _screen?.Stop();
            var dur = (uint)(90000 / _fps);
            _screen = new H264Source("testsrc2", w & ~1, h & ~1, _fps, _kbps, au => _pc.SendVideo(dur, au));
            gw.Print($"[{Id}] screen {host.Monitor} streaming {w & ~1}x{h & ~1} at {_fps} fps, {_kbps} kbps");
        }
    }

    private void Keyframe()
    {
        var now = Environment.TickCount64;
        if (now - Interlocked.Read(ref _lastKeyframe) < 1000) return;
        Interlocked.Exchange(ref _lastKeyframe, now);
        gw.Print($"[{Id}] PLI received: fresh keyframe");
        RestartScreen();
    }

    private void OnControlOpen()
    {
        gw.Print($"[{Id}] control channel open");
        SendMonitors();
        var info = host.Info;
        if (info.Modes.Contains("console") && info.Modes.Contains("session"))
            Send(new { t = "modes", console = true, session = true, @default = host.Mode, host = info.Name });
        if (host.Locked)
            Send(new { t = "oslogin", required = true, host = info.Name, sessions = info.OsAccount?.Sessions ?? new() });
        Send(new { t = "camera", cameras = info.Cameras.Select((name, index) => new { index, name }) });
    }

    private void SendMonitors() => Send(new
    {
        t = "monitors",
        monitors = host.Info.Monitors.Select((m, index) => new { index, name = $"{m.Name} ({m.Width}x{m.Height})" }),
        current = host.Monitor,
    });

    private void Refuse(string feature, string raw)
    {
        gw.Print($"[{Id}] refused ({feature} not allowed): {raw}");
        Send(new { t = "res", name = feature, allow = false });
    }

    private void OnControl(string raw)
    {
        try
        {
            var m = JsonNode.Parse(raw)!;
            raw = m.ToJsonString(Readable);
            var t = (string?)m["t"];
            if (t == null && m["type"] != null)
            {
                if (Allowed("control")) gw.Print($"[{Id}] input applied: {raw}");
                else Refuse("control", raw);
                return;
            }
            gw.Print($"[{Id}] {t}: {raw}");
            switch (t)
            {
                case "feat":
                    var name = (string?)m["name"] ?? "";
                    Send(new { t = "res", name, allow = Allowed(name) });
                    break;
                case "monitor":
                    var index = (int?)m["index"] ?? 0;
                    if (index >= 0 && index < host.Info.Monitors.Count) host.Monitor = index;
                    SendMonitors();
                    RestartScreen();
                    break;
                case "quality":
                    _maxWidth = (int?)m["maxWidth"] ?? 0;
                    _fps = Math.Clamp((int?)m["fps"] ?? _fps, 1, 60);
                    _kbps = Math.Clamp((int?)m["kbps"] ?? _kbps, 100, 20000);
                    RestartScreen();
                    break;
                case "clipboard":
                    if (Allowed("clipboard")) host.Clipboard = (string?)m["text"] ?? "";
                    else Refuse("clipboard", raw);
                    break;
                case "clip-get":
                    if (Allowed("clipboard")) Send(new { t = "clipboard", text = host.Clipboard });
                    else Refuse("clipboard", raw);
                    break;
                case "mode":
                    host.Mode = (string?)m["mode"] ?? host.Mode;
                    break;
                case "oslogin":
                    OsLogin((string?)m["user"], (string?)m["password"]);
                    break;
                case "camera":
                    Camera((bool?)m["on"] == true, (int?)m["index"] ?? 0);
                    break;
            }
        }
        catch (Exception ex) { gw.Print($"[{Id}] bad control message ({ex.Message}): {raw}"); }
    }

    private void OsLogin(string? user, string? password)
    {
        var account = host.Info.OsAccount;
        if (!host.Locked) Send(new { t = "oslogin", ok = true, user });
        else if (host.LoginsLeft <= 0) Send(new { t = "oslogin", ok = false, detail = "로그인 시도 횟수를 모두 사용했습니다", left = 0 });
        else if (account != null && user == account.User && password == account.Password)
        {
            host.Locked = false;
            host.LoginsLeft = 3;
            Send(new { t = "oslogin", ok = true, user });
        }
        else Send(new { t = "oslogin", ok = false, detail = "사용자 이름 또는 암호가 틀렸습니다", left = --host.LoginsLeft });
    }

    private void Camera(bool on, int index)
    {
        if (!Allowed("camera")) { Send(new { t = "camera-denied" }); return; }
        lock (_lock)
        {
            _camera?.Stop();
            _camera = null;
            if (!on || _ended == 1) return;
            if (index < 0 || index >= host.Info.Cameras.Count)
            {
                Send(new { t = "camera-error", error = $"카메라 {index}번이 없습니다" });
                return;
            }
            _camera = new H264Source("smptebars", 320, 240, 15, 300, au => _pc.VideoStreamList[1].SendVideo(6000, au));
            gw.Print($"[{Id}] camera {index} ({host.Info.Cameras[index]}) streaming 320x240");
        }
    }

    private void SendFile(object msg)
    {
        try { _file?.send(JsonSerializer.Serialize(msg, GatewayServer.Json)); } catch { }
    }

    private void OnFile(RTCDataChannel dc, DataChannelPayloadProtocols proto, byte[] data)
    {
        var text = proto is DataChannelPayloadProtocols.WebRTC_String or DataChannelPayloadProtocols.WebRTC_String_Empty;
        try
        {
            var m = text ? JsonNode.Parse(data)! : null;
            if (m != null) gw.Print($"[{Id}] file: {m.ToJsonString(Readable)}");
            if (!Allowed("file"))
            {
                if (text) FileError("파일 전송 권한이 없습니다");
                return;
            }
            if (!text)
            {
                if (_upload == null) FileError("file-begin 없이 데이터를 받았습니다");
                else _upload.Write(data);
                return;
            }
            var path = Path.Combine(host.Share, Path.GetFileName((string?)m!["name"] ?? ""));
            switch ((string?)m["t"])
            {
                case "list":
                    SendFile(new { t = "list-result", files = new DirectoryInfo(host.Share).GetFiles().Select(f => new { name = f.Name, size = f.Length }) });
                    break;
                case "download":
                    if (!File.Exists(path)) { FileError("파일이 없습니다: " + m["name"]); break; }
                    var bytes = File.ReadAllBytes(path);
                    SendFile(new { t = "dl-begin", name = Path.GetFileName(path), size = bytes.Length });
                    for (int o = 0; o < bytes.Length; o += Chunk) dc.send(bytes[o..Math.Min(o + Chunk, bytes.Length)]);
                    SendFile(new { t = "dl-end" });
                    gw.Print($"[{Id}] sent {Path.GetFileName(path)} ({bytes.Length} bytes)");
                    break;
                case "file-begin":
                    _upload?.Dispose();
                    _uploadName = path;
                    _uploadSize = (long?)m["size"] ?? -1;
                    _upload = File.Create(path);
                    break;
                case "file-end":
                    if (_upload == null) { FileError("file-begin 없이 file-end를 받았습니다"); break; }
                    var size = _upload.Length;
                    _upload.Dispose();
                    _upload = null;
                    if (size != _uploadSize)
                    {
                        File.Delete(_uploadName);
                        FileError($"크기가 맞지 않습니다 ({size}/{_uploadSize})");
                        break;
                    }
                    gw.Print($"[{Id}] saved {_uploadName} ({size} bytes)");
                    SendFile(new { t = "file-ok", name = Path.GetFileName(_uploadName) });
                    break;
            }
        }
        catch (Exception ex) { FileError(ex.Message); }
    }

    private void FileError(string error)
    {
        gw.Print($"[{Id}] file-error: {error}");
        SendFile(new { t = "file-error", error });
    }

    public ValueTask DisposeAsync()
    {
        End();
        _upload?.Dispose();
        _pc.Dispose();
        return ValueTask.CompletedTask;
    }
}

/// ffmpeg encoding a lavfi test source to H264 Annex B; hands on one access unit (AUD to AUD) at a time.
internal sealed class H264Source
{
    private readonly Process _ffmpeg;
    private volatile bool _stopped;

    public H264Source(string source, int width, int height, int fps, int kbps, Action<byte[]> onAccessUnit)
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardOutput = true };
        foreach (var a in $"-nostdin -hide_banner -loglevel error -re -f lavfi -i {source}=size={width}x{height}:rate={fps} -c:v libx264 -preset ultrafast -tune zerolatency -profile:v baseline -pix_fmt yuv420p -b:v {kbps}k -g {fps * 2} -x264-params aud=1 -flush_packets 1 -f h264 -".Split(' '))
            psi.ArgumentList.Add(a);
        _ffmpeg = Process.Start(psi)!;
        _ = Task.Run(async () =>
        {
            var stream = _ffmpeg.StandardOutput.BaseStream;
            var buf = new byte[1 << 18];
            int len = 0, n;
            try
            {
                while ((n = await stream.ReadAsync(buf.AsMemory(len))) > 0)
                {
                    int scanFrom = Math.Max(1, len - 4), start = 0;
                    len += n;
                    for (int i = scanFrom; i + 4 < len; i++)
                        if (buf[i] == 0 && buf[i + 1] == 0 && buf[i + 2] == 0 && buf[i + 3] == 1 && (buf[i + 4] & 0x1f) == 9)
                        {
                            if (!_stopped) try { onAccessUnit(buf[start..i]); } catch { }
                            start = i;
                        }
                    Array.Copy(buf, start, buf, 0, len - start);
                    len -= start;
                    if (len == buf.Length) Array.Resize(ref buf, buf.Length * 2);
                }
            }
            catch { }
        });
    }

    public void Stop()
    {
        _stopped = true;
        try { _ffmpeg.Kill(); } catch { }
        _ffmpeg.Dispose();
    }
}
