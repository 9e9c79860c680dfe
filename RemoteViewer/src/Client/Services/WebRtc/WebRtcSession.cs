/*
 * Runs the viewer side of one session: signalling travels as JSON text over one ClientWebSocket to
 * the gateway, and media and data go through a SIPSorcery RTCPeerConnection. The constructor wires
 * the peer connection so that local ICE candidates go out through SendAsync, state changes are
 * logged and reported, a failed or closed state completes _peerEnded, and data channels labelled
 * control or file raise their events once open. ConnectAsync opens the socket, then waits on both
 * the receive loop, which hands each whole message to HandleAsync, and _peerEnded. DisposeAsync
 * sends bye and closes the socket before closing the peer connection.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SIPSorcery.Net;

namespace RemoteViewer.Client.Services.WebRtc;

/// <summary>
/// One session with a host: signals through the gateway's WebSocket (offer/answer, ICE candidates,
/// bye, error) and owns the peer connection that carries the media and data channels.
/// </summary>
public sealed class WebRtcSession : IAsyncDisposable
{
    /// <summary>The path of the selected candidate pair; default means not known yet.</summary>
    public readonly record struct IcePath(bool Known, string Kind, string Detail, bool Relay);

    private readonly Uri _url;
    private readonly ClientWebSocket _ws = new();
    /// <summary>
    /// ClientWebSocket allows only one send in flight, and candidate callbacks can send while
    /// HandleAsync is sending the answer, so every send waits on this one-slot lock.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Continuations run asynchronously, so completing this from the state-change callback does not
    /// run ConnectAsync's remaining code inline on that callback's thread.
    /// </summary>
    private readonly TaskCompletionSource _peerEnded = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public event Action<string>? Log;
    public event Action<RTCDataChannel>? ControlChannelOpen;
    public event Action<RTCDataChannel>? FileChannelOpen;
    public event Action<RTCPeerConnectionState>? ConnectionStateChanged;

    public RTCPeerConnection PeerConnection { get; }

    /// <summary>
    /// viewer = true joins as the viewer, which answers the host's offer; the host side is not
    /// built here (the host agent drives its RTCPeerConnection itself).
    /// </summary>
    public WebRtcSession(string gatewayWsUrl, string ticket, RTCConfiguration config, bool viewer)
    {
        _url = new Uri($"{gatewayWsUrl.TrimEnd('/')}/ws?ticket={Uri.EscapeDataString(ticket)}");
        PeerConnection = new RTCPeerConnection(config);
        // Not awaited; SendAsync sends only while the socket is open and logs its own failures.
        PeerConnection.onicecandidate += c => _ = SendAsync(new { type = "ice", candidate = c.candidate });
        PeerConnection.onconnectionstatechange += st =>
        {
            Log?.Invoke("[session] peer connection " + st);
            ConnectionStateChanged?.Invoke(st);
            // TrySetResult, because the state can pass from failed to closed and only the first
            // completion counts.
            if (st is RTCPeerConnectionState.failed or RTCPeerConnectionState.closed) _peerEnded.TrySetResult();
        };
        // A channel the host opened may already be open when it arrives.
        PeerConnection.ondatachannel += dc =>
        {
            if (dc.readyState == RTCDataChannelState.open) ChannelOpen(dc);
            else dc.onopen += () => ChannelOpen(dc);
        };
    }

    private void ChannelOpen(RTCDataChannel dc)
    {
        Log?.Invoke($"[session] data channel '{dc.label}' open");
        if (dc.label == "control") ControlChannelOpen?.Invoke(dc);
        else if (dc.label == "file") FileChannelOpen?.Invoke(dc);
    }

    /// <summary>
    /// Joins the ticket's room and returns when the session is over: cancelled, peer connection
    /// failed or closed, or the gateway said bye, sent an error or closed the socket.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct)
    {
        try
        {
            await _ws.ConnectAsync(_url, ct);
            Log?.Invoke("[session] signalling connected");
            var receive = ReceiveAsync(ct);
            // Whichever finishes first ends the session; if the peer connection ended first, the
            // pending receive is not awaited here.
            await Task.WhenAny(receive, _peerEnded.Task);
            // Awaiting the finished receive rethrows its exception, such as a JSON parse failure
            // in HandleAsync, into the catch below.
            if (receive.IsCompleted) await receive;
        }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested) Log?.Invoke("[session] signalling error: " + ex.Message);
        }
    }

    private async Task ReceiveAsync(CancellationToken ct)
    {
        var buf = new byte[16384];
        var msg = new MemoryStream();
        while (true)
        {
            var r = await _ws.ReceiveAsync(buf, ct);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                Log?.Invoke("[session] gateway closed the signalling socket");
                return;
            }
            msg.Write(buf, 0, r.Count);
            // A message can span several frames; the bytes collect in msg until the frame marked
            // EndOfMessage arrives.
            if (!r.EndOfMessage) continue;
            // GetBuffer avoids a copy, so the read must be bounded by msg.Length, and SetLength(0)
            // then reuses the stream for the next message.
            var text = Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length);
            msg.SetLength(0);
            if (!await HandleAsync(text)) return;
        }
    }

    // Returns false when the message ends the session.
    private async Task<bool> HandleAsync(string text)
    {
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        // A missing property gives null; GetString throws when the property is neither a string
        // nor JSON null.
        string? Field(string name) => root.TryGetProperty(name, out var v) ? v.GetString() : null;
        switch (Field("type"))
        {
            case "offer":
                var result = PeerConnection.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = Field("sdp") ?? "" });
                if (result != SetDescriptionResultEnum.OK)
                {
                    Log?.Invoke("[session] host offer rejected: " + result);
                    return false;
                }
                var answer = PeerConnection.createAnswer();
                await PeerConnection.setLocalDescription(answer);
                await SendAsync(new { type = "answer", sdp = answer.sdp });
                Log?.Invoke("[session] answered the host's offer");
                return true;
            case "ice":
                var candidate = Field("candidate");
                if (!string.IsNullOrEmpty(candidate))
                    PeerConnection.addIceCandidate(new RTCIceCandidateInit { candidate = candidate, sdpMid = "0", sdpMLineIndex = 0 });
                return true;
            case "bye":
                Log?.Invoke("[session] host left the session");
                return false;
            case "error":
                Log?.Invoke("[session] gateway refused: " + Field("error"));
                return false;
            // Message types not listed here are ignored and the loop goes on.
            default:
                return true;
        }
    }

    private async Task SendAsync(object message)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        await _sendLock.WaitAsync();
        try
        {
            // A send while the socket is not open is dropped without a log; the send takes no
            // token, so it is never cut off midway.
            if (_ws.State == WebSocketState.Open)
                await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception ex) { Log?.Invoke("[session] signalling send failed: " + ex.Message); }
        finally { _sendLock.Release(); }
    }

    public IcePath DescribeIcePath()
    {
        var pair = PeerConnection.GetRtpChannel()?.NominatedEntry;
        // Before a pair is nominated this returns default, whose Known is false.
        if (pair?.LocalCandidate == null || pair.RemoteCandidate == null) return default;
        var (l, r) = (pair.LocalCandidate, pair.RemoteCandidate);
        // The path counts as relay when either end is a relay candidate; Detail gives the
        // protocol, the remote address and port, then the local and remote candidate types.
        bool relay = l.type == RTCIceCandidateType.relay || r.type == RTCIceCandidateType.relay;
        return new IcePath(true, relay ? "relay" : "direct", $"{l.protocol} {r.address}:{r.port} {l.type} -> {r.type}", relay);
    }

    public async ValueTask DisposeAsync()
    {
        // Bye and the close handshake are attempted only on an open socket; the close waits at
        // most one second and its errors are ignored.
        if (_ws.State == WebSocketState.Open)
        {
            await SendAsync(new { type = "bye" });
            try
            {
                using var timeout = new CancellationTokenSource(1000);
                await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token);
            }
            catch (Exception) { }
        }
        _ws.Dispose();
        PeerConnection.close();
        PeerConnection.Dispose();
    }
}
