using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using RemoteViewer.Client.Services.WebRtc;
using RemoteViewer.Gateway;
using SIPSorcery.Net;
using Xunit;

namespace RemoteViewer.Tests;

// The viewer joins the stand-in gateway and host agent the way the app does: code -> ticket -> WebRtcViewer.
public class GatewayTests
{
    /// <summary>
    /// One HttpClient serves every request in all tests.
    /// </summary>
    private static readonly HttpClient Http = new();

    private sealed class Viewer : IAsyncDisposable
    {
        /// <summary>
        /// Log gathers the viewer's log lines and Host the gateway's; Saw and HostSaw search them
        /// by substring.
        /// </summary>
        public readonly ConcurrentQueue<string> Log = new(), Host = new();
        public WebRtcViewer V = null!;
        public Task Run = Task.CompletedTask;
        public int Opened, Reconnects;
        /// <summary>
        /// The token cancels itself after 60 s, which bounds any test whose viewer never stops on
        /// its own.
        /// </summary>
        private readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(60));

        public bool Saw(string text) => Log.Any(l => l.Contains(text));
        public bool HostSaw(string text) => Host.Any(l => l.Contains(text));
        public async ValueTask DisposeAsync()
        {
            // Cancelling first lets Run finish; WaitAsync throws if it takes over 10 s, and only
            // then is the viewer disposed.
            _cts.Cancel();
            await Run.WaitAsync(TimeSpan.FromSeconds(10));
            await V.DisposeAsync();
        }

        public static async Task<Viewer> JoinAsync(GatewayServer gw, Action<WebRtcViewer>? wire = null, string? ticket = null, bool reconnect = true)
        {
            var v = new Viewer();
            gw.Log += v.Host.Enqueue;
            // Without a given ticket the code is resolved through the gateway, and .Value throws
            // if the gateway refused it; with a given ticket the ICE config is built from empty
            // text instead.
            var first = ticket == null ? (await ResolveAsync(gw, "123456"))!.Value : (ticket, config: IceConfigLoader.Build(""));
            // The reconnect delegate is passed only when reconnect is true; each call increments
            // Reconnects and resolves the same code again.
            v.V = new WebRtcViewer(gw.Url.Replace("http://", "ws://"), first.ticket, first.config,
                reconnect: reconnect ? ct => { Interlocked.Increment(ref v.Reconnects); return ResolveAsync(gw, "123456", ct); } : null);
            v.V.Log += v.Log.Enqueue;
            v.V.ControlChannelOpen += () => Interlocked.Increment(ref v.Opened);
            // Handlers attached by wire are in place before RunAsync starts, so they see the
            // host's first messages.
            wire?.Invoke(v.V);
            v.Run = v.V.RunAsync(v._cts.Token);
            return v;
        }
    }

    // Settings and the hosts' share folders live in one scratch folder, emptied per test.
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "rv-gateway-tests");

    private static async Task<GatewayServer> StartAsync()
    {
        // Deleting recursively and recreating clears share folders and settings left by an earlier
        // test.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Directory.CreateDirectory(Root);
        // The settings template comes from the test output folder.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "gateway.json"), Path.Combine(Root, "gateway.json"));
        return await GatewayServer.StartAsync(settingsPath: Path.Combine(Root, "gateway.json"));
    }

    private static async Task<(string ticket, RTCConfiguration config)?> ResolveAsync(GatewayServer gw, string code, CancellationToken ct = default)
    {
        var r = await Http.PostAsJsonAsync(gw.Url + "/api/connect", new { code }, ct);
        // A refused code returns null instead of throwing.
        if (!r.IsSuccessStatusCode) return null;
        var ticket = (await r.Content.ReadFromJsonAsync<JsonElement>(ct)).GetProperty("ticket").GetString()!;
        // The ticket is the "ticket" property of the JSON reply; the ICE text from /api/ice goes
        // through IceConfigLoader.Build.
        return (ticket, IceConfigLoader.Build(await Http.GetStringAsync(gw.Url + "/api/ice", ct)));
    }

    private static async Task Until(Func<bool> done, string what, int secs = 10)
    {
        // The condition is checked before each 50 ms delay, so a condition already true returns at
        // once; past secs the test fails with the given description.
        for (var sw = Stopwatch.StartNew(); !done(); await Task.Delay(50))
            if (sw.Elapsed.TotalSeconds > secs) Assert.Fail("timed out waiting for " + what);
    }

    [Fact]
    public async Task ConnectByCode_StreamsPictureAndSound()
    {
        await using var gw = await StartAsync();
        await using var v = await Viewer.JoinAsync(gw);
        // Waits for one control channel open and more than five video frames and audio packets.
        await Until(() => v.Opened == 1 && v.V.Frames > 5 && v.V.AudioPackets > 5, "control channel, frames and sound");
        Assert.True(v.HostSaw("[pc-1] screen 0 streaming 1280x720"));
    }

    [Fact]
    public async Task HostDrop_ViewerReconnectsToFreshSession()
    {
        // Pictures show until the drop; the fresh session shows none, so keyframes must be chased again.
        var showing = true;
        // The decoder factory is static, so the finally block restores it even when the test
        // fails.
        MobileViewerPlatform.VideoDecoderFactory = () => new MobileTests.TinyDecoder(() => showing);
        try
        {
            await using var gw = await StartAsync();
            await using var v = await Viewer.JoinAsync(gw);
            await Until(() => v.V.DecodedFrames > 0, "first pictures");
            long restarted = 0, plis = 0;
            // ReconnectStarting snapshots the frame and keyframe-request counts when the rebuild
            // begins; a nonzero frame snapshot marks that it happened.
            v.V.ReconnectStarting += () => { Interlocked.Exchange(ref plis, v.V.KeyframeRequests); Interlocked.Exchange(ref restarted, v.V.Frames); };
            showing = false;
            gw.DropHosts();
            await Until(() => Interlocked.Read(ref restarted) > 0, "a rebuilt session");
            Assert.True(v.Reconnects >= 1);
            // Opened reaches 2 only when the fresh session's control channel opens, and its frames
            // must pass the snapshot by more than five.
            await Until(() => v.Opened == 2 && v.V.Frames > Interlocked.Read(ref restarted) + 5, "frames from the fresh session");
            // With no pictures shown, at least three more keyframe requests than the snapshot must
            // follow within 6 s.
            await Until(() => v.V.KeyframeRequests >= Interlocked.Read(ref plis) + 3, "keyframes chased in the fresh session", 6);
        }
        finally { MobileViewerPlatform.VideoDecoderFactory = null; }
    }

    [Fact]
    public async Task SessionApi_Guest_AnswersAndRefuses()
    {
        await using var gw = await StartAsync();
        var chats = new ConcurrentQueue<string>();
        var monitors = new ConcurrentQueue<(int count, int current)>();
        var logins = new ConcurrentQueue<(bool ok, int left)>();
        WebRtcViewer.HostModes? modes = null;
        WebRtcViewer.OsLoginInfo? locked = null;
        string? cameraFailed = null;
        await using var v = await Viewer.JoinAsync(gw, w =>
        {
            w.ChatReceived += chats.Enqueue;
            w.MonitorsReceived += (m, cur) => monitors.Enqueue((m.Count, cur));
            w.ModesOffered += m => modes = m;
            w.OsLoginRequired += i => locked = i;
            w.OsLoginResult += (ok, _, left) => logins.Enqueue((ok, left));
            w.CameraFailed += e => cameraFailed = e;
        });
        // Waits for the opening messages: monitor list, OS login prompt and offered modes.
        await Until(() => v.Opened == 1 && monitors.Count == 1 && locked != null && modes != null, "the host's opening messages");
        // Two monitors, with monitor 0 current.
        Assert.Equal((2, 0), monitors.Single());
        Assert.Equal(("사무실 PC", 2), (locked!.HostName, locked.Sessions.Count));
        Assert.True(modes!.Console && modes.Session);

        v.V.SendChat("안녕하세요");
        gw.Chat("호스트입니다");
        v.V.SelectMonitor(1);
        v.V.SendOsLogin("user", "wrong");
        v.V.SendOsLogin("user", "pass", "console");
        v.V.RequestCamera(true, 0);
        v.V.SendInput(new { type = "down", x = 10, y = 20 });
        v.V.RequestKeyframeNow();
        // Each condition answers one request above: the host's chat, the switch to monitor 1 at
        // 640x480, both login results, the camera failure, the control denial, the PLI from
        // RequestKeyframeNow and the refused input.
        await Until(() => chats.Contains("호스트입니다") && monitors.Contains((2, 1)) && logins.Count == 2 && cameraFailed != null
            && v.Saw("feature 'control' -> DENY") && v.HostSaw("screen 1 streaming 640x480") && v.HostSaw("PLI received")
            && v.HostSaw("[pc-1] refused (control not allowed)") && v.HostSaw("안녕하세요") && v.HostSaw("\"t\":\"netstat\""), "answers");
        // The wrong password fails with 2 tries left; the console login then succeeds.
        Assert.Equal(new[] { (false, 2), (true, 0) }, logins);
        // The camera failure text must contain the word 권한.
        Assert.Contains("권한", cameraFailed);
    }

    [Fact]
    public async Task SessionApi_FullEntitlement_CameraClipboardAndCap()
    {
        await using var gw = await StartAsync();
        // Full entitlement with a 4-second session cap.
        gw.Entitlement = Entitlement.Parse("{\"full\":true,\"maxSessionSecs\":4}");
        // Reconnect is off so the cap ends Run rather than starting a new session.
        await using var v = await Viewer.JoinAsync(gw, reconnect: false);
        string? clip = null;
        v.V.ClipboardReceived += t => clip = t;
        await Until(() => v.Opened == 1, "control channel");
        // Streams start their numbering at random; put the camera's just ahead of the screen's.
        const BindingFlags Own = BindingFlags.Instance | BindingFlags.NonPublic;
        // Reflection reaches the gateway's single session, its peer connection and that
        // connection's video streams.
        var host = ((System.Collections.IDictionary)typeof(GatewayServer).GetField("_sessions", Own)!.GetValue(gw)!).Keys.Cast<object>().Single();
        var tracks = ((RTCPeerConnection)host.GetType().GetField("_pc", Own)!.GetValue(host)!).VideoStreamList;
        var seq = typeof(MediaStreamTrack).GetField("SeqNum", Own)!;
        // The ushort cast wraps: a screen number of 65000 gives the camera 464.
        seq.SetValue(tracks[1].LocalTrack, (ushort)((ushort)seq.GetValue(tracks[0].LocalTrack)! + 1000));
        // Camera 5 produces the error asserted below, while camera 0 produces frames.
        v.V.RequestCamera(true, 5);
        v.V.RequestCamera(true, 0);
        v.V.SendClipboardToHost("복사한 글");
        v.V.RequestHostClipboard();
        v.V.SendInput(new { type = "key", key = "Enter" });
        await Until(() => v.V.CameraFrames > 3 && clip == "복사한 글" && v.Saw("camera error: 카메라 5번이 없습니다")
            && v.Saw("feature 'control' -> ALLOW") && v.HostSaw("input applied"), "camera frames and clipboard");
        Assert.Equal(0, v.V.LossEvents); // the camera's packets are numbered apart from the screen's
        // The cap ends the session from the host side; with reconnect off Run then completes,
        // within 8 s.
        await Until(() => v.Saw("session ended by host (entitlement cap)") && v.Run.IsCompleted, "the cap", 8);
    }

    [Fact]
    public async Task Files_ListDownloadUpload_AndRefusedForGuest()
    {
        await using var gw = await StartAsync();
        // Full entitlement here permits file transfer until it is replaced further down.
        gw.Entitlement = Entitlement.Parse("{\"full\":true}");
        await using var v = await Viewer.JoinAsync(gw);
        IReadOnlyList<WebRtcViewer.SharedFile>? list = null;
        (string name, byte[] data)? got = null;
        var status = new ConcurrentQueue<string>();
        v.V.SharedListReceived += l => list = l;
        v.V.FileDownloaded += (n, d) => got = (n, d);
        v.V.FileStatus += status.Enqueue;
        await Until(() => v.Saw("[viewer] file channel open"), "file channel");

        var upload = Path.Combine(Root, "사진.bin");
        // 600,000 random bytes; the status queue must then also hold a progress line with a
        // percent sign.
        var bytes = new byte[600_000];
        Random.Shared.NextBytes(bytes);
        await File.WriteAllBytesAsync(upload, bytes);
        await v.V.SendFileAsync(upload);
        await Until(() => status.Any(s => s.Contains("✓ 호스트 저장: 사진.bin")), "file-ok");
        Assert.Contains(status, s => s.StartsWith("전송 ") && s.Contains('%'));
        v.V.RequestSharedList();
        v.V.RequestDownload("사진.bin");
        await Until(() => list != null && got != null, "list and download");
        // The shared list holds only the uploaded file at its full size, and the download returns
        // the same bytes.
        Assert.Equal(("사진.bin", 600_000L), (list!.Single().Name, list!.Single().Size));
        Assert.Equal(bytes, got!.Value.data);

        // An unknown name comes back as a file error status.
        v.V.RequestDownload("없는파일.txt");
        await Until(() => status.Any(s => s.Contains("✗ 오류: 파일이 없습니다")), "file-error for an unknown file");
        // After the entitlement is replaced, the same list request must come back as an error
        // status.
        gw.Entitlement = Entitlement.Parse("");
        v.V.RequestSharedList();
        await Until(() => status.Any(s => s.Contains("✗ 오류: 파일 전송 권한이 없습니다")), "file-error for a guest");
    }

    [Fact]
    public async Task Refusals_UnknownCodeOfflineWrongPasswordBadTicket()
    {
        await using var gw = await StartAsync();
        // Code 000000 is unknown, giving NotFound; code 654321 gives Conflict.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsJsonAsync(gw.Url + "/api/connect", new { code = "000000" })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await Http.PostAsJsonAsync(gw.Url + "/api/connect", new { code = "654321" })).StatusCode);
        // A wrong password and a device list without a token both give Unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Http.PostAsJsonAsync(gw.Url + "/api/login",
            new { email = "demo@example.com", password = "nope", totp = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Http.GetAsync(gw.Url + "/api/devices")).StatusCode);

        // The correct login returns a bearer token, yet connecting to pc-2 with it still gives
        // Conflict.
        var login = await Http.PostAsJsonAsync(gw.Url + "/api/login", new { email = "demo@example.com", password = "demo1234", totp = "" });
        var token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        var req = new HttpRequestMessage(HttpMethod.Post, gw.Url + "/api/devices/pc-2/connect");
        req.Headers.Authorization = new("Bearer", token);
        Assert.Equal(HttpStatusCode.Conflict, (await Http.SendAsync(req)).StatusCode);

        // A given ticket skips resolving; the bogus one must end Run within 10 s with no control
        // channel opened and a refusal in the host log.
        await using var v = await Viewer.JoinAsync(gw, ticket: "bogus", reconnect: false);
        await v.Run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(0, v.Opened);
        Assert.True(v.HostSaw("unknown ticket refused"));
    }
}
