using System.Collections.Concurrent;
using System.Text.Json;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace RemoteViewer.Client.Services.WebRtc;

/// Phone/PC viewer driver: joins the host's session (signaled via our gateway) and decodes H264.
public sealed class WebRtcViewer : IAsyncDisposable
{
    private WebRtcSession _session;
    private readonly string? _outPng;
    private IVideoDecoder? _dec;
    private RTCDataChannel? _ctrl;
    private RTCDataChannel? _file;
    private MemoryStream? _dlBuf;
    private string _dlName = "";
    private readonly string _gatewayWsUrl;
    private readonly Func<CancellationToken, Task<(string ticket, RTCConfiguration config)?>>? _reconnect;
    private const int MaxAutoReconnects = 4;
    // Total time spent re-resolving the room after the gateway vanished before giving up.
    internal const int ReconnectBudgetSeconds = 45;

    public event Action<string>? Log;
    // Fires per decoded frame on the decode thread; buffer handed off, consumer must not mutate.
    public event Action<byte[], int, int>? FrameDecoded;
    public event Action<string>? ClipboardReceived;
    // File channel
    public event Action<IReadOnlyList<SharedFile>>? SharedListReceived;
    public event Action<string, byte[]>? FileDownloaded; // name, content
    public event Action<string>? FileStatus;

    public sealed record SharedFile(string Name, long Size);
    public event Action<IReadOnlyList<MonitorInfo>, int>? MonitorsReceived;
    public event Action? ControlChannelOpen;
    public string LastConnectionPath { get; private set; } = "";
    public event Action<string, bool>? ConnectionPath; // kind, relayed
    public event Action<string>? ChatReceived;

    public sealed record MonitorInfo(int Index, string Name);
    public event Action<IReadOnlyList<CameraInfo>>? CamerasReceived; // host camera list
    public event Action<string>? CameraFailed; // host failed to start its camera
    private volatile bool _disposed;

    // The platform-selected decoder/audio sink; falls back to a null decoder when none is registered.
    private IVideoDecoder CreateDecoder() => MobileViewerPlatform.VideoDecoderFactory?.Invoke() ?? new NullVideoDecoder();

    private IAudioSink? CreateAudioSink(int rate, int channels) =>
        MobileViewerPlatform.AudioSinkFactory?.Invoke(rate, channels);
    public event Action<byte[], int, int>? CameraFrameDecoded;
    public long CameraFrames => Interlocked.Read(ref _camFrames);
    public long CameraDecodedFrames => Interlocked.Read(ref _camDecoded);
    public event Action<HostModes>? ModesOffered;
    public sealed record HostModes(bool Console, bool Session, string Default, string HostName);
    public event Action<OsLoginInfo>? OsLoginRequired;
    public event Action<bool, string, int>? OsLoginResult; // ok, detail, attemptsLeft
    public sealed record OsLoginInfo(string HostName, IReadOnlyList<SessionOption> Sessions);
    public sealed record SessionOption(string Id, string Label);
    public void SendMode(string mode) => SendInput(new { t = "mode", mode });
    /// <summary>
    /// The session field is left out entirely when null or empty, rather than sent as null.
    /// </summary>
    public void SendOsLogin(string user, string password, string? session = null) =>
        SendInput(string.IsNullOrEmpty(session)
            ? (object)new { t = "oslogin", user, password }
            : new { t = "oslogin", user, password, session });
    /// <summary>
    /// int.MinValue marks that no index was given, so the index field is left out and the host
    /// chooses the camera.
    /// </summary>
    public void RequestCamera(bool on, int index = int.MinValue) =>
        SendInput(index == int.MinValue
            ? (object)new { t = "camera", on }
            : new { t = "camera", on, index });
    public sealed record CameraInfo(int Index, string Name);

    // Video decode moves OFF the WebRTC thread into a bounded drop-oldest queue so a slow
    // machine skips frames in the DECODER (which then re-syncs on the next keyframe)
    // instead of stalling the shared RTP receive thread. Receive never blocks on decode;
    // the decoder always tries the next frame in stream order.
    private readonly ConcurrentQueue<(uint ts, byte[] frame)> _vq = new();
    private readonly SemaphoreSlim _vqSignal = new(0);
    private Thread? _vthread;
    private const int VqMaxFrames = 90; // drop the whole stale backlog above this

    // Connection diagnostics
    private long _frames; private long _bytes; private long _decoded; private long _decodeErrors;
    private string? _videoFormat;
    private bool _saved;
    public long Frames => Interlocked.Read(ref _frames);
    public long DecodedFrames => Interlocked.Read(ref _decoded);
    public long DecodeErrors => Interlocked.Read(ref _decodeErrors);
    public string? VideoFormat => _videoFormat;
    public string? DecoderName => _dec?.DecoderName;
    public long Bytes => Interlocked.Read(ref _bytes);

    public void SendInput(object payload)
    {
        // Sends before the control channel opens, or after it closes, are silently dropped.
        try { _ctrl?.send(JsonSerializer.Serialize(payload)); } catch { }
    }

    public void SendChat(string text) => SendInput(new { t = "chat", text });
    public void SelectMonitor(int index) => SendInput(new { t = "monitor", index });
    public void SetQuality(int maxWidth, int fps, int kbps) => SendInput(new { t = "quality", maxWidth, fps, kbps });
    public void SendClipboardToHost(string text) => SendInput(new { t = "clipboard", text });
    public void RequestHostClipboard() => SendInput(new { t = "clip-get" });

    public void RequestSharedList()
    {
        try { _file?.send(JsonSerializer.Serialize(new { t = "list" })); } catch { }
    }

    public void RequestDownload(string name)
    {
        try { _file?.send(JsonSerializer.Serialize(new { t = "download", name })); } catch { }
    }

    public async Task SendFileAsync(string path, CancellationToken ct = default)
    {
        var f = _file;
        if (f == null || f.readyState != RTCDataChannelState.open)
        {
            FileStatus?.Invoke("파일 채널이 아직 없습니다");
            return;
        }
        try
        {
            var name = Path.GetFileName(path);
            long len = new FileInfo(path).Length;
            f.send(JsonSerializer.Serialize(new { t = "file-begin", name, size = len }));
            await using var fs = File.OpenRead(path);
            var buf = new byte[16384];
            int chunks = 0;
            long sent = 0;
            int read;
            while ((read = await fs.ReadAsync(buf, ct)) > 0)
            {
                // The check runs before each chunk so a dropped channel stops the loop; the host
                // then receives no file-end.
                if (f.readyState != RTCDataChannelState.open)
                {
                    FileStatus?.Invoke("전송 중단(연결 끊김)");
                    return;
                }
                // The range copy sends exactly the bytes read, so the final short chunk carries no
                // stale tail from the buffer.
                f.send(buf[..read]);
                sent += read;
                // Every 32 chunks (512 KiB at 16 KiB each) yields briefly and reports progress. A
                // zero-length file reports 0% instead of dividing by zero.
                if ((++chunks & 31) == 0)
                {
                    await Task.Delay(1, ct);
                    FileStatus?.Invoke($"전송 {(len > 0 ? (int)(sent * 100 / len) : 0)}% ({sent}/{len})");
                }
            }
            f.send(JsonSerializer.Serialize(new { t = "file-end" }));
            FileStatus?.Invoke($"전송 완료: {name} ({len} bytes)");
        }
        catch (Exception ex) { FileStatus?.Invoke("전송 오류: " + ex.Message); }
    }

    private void OnFile(RTCDataChannel dc)
    {
        _file = dc;
        Log?.Invoke("[viewer] file channel open");
        dc.onmessage += (_, proto, data) =>
        {
            try
            {
                // String messages are control JSON and binary messages are download payload.
                // Binary data that arrives without a preceding dl-begin is dropped.
                if (proto is DataChannelPayloadProtocols.WebRTC_String or DataChannelPayloadProtocols.WebRTC_String_Empty)
                    HandleFileCtrl(System.Text.Encoding.UTF8.GetString(data));
                else if (_dlBuf != null && data.Length != 0)
                    _dlBuf.Write(data, 0, data.Length);
            }
            catch (Exception ex) { Log?.Invoke("[viewer] file msg error: " + ex.Message); }
        };
    }

    private void HandleFileCtrl(string s)
    {
        using var doc = JsonDocument.Parse(s);
        var root = doc.RootElement;
        var t = root.TryGetProperty("t", out var to) ? to.GetString() : null;
        switch (t)
        {
            case "file-ok":
                FileStatus?.Invoke("✓ 호스트 저장: " + root.GetProperty("name").GetString());
                break;
            case "file-error":
                FileStatus?.Invoke("✗ 오류: " + (root.TryGetProperty("error", out var er) ? er.GetString() : ""));
                // An error aborts any download in progress so a later dl-end does not deliver a
                // partial file.
                _dlBuf?.Dispose();
                _dlBuf = null;
                break;
            case "list-result":
                var files = new List<SharedFile>();
                if (root.TryGetProperty("files", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var f in arr.EnumerateArray())
                        files.Add(new SharedFile(f.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "",
                                                 f.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0));
                SharedListReceived?.Invoke(files);
                break;
            case "dl-begin":
                // A new dl-begin discards any unfinished earlier download; only one download is
                // buffered at a time.
                _dlBuf?.Dispose();
                _dlBuf = new MemoryStream();
                _dlName = root.TryGetProperty("name", out var dn) ? dn.GetString() ?? "download" : "download";
                FileStatus?.Invoke("받는 중: " + _dlName + "…");
                break;
            case "dl-end":
                if (_dlBuf != null)
                {
                    // The whole file is held in memory until dl-end, so memory use grows with the
                    // file size.
                    var bytes = _dlBuf.ToArray();
                    _dlBuf.Dispose();
                    _dlBuf = null;
                    FileDownloaded?.Invoke(_dlName, bytes);
                }
                break;
        }
    }

    public WebRtcViewer(string gatewayWsUrl, string ticket, RTCConfiguration config,
                        string? outPng = null,
                        Func<CancellationToken, Task<(string ticket, RTCConfiguration config)?>>? reconnect = null)
    {
        _outPng = outPng; _gatewayWsUrl = gatewayWsUrl; _reconnect = reconnect;
        _session = BuildSession(ticket, config);
    }

    // Wrap a WebRtcSession with the viewer's track/rtp hooks. Factored out of the constructor so
    // the reconnect path rebuilds an identical, fully-wired session (media tracks,
    // OnVideoFrameReceivedByIndex, OnRtpPacketReceived, OnFile/OnControl callbacks).
    private WebRtcSession BuildSession(string ticket, RTCConfiguration config)
    {
        // Every reconnect goes through here, so handlers attached to the session are wired the
        // same way each time.
        var s = new WebRtcSession(_gatewayWsUrl, ticket, config, true);
        s.Log += m => Log?.Invoke(m);
        s.ControlChannelOpen += OnControl;
        s.FileChannelOpen += OnFile;
        s.ConnectionStateChanged += st =>
        {
            if (st == RTCPeerConnectionState.failed)
            {
                // peer connection died (host gone/stale) — reconnect instead of sitting blank
                Log?.Invoke("[viewer] peer connection failed — reconnecting");
                TriggerReconnect();
            }
            else if (st == RTCPeerConnectionState.connected)
            {
                _ = ReportIcePathAsync();
            }
        };
        // Receive-only tracks: screen video (H264), host audio (Opus), host camera video (H264).
        var pc = s.PeerConnection;
        var h264 = new SDPAudioVideoMediaFormat(SDPMediaTypesEnum.video, 96, "H264", 90000, 1);
        pc.addTrack(new MediaStreamTrack(SDPMediaTypesEnum.video, false,
            new List<SDPAudioVideoMediaFormat> { h264 }, MediaStreamStatusEnum.RecvOnly));
        pc.OnVideoFrameReceivedByIndex += OnFrameByIndex;
        // Inbound audio (host→viewer): decode + play
        var opus = new SDPAudioVideoMediaFormat(SDPMediaTypesEnum.audio, 111, "opus", 48000, 2, "minptime=10;useinbandfec=1");
        pc.addTrack(new MediaStreamTrack(SDPMediaTypesEnum.audio, false,
            new List<SDPAudioVideoMediaFormat> { opus }, MediaStreamStatusEnum.RecvOnly));
        pc.OnAudioFrameReceived += OnAudioFrame;

        // The second video track reuses the H264 format; its position makes it index 1 in
        // OnFrameByIndex.
        pc.addTrack(new MediaStreamTrack(SDPMediaTypesEnum.video, false,
            new List<SDPAudioVideoMediaFormat> { h264 }, MediaStreamStatusEnum.RecvOnly));
        // Loss tracking from the raw RTP header sequence number, so this does NOT
        // force a video re-decode. Count gaps to know when loss occurred.
        pc.OnRtpPacketReceived += OnRtpPacket;
        return s;
    }

    // ---------------- Network quality ----------------
    private ushort _lastSeq; private bool _haveSeq;
    private long _lossEvents, _pliSent;
    private DateTime _lastPli = DateTime.MinValue;
    private long _winExpected, _winLost;
    private double _lossPct;
    private DateTime _winStart = DateTime.UtcNow;
    private const double CongestedLossPct = 3.0; // above this, avoid requesting expensive keyframes
    public long LossEvents => Interlocked.Read(ref _lossEvents);
    public long KeyframeRequests => Interlocked.Read(ref _pliSent);
    public double LossPercent => _lossPct;

    private void OnRtpPacket(System.Net.IPEndPoint ep, SDPMediaTypesEnum media, RTPPacket pkt)
    {
        if (media != SDPMediaTypesEnum.video) return;
        // Only the screen stream is tracked; the camera's packets carry their own SSRC and numbering.
        var screenSsrc = _session.PeerConnection.VideoRemoteTrack?.Ssrc ?? 0;
        if (screenSsrc != 0 && pkt.Header.SyncSource != screenSsrc) return;
        ushort seq = pkt.Header.SequenceNumber;
        if (_haveSeq)
        {
            ushort gap = (ushort)(seq - _lastSeq);
            // The subtraction is done in 16-bit, so the sequence wraps cleanly: last 65535 then 2
            // gives gap 3, two packets lost. Gaps of 0x8000 or more count as late or reordered
            // packets and are not treated as loss.
            if (gap > 1 && gap < 0x8000) // jumped forward = dropped packets
            {
                int dropped = gap - 1;
                Interlocked.Increment(ref _lossEvents);
                _winLost += dropped; _winExpected += dropped + 1; // the packet that arrived counts too
                // Keyframes cost bandwidth, so once the last window showed 3% loss or more,
                // further gaps stop asking for an IDR and leave recovery to the host's rate
                // adaptation.
                if (_lossPct < CongestedLossPct)
                    RequestKeyframe("packet loss");
            }
            else if (gap == 1) _winExpected++;
        }
        ReportNetworkIfDue();
        // Only move the reference forward; a late packet (wrapped distance of 0x8000 or more)
        // leaves _lastSeq alone so the next in-order packet is not counted as a jump.
        if (!_haveSeq || (ushort)(seq - _lastSeq) < 0x8000) { _lastSeq = seq; _haveSeq = true; }
    }

    private void ReportNetworkIfDue()
    {
        var now = DateTime.UtcNow;
        if ((now - _winStart).TotalSeconds < 2) return;
        long exp = _winExpected;
        // Loss is measured per 2-second window: 5 lost out of 200 expected gives 2.5%. A window
        // with nothing expected reports 0 rather than dividing by zero.
        _lossPct = exp > 0 ? 100.0 * _winLost / exp : 0;
        // The window counters reset after every report, so each netstat reflects only the last
        // window, not the whole session.
        _winExpected = 0; _winLost = 0; _winStart = now;
        SendInput(new { t = "netstat", lossPct = Math.Round(_lossPct, 2) }); // host adapts FPS/bitrate
    }

    private readonly object _audioLock = new();

    public void RequestKeyframeNow() => RequestKeyframe("manual");

    /// Video PLI asks the host for an H264 IDR; rate-limited to one per two seconds unless bypassed.
    private void RequestKeyframe(string why, bool bypassRateLimit = false)
    {
        var now = DateTime.UtcNow;
        // _lastPli is set even when the send below fails, so a failing send still observes the
        // 2-second spacing.
        if (!bypassRateLimit && (now - _lastPli).TotalMilliseconds < 2000) return; // interval rate-limit
        _lastPli = now;
        try
        {
            var pc = _session.PeerConnection; if (pc == null) return;
            // SSRCs must identify our negotiated video track and the incoming host video stream.
            var fb = new RTCPFeedback(pc.VideoLocalTrack?.Ssrc ?? 0, pc.VideoRemoteTrack?.Ssrc ?? 0, PSFBFeedbackTypesEnum.PLI);
            pc.SendRtcpFeedback(SDPMediaTypesEnum.video, fb);
            var n = Interlocked.Increment(ref _pliSent);
            // This logs the 1st, 11th, 21st and so on request, so bursts of loss do not flood the
            // log.
            if (n % 10 == 1) Log?.Invoke($"[viewer] keyframe requested ({why}); losses={LossEvents} plis={n}");
        }
        catch { }
    }

    private OpusAudioDecoder? _adec;
    private IAudioSink? _aout;
    private long _audioPackets;

    /// When true, decoded audio frames are not sent to the speaker.
    public bool Muted { get; set; }
    public long AudioPackets => Interlocked.Read(ref _audioPackets);
    public event Action<byte[]>? AudioDecoded; // decoded PCM16 stereo 48kHz

    private void OnAudioFrame(EncodedAudioFrame frame)
    {
        var data = frame.EncodedAudio;
        if (data == null || data.Length <= 0) return;
        try
        {
            // Decoder creation and the sink are guarded by this lock because DisposeAsync disposes
            // them under the same lock. AudioDecoded still fires when muted, so listeners get PCM
            // either way.
            lock (_audioLock)
            {
                _adec ??= new OpusAudioDecoder();
                var pcm = _adec.Decode(data);
                if (pcm != null && pcm.Length > 0)
                {
                    if (!Muted)
                    {
                        // The sink is created lazily and only while unmuted; if no platform
                        // factory exists it stays null and creation is retried on every packet.
                        _aout ??= CreateAudioSink(48000, 2);
                        _aout?.Write(pcm);
                    }
                    AudioDecoded?.Invoke(pcm);
                }
            }
            var n = Interlocked.Increment(ref _audioPackets);
            // Logging happens once per 500 packets (1st, 501st and so on).
            if (n % 500 == 1) { var lm = $"[viewer] audio rx {n} packets ({frame.AudioFormat.FormatName}) muted={Muted}"; Log?.Invoke(lm); AppLog.Write(lm); }
        }
        catch (Exception ex) { Log?.Invoke("[viewer] audio decode error: " + ex.Message); }
    }

    /// Fires when video decode stops advancing while we're connected so the UI can overlay
    /// feedback instead of a frozen frame.
    public event Action? ScreenStalled;
    /// Fires when a reconnect has built a brand-new session.
    public event Action? ReconnectStarting;

    private CancellationTokenSource? _attemptCts;

    public async Task RunAsync(CancellationToken ct)
    {
        _dec = CreateDecoder();
        Log?.Invoke("[viewer] decoder=" + _dec.DecoderName);
        // On failure/host-gone, ask via _reconnect for FRESH signaling and retry.
        int consecutive = 0;
        while (!ct.IsCancellationRequested)
        {
            long framesAtStart = DecodedFrames;
            long startTicks = Environment.TickCount64;
            // This is cleared per attempt so the empty-room check only trusts a control channel
            // opened by the current session.
            _controlOpened = false;
            // The token is linked to the caller's, so outer cancellation stops the attempt, while
            // TriggerReconnect cancels only this attempt and lets the loop continue.
            var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _attemptCts = attemptCts;
            var attemptToken = attemptCts.Token;
            _ = ChaseFirstFrameAsync(framesAtStart, attemptToken); // re-ask for a keyframe while no picture shows
            _ = StallWatchAsync(framesAtStart, attemptToken);      // reconnect when decode freezes mid-session
            try
            {
                await _session.ConnectAsync(attemptToken);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (!ct.IsCancellationRequested) { Log?.Invoke("[viewer] session error: " + ex.Message); }
            finally
            {
                // Cancelling the per-attempt token also ends that attempt's ChaseFirstFrameAsync
                // and StallWatchAsync, so watchdogs never outlive their session.
                try { attemptCts.Cancel(); attemptCts.Dispose(); } catch { }
                _attemptCts = null;
            }
            if (ct.IsCancellationRequested || _reconnect == null) break;
            // "Stayed up" means decoded a frame AND survived 10s: if the host kept dying after
            // its first frame, the loop still hits the limit and gives up instead of retrying forever.
            bool stayedUp = DecodedFrames > framesAtStart && Environment.TickCount64 - startTicks > 10000;
            // A session that stayed up resets the count to 1 rather than 0, so it counts as the
            // first retry of a new run. Four short-lived attempts in a row end auto-reconnect.
            consecutive = stayedUp ? 1 : consecutive + 1;
            if (consecutive > MaxAutoReconnects) { Log?.Invoke("[viewer] host unreachable — stopping auto-reconnect"); break; }
            var fresh = await ReconnectWithBackoffAsync(ct);
            if (fresh == null) break;
            Log?.Invoke($"[viewer] host session changed — reconnecting ({consecutive}/{MaxAutoReconnects})");
            // The old session is disposed before the new one is built, so callbacks from the dead
            // peer connection do not overlap with the new wiring.
            try { await _session.DisposeAsync(); } catch { }
            // Sequence tracking must restart here, because the new session's RTP numbering is
            // unrelated and would otherwise show up as a huge gap or a reordering.
            ResetForReconnect();
            _session = BuildSession(fresh.Value.ticket, fresh.Value.config);
            try { ReconnectStarting?.Invoke(); } catch { }
        }
    }

    /// Ensure the running attempt is dropped so RunAsync reconnects. Idempotent and safe to call
    /// from the gateway socket thread (peer connection failure) or the UI thread (stall watchdog).
    public void TriggerReconnect() { try { _attemptCts?.Cancel(); } catch { } }

    /// Records the ICE path once per session; polled a few times because the selected
    /// candidate pair may not be known yet right after connecting.
    private async Task ReportIcePathAsync()
    {
        try
        {
            WebRtcSession.IcePath p = default;
            // This polls up to 6 times, 250 ms apart (about 1.5s), and gives up silently if the
            // path is still unknown.
            for (int i = 0; i < 6 && !p.Known; i++)
            {
                p = _session.DescribeIcePath();
                if (p.Known) break;
                await Task.Delay(250);
            }
            if (!p.Known) return;
            LastConnectionPath = p.Kind;
            SessionDiag.Write("  connection  " + p.Kind + "  (" + p.Detail + ")");
            Log?.Invoke($"[viewer] connection path: {p.Kind} ({p.Detail})");
            try { ConnectionPath?.Invoke(p.Kind, p.Relay); } catch { }
        }
        catch { }
    }

    /// Seconds to wait before reconnect attempt `attempt` (0-based), or -1 once the total
    /// budget is spent. Doubles 1,2,4,8s.
    internal static int NextReconnectWaitSec(int attempt, int elapsedSec, int budgetSec = ReconnectBudgetSeconds)
    {
        // Once elapsed time reaches the budget (45s by default), -1 tells the caller to stop
        // retrying.
        if (elapsedSec >= budgetSec) return -1;
        // Attempt 0 retries at once; later attempts wait 1, 2, 4, 8 seconds and then stay at 8.
        // The budget is checked before the wait, so the last wait may run past it by up to 8
        // seconds.
        return attempt <= 0 ? 0 : Math.Min(8, 1 << (attempt - 1));
    }

    /// Re-resolve the room until the gateway accepts again. Every failure backs off and retries;
    /// ends with a fresh descriptor, an exhausted budget, or this session's own cancellation.
    private async Task<(string ticket, RTCConfiguration config)?> ReconnectWithBackoffAsync(CancellationToken ct)
    {
        if (_reconnect == null) return null;
        var started = Environment.TickCount64;
        int attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            int elapsed = (int)((Environment.TickCount64 - started) / 1000);
            int wait = NextReconnectWaitSec(attempt, elapsed);
            if (wait < 0)
            {
                Log?.Invoke("[viewer] gateway unreachable ~" + ReconnectBudgetSeconds + "s — stopping auto-reconnect");
                return null;
            }
            if (wait > 0)
            {
                Log?.Invoke($"[viewer] network unreachable — retrying in {wait}s");
                try { await Task.Delay(wait * 1000, ct); } catch (OperationCanceledException) { return null; }
            }
            try
            {
                var fresh = await _reconnect(ct);
                if (fresh != null) return fresh;
            }
            catch (Exception rex) { Log?.Invoke("[viewer] reconnect attempt failed: " + rex.Message); }
            attempt++;
        }
        return null;
    }

    // Stall tolerance (seconds without a new decoded frame) before acting on a frozen picture.
    private const int StallReconnectAfterSec = 3;

    private async Task StallWatchAsync(long framesAtStart, CancellationToken ct)
    {
        try
        {
            bool everShowed = false;
            long last = DecodedFrames;
            int stalledSec = 0;
            bool triedKeyframe = false;
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(1000, ct);
                long now = DecodedFrames;
                if (now > framesAtStart) everShowed = true;
                // Any progress resets both the counter and the keyframe attempt, so each freeze
                // gets its own keyframe try before a reconnect.
                if (now != last) { last = now; stalledSec = 0; triedKeyframe = false; continue; }
                stalledSec++;
                // This never fires before the first decoded picture; that case belongs to
                // ChaseFirstFrameAsync.
                if (everShowed && stalledSec >= StallReconnectAfterSec)
                {
                    if (!triedKeyframe)
                    {
                        // First try a forced IDR; only reconnect if the picture stays frozen after it.
                        Log?.Invoke("[viewer] picture froze ~3s — requesting a keyframe before reconnecting");
                        try { ScreenStalled?.Invoke(); } catch { }
                        RequestKeyframe("frozen — force IDR", bypassRateLimit: true);
                        triedKeyframe = true;
                        // Resetting the counter gives the forced IDR another 3 seconds to produce
                        // a frame, so a reconnect comes about 6 seconds after the freeze began.
                        stalledSec = 0;
                        continue;
                    }

                    Log?.Invoke("[viewer] still frozen after a keyframe — reconnecting to follow the host");
                    TriggerReconnect();
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log?.Invoke("[viewer] stall watch error: " + ex.Message); }
    }

    private void ResetForReconnect()
    {
        _haveSeq = false; _lastSeq = 0;
        _winExpected = 0; _winLost = 0; _winStart = DateTime.UtcNow;
        // Frames queued from the dead session are dropped so the decoder does not feed them after
        // the new session starts.
        while (_vq.TryDequeue(out _)) { } // stale backlog from the dead session
        // _dec stays: decoder handles SPS/PPS mid-stream, so the first new-session
        // keyframe is enough to resume decoding.
        _ctrl = null; _file = null;
    }

    // A host that admitted nobody leaves ICE connected with no picture. After a short delay we
    // keep asking for a keyframe until one decodes; if none arrives and the control channel
    // never opened, we tear down and re-ask the gateway.
    private volatile bool _controlOpened;

    private async Task ChaseFirstFrameAsync(long framesAtStart, CancellationToken ct)
    {
        try
        {
            await Task.Delay(1500, ct);
            // This runs up to 12 bypassed keyframe requests one second apart, about 13.5 seconds
            // in total, and stops as soon as this session decodes a frame.
            for (int i = 0; i < 12 && DecodedFrames == framesAtStart && !ct.IsCancellationRequested; i++)
            {
                RequestKeyframe("no picture yet", bypassRateLimit: true);
                await Task.Delay(1000, ct);
            }
            // An open control channel means the host admitted us, so a missing picture there is
            // left to the stall watch instead of reconnecting.
            if (DecodedFrames == framesAtStart && !_controlOpened && _reconnect != null && !ct.IsCancellationRequested)
            {
                Log?.Invoke("[viewer] host not answering (empty room) — reconnecting");
                TriggerReconnect();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log?.Invoke("[viewer] first-frame chase error: " + ex.Message); }
    }
    private void OnFrameByIndex(int index, System.Net.IPEndPoint ep, uint ts, byte[] frame, VideoFormat fmt)
    {
        // Index 1 is the second receive-only video track added in BuildSession, which is the host
        // camera. Everything else is treated as the screen.
        if (index == 1) { OnCameraFrame(frame); return; }
        OnFrame(ep, ts, frame, fmt);
    }

    private void OnFrame(System.Net.IPEndPoint ep, uint ts, byte[] frame, VideoFormat fmt)
    {
        if (_videoFormat == null) // first frame: record the negotiated video format
        {
            _videoFormat = $"{fmt.Codec} pt={fmt.FormatID}{(string.IsNullOrEmpty(fmt.Parameters) ? "" : " " + fmt.Parameters)}";
            SessionDiag.Write("  video    " + _videoFormat + ", decoder=" + (_dec?.DecoderName ?? "?"));
        }
        Interlocked.Increment(ref _frames);
        Interlocked.Add(ref _bytes, frame.Length);
        // Enqueue for decode (bounded drop-oldest). Producer thread is WebRTC; decode is off-thread.
        if (_vthread == null)
        {
            _vthread = new Thread(DecodeLoop) { IsBackground = true, Name = "VideoDecode" };
            _vthread.Start();
        }
        // The check and the drain are not atomic with the decode thread, which is acceptable
        // because the limit only needs to be approximate. Draining the whole backlog instead of
        // one frame avoids decoding 90 stale frames that cannot show anything current.
        if (_vq.Count >= VqMaxFrames)
        {
            // decoder is far behind the stream: drop the stale backlog wholesale rather than
            // decode it one frame at a time. The next IDR will bring us back in sync.
            while (_vq.TryDequeue(out _)) { }
            Log?.Invoke("[viewer] video decode fell behind — skipped ahead and requested a keyframe");
            RequestKeyframeNow();
        }
        // The ts is kept with each frame so the decoder consumes frames in arrival order.
        _vq.Enqueue((ts, frame));
        try { _vqSignal.Release(); } catch { }
    }

    private void DecodeLoop()
    {
        while (!_disposed)
        {
            // The 200 ms timeout lets the loop see _disposed even if no release arrives. The
            // semaphore count can exceed the queue length, so extra wakes simply find an empty
            // queue.
            try { _vqSignal.Wait(200); } catch { break; }
            while (!_disposed && _vq.TryDequeue(out var item)) DecodeOne(item.ts, item.frame);
        }
    }

    private void DecodeOne(uint ts, byte[] frame)
    {
        try
        {
            var rgb = _dec?.Decode(frame);
            // Some decoders return empty while they wait for a keyframe; only real pictures count
            // toward DecodedFrames, which drives the stall and first-frame watchdogs.
            if (rgb != null && rgb.Length > 0 && _dec != null)
            {
                Interlocked.Increment(ref _decoded);
                FrameDecoded?.Invoke(rgb, _dec.Width, _dec.Height);
                // This logs once per 30 received frames, keyed on the received count, not the
                // decoded count.
                if (Interlocked.Read(ref _frames) % 30 == 1) Log?.Invoke($"[viewer] rx {Interlocked.Read(ref _frames)} frames, decoded {_dec.Width}x{_dec.Height}");
                if (!_saved && _outPng != null)
                {
                    _saved = true;
                    Log?.Invoke($"[viewer] saved first frame {_dec.Width}x{_dec.Height} -> {_outPng}");
                }
            }
        }
        catch (Exception ex)
        {
            var n = Interlocked.Increment(ref _decodeErrors);
            Log?.Invoke("[viewer] decode error: " + ex.Message);
            // Persist the first 3 occurrences + every 100th to the session diagnostics.
            if (n <= 3 || n % 100 == 0) SessionDiag.Write($"  decode error #{n}: {ex.Message}");
        }
    }

    // Receive thread only enqueues; the camera stream decodes off-thread.
    private readonly ConcurrentQueue<byte[]> _cq = new();
    private readonly SemaphoreSlim _cqSignal = new(0);
    private Thread? _cthread;
    private IVideoDecoder? _camDec;
    private long _camFrames;
    private long _camDecoded;

    private void OnCameraFrame(byte[] frame)
    {
        Interlocked.Increment(ref _camFrames);
        Interlocked.Add(ref _bytes, frame.Length);
        if (_cthread == null)
        {
            _cthread = new Thread(CameraDecodeLoop) { IsBackground = true, Name = "CameraDecode" };
            _cthread.Start();
        }
        if (_cq.Count >= VqMaxFrames)
        {
            while (_cq.TryDequeue(out _)) { }
            RequestKeyframeNow();
        }
        _cq.Enqueue(frame);
        try { _cqSignal.Release(); } catch { }
    }

    private void CameraDecodeLoop()
    {
        _camDec = CreateDecoder();
        while (!_disposed)
        {
            try { _cqSignal.Wait(200); } catch { break; }
            while (!_disposed && _cq.TryDequeue(out var frame))
            {
                try
                {
                    var rgb = _camDec.Decode(frame);
                    if (rgb != null && rgb.Length > 0)
                    {
                        if (Interlocked.Increment(ref _camDecoded) == 1)
                            Log?.Invoke($"[viewer] camera decoding {_camDec.Width}x{_camDec.Height}");
                        CameraFrameDecoded?.Invoke(rgb, _camDec.Width, _camDec.Height);
                    }
                }
                catch (Exception ex) { Log?.Invoke("[viewer] camera decode error: " + ex.Message); }
            }
        }
    }

    private void OnControl(RTCDataChannel dc)
    {
        _ctrl = dc;
        // Set before any message is handled so the first-frame chase sees that the host admitted
        // us.
        _controlOpened = true;
        Log?.Invoke("[viewer] control channel open");
        dc.onmessage += (_, _, data) =>
        {
            var s = System.Text.Encoding.UTF8.GetString(data);
            try
            {
                using var doc = JsonDocument.Parse(s);
                var root = doc.RootElement;
                var t = root.TryGetProperty("t", out var to) ? to.GetString() : null;
                switch (t)
                {
                    case "res":
                        Log?.Invoke("[viewer] feature '" + root.GetProperty("name").GetString()
                            + "' -> " + (root.GetProperty("allow").GetBoolean() ? "ALLOW" : "DENY"));
                        break;
                    case "expired": Log?.Invoke("[viewer] session ended by host (entitlement cap)"); break;
                    case "modes":
                        var cp = root.TryGetProperty("console", out var c) && c.ValueKind == JsonValueKind.True;
                        var sp = root.TryGetProperty("session", out var s2) && s2.ValueKind == JsonValueKind.True;
                        var mh = root.TryGetProperty("default", out var d) ? d.GetString() ?? "console" : "console";
                        var hn = root.TryGetProperty("host", out var hh) ? hh.GetString() ?? "" : "";
                        Log?.Invoke($"[viewer] host offers modes: console={cp} session={sp} (default {mh})");
                        ModesOffered?.Invoke(new HostModes(cp, sp, mh, hn));
                        break;
                    case "oslogin":
                        if (root.TryGetProperty("required", out var reqp) && reqp.ValueKind == JsonValueKind.True)
                        {
                            var host = root.TryGetProperty("host", out var hp) ? hp.GetString() ?? "" : "";
                            var sessions = new List<SessionOption>();
                            if (root.TryGetProperty("sessions", out var arr) && arr.ValueKind == JsonValueKind.Array)
                                foreach (var e in arr.EnumerateArray())
                                {
                                    var id = e.TryGetProperty("id", out var ii) ? ii.GetString() : null;
                                    var lb = e.TryGetProperty("label", out var ll) ? ll.GetString() : null;
                                    // Entries without an id are skipped; a missing label falls
                                    // back to the id.
                                    if (!string.IsNullOrEmpty(id)) sessions.Add(new SessionOption(id!, lb ?? id!));
                                }
                            Log?.Invoke("[viewer] host requires an OS login" + (host.Length > 0 ? $" ({host})" : "") + (sessions.Count > 0 ? $" — {sessions.Count} desktop type(s)" : ""));
                            OsLoginRequired?.Invoke(new OsLoginInfo(host, sessions));
                        }
                        else
                        {
                            var ok = root.TryGetProperty("ok", out var okp) && okp.ValueKind == JsonValueKind.True;
                            var detail = root.TryGetProperty("detail", out var dt) ? dt.GetString() ?? "" : "";
                            // A missing or non-integer "left" reports 0 attempts left.
                            var left = root.TryGetProperty("left", out var lf) && lf.TryGetInt32(out var ln) ? ln : 0;
                            Log?.Invoke(ok ? $"[viewer] OS login accepted ({(root.TryGetProperty("user", out var up) ? up.GetString() : "")})" : $"[viewer] OS login rejected ({detail}), {left} attempt(s) left");
                            OsLoginResult?.Invoke(ok, ok ? "" : detail, left);
                        }
                        break;
                    case "chat":
                        if (root.TryGetProperty("text", out var ctxt))
                        {
                            var m = ctxt.GetString();
                            if (!string.IsNullOrEmpty(m)) ChatReceived?.Invoke(m);
                        }
                        break;
                    case "clipboard":
                        ClipboardReceived?.Invoke(root.TryGetProperty("text", out var clip) ? clip.GetString() ?? "" : "");
                        break;
                    case "camera":
                        var camList = new List<CameraInfo>();
                        if (root.TryGetProperty("cameras", out var caml) && caml.ValueKind == JsonValueKind.Array)
                            foreach (var e in caml.EnumerateArray())
                                camList.Add(new CameraInfo(e.TryGetProperty("index", out var ii) && ii.TryGetInt32(out var n) ? n : 0,
                                                            e.TryGetProperty("name", out var nn) ? nn.GetString() ?? "" : ""));
                        Log?.Invoke($"[viewer] host has {camList.Count} camera(s)");
                        // An empty camera list raises no event; only the count is logged.
                        if (camList.Count > 0) CamerasReceived?.Invoke(camList);
                        break;
                    case "camera-denied":
                        Log?.Invoke("[viewer] camera denied by host entitlement");
                        CameraFailed?.Invoke("카메라 권한이 없습니다 (프리미엄 기능)");
                        break;
                    case "camera-error":
                        var errText = root.TryGetProperty("error", out var ep) ? ep.GetString() ?? "" : "";
                        Log?.Invoke("[viewer] camera error: " + errText);
                        CameraFailed?.Invoke("카메라 시작 실패: " + errText);
                        break;
                    case "monitors":
                        var mons = new List<MonitorInfo>();
                        if (root.TryGetProperty("monitors", out var ml) && ml.ValueKind == JsonValueKind.Array)
                            foreach (var e in ml.EnumerateArray())
                                mons.Add(new MonitorInfo(e.TryGetProperty("index", out var ii) && ii.TryGetInt32(out var n) ? n : 0,
                                                        e.TryGetProperty("name", out var nn) ? nn.GetString() ?? "" : ""));
                        var cur = root.TryGetProperty("current", out var cc) && cc.TryGetInt32(out var cn) ? cn : 0;
                        Log?.Invoke($"[viewer] host has {mons.Count} monitors (current={cur})");
                        MonitorsReceived?.Invoke(mons, cur);
                        break;
                }
            }
            catch { }
        };
        // Ask the host about each feature as soon as the channel opens; answers arrive as "res".
        foreach (var f in new[] { "view", "control", "file", "clipboard" })
            dc.send(JsonSerializer.Serialize(new { t = "feat", name = f }));
        ControlChannelOpen?.Invoke();
    }

    public async ValueTask DisposeAsync()
    {
        // The flag is set before releasing the semaphores so both decode loops exit on wake. Each
        // join waits at most 500 ms, and the decoders are disposed after it even if a thread is
        // still running.
        _disposed = true;
        try { _vqSignal.Release(); } catch { }
        try { _vthread?.Join(500); } catch { }
        try { _cqSignal.Release(); } catch { }
        try { _cthread?.Join(500); } catch { }
        await _session.DisposeAsync();
        _dec?.Dispose();
        _camDec?.Dispose();
        lock (_audioLock) { _aout?.Dispose(); _adec?.Dispose(); _aout = null; _adec = null; }
    }
}
