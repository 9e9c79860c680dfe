// Stand-in for SIPSorcery's RTCPeerConnection and RTCDataChannel: the offerer listens on a TCP port
// on 127.0.0.1 (its one host candidate), the answerer connects, and RTP-like packets, RTCP feedback
// and data-channel messages travel as length-prefixed frames over that socket. No ICE, DTLS or SRTP.
using System.Net;
using System.Net.Sockets;
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public delegate void OnDataChannelMessageDelegate(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data);

internal enum FrameKind : byte { Rtp = 1, Rtcp, Open, Message, Close }

public class RTCDataChannel
{
    private readonly RTCPeerConnection _pc;

    internal RTCDataChannel(RTCPeerConnection pc, string label) => (_pc, this.label) = (pc, label);

    public string label { get; set; }
    public RTCDataChannelState readyState { get; internal set; }
    public event Action? onopen;
    public event Action? onclose;
    public event OnDataChannelMessageDelegate? onmessage;

    public void send(string message) => Send(Encoding.UTF8.GetBytes(message),
        message.Length == 0 ? DataChannelPayloadProtocols.WebRTC_String_Empty : DataChannelPayloadProtocols.WebRTC_String);

    public void send(byte[] data) => Send(data,
        data.Length == 0 ? DataChannelPayloadProtocols.WebRTC_Binary_Empty : DataChannelPayloadProtocols.WebRTC_Binary);

    // As in the library, a send on a channel that is not open is dropped.
    private void Send(byte[] data, DataChannelPayloadProtocols ppid)
    {
        if (readyState == RTCDataChannelState.open)
            _pc.Send(FrameKind.Message, w => { w.Write(label); w.Write((uint)ppid); w.Write(data); });
    }

    public void close()
    {
        if (readyState != RTCDataChannelState.closed) _pc.Send(FrameKind.Close, w => w.Write(label));
        Closed();
    }

    internal void Opened() { readyState = RTCDataChannelState.open; onopen?.Invoke(); }

    internal void Closed()
    {
        if (readyState != RTCDataChannelState.closed) { readyState = RTCDataChannelState.closed; onclose?.Invoke(); }
    }

    internal void Got(DataChannelPayloadProtocols ppid, byte[] data) => onmessage?.Invoke(this, ppid, data);
}

public class RTCPeerConnection : IDisposable
{
    private readonly List<MediaStreamTrack> _tracks = new();
    private readonly List<RTCDataChannel> _channels = new();
    private readonly MemoryStream?[] _frames = new MemoryStream?[256];
    private readonly RtpIceChannel _ice = new();
    private TcpListener? _listener;
    private Stream? _stream;
    private IPEndPoint _remoteEP = new(IPAddress.Loopback, 0);
    private RTCIceCandidate? _localCandidate, _remoteCandidate;
    private bool _answerer;
    private int _connecting;

    /// <summary>
    /// This stub ignores the configuration, unlike SIPSorcery's RTCPeerConnection, which takes its
    /// ICE servers and other connection settings from it.
    /// </summary>
    public RTCPeerConnection(RTCConfiguration? configuration = null) { }

    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<RTCDataChannel>? ondatachannel;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;
    public event Action<int, IPEndPoint, uint, byte[], VideoFormat>? OnVideoFrameReceivedByIndex;
    public event Action<EncodedAudioFrame>? OnAudioFrameReceived;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket>? OnReceiveReport;

    public List<VideoStream> VideoStreamList { get; } = new();
    public MediaStreamTrack? VideoLocalTrack => VideoStreamList.FirstOrDefault()?.LocalTrack;
    public MediaStreamTrack? VideoRemoteTrack => VideoStreamList.FirstOrDefault()?.RemoteTrack;
    public RtpIceChannel GetRtpChannel() => _ice;

    public void addTrack(MediaStreamTrack track)
    {
        _tracks.Add(track);
        if (track.Kind == SDPMediaTypesEnum.video) VideoStreamList.Add(new VideoStream(this, VideoStreamList.Count, track));
    }

    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit? init = null)
    {
        var dc = new RTCDataChannel(this, label);
        lock (_channels) _channels.Add(dc);
        if (connectionState == RTCPeerConnectionState.connected) Open(dc);
        return Task.FromResult(dc);
    }

    public RTCSessionDescriptionInit createOffer(RTCOfferOptions? options = null)
    {
        if (_listener == null)
        {
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start(1);
            _localCandidate = Candidate((IPEndPoint)_listener.LocalEndpoint, RTCIceCandidateType.host);
            _ = AcceptAsync(_listener);
        }
        return new() { type = RTCSdpType.offer, sdp = BuildSdp() };
    }

    public RTCSessionDescriptionInit createAnswer(RTCAnswerOptions? options = null) => new() { type = RTCSdpType.answer, sdp = BuildSdp() };

    public Task setLocalDescription(RTCSessionDescriptionInit init)
    {
        if (init.type == RTCSdpType.offer && _localCandidate != null) onicecandidate?.Invoke(_localCandidate);
        return Task.CompletedTask;
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
    {
        // This stub accepts any text that starts with v=0 and reads only the ssrc and candidate
        // lines. SIPSorcery parses the whole SDP and can refuse it for other reasons, such as
        // incompatible media.
        if (!init.sdp.StartsWith("v=0")) return SetDescriptionResultEnum.Error;
        int video = -1;
        bool inVideo = false;
        foreach (var line in init.sdp.Split('\n').Select(l => l.Trim()))
        {
            if (line.StartsWith("m=") && (inVideo = line.StartsWith("m=video"))) video++;
            else if (line.StartsWith("a=ssrc:") && inVideo && video < VideoStreamList.Count)
                VideoStreamList[video].RemoteTrack = new MediaStreamTrack(SDPMediaTypesEnum.video, true,
                    VideoStreamList[video].LocalTrack.Capabilities) { Ssrc = uint.Parse(line[7..].Split(' ')[0]) };
            else if (line.StartsWith("a=candidate:")) addIceCandidate(new RTCIceCandidateInit { candidate = line[2..] });
        }
        if (init.type == RTCSdpType.offer) { _answerer = true; TryConnect(); }
        return SetDescriptionResultEnum.OK;
    }

    // Only a TCP candidate on 127.0.0.1 is usable; the answerer connects to the first one.
    public void addIceCandidate(RTCIceCandidateInit candidateInit)
    {
        var c = new RTCIceCandidate(candidateInit);
        if (c.protocol == RTCIceProtocol.tcp && c.address == "127.0.0.1") Interlocked.CompareExchange(ref _remoteCandidate, c, null);
        if (_answerer) TryConnect();
    }

    public void SendVideo(uint durationRtpUnits, byte[] sample) => VideoStreamList.FirstOrDefault()?.SendVideo(durationRtpUnits, sample);

    public void SendAudio(uint durationRtpUnits, byte[] sample)
    {
        var track = _tracks.FirstOrDefault(t => t.Kind == SDPMediaTypesEnum.audio);
        if (track != null) SendRtp(SDPMediaTypesEnum.audio, 0, track, durationRtpUnits, sample, int.MaxValue);
    }

    public void SendRtcpFeedback(SDPMediaTypesEnum mediaType, RTCPFeedback feedback) => Send(FrameKind.Rtcp, w =>
        { w.Write((byte)mediaType); w.Write(feedback.SenderSSRC); w.Write(feedback.MediaSSRC); w.Write((byte)feedback.Header.PayloadFeedbackMessageType); });

    public void close()
    {
        if (connectionState == RTCPeerConnectionState.closed) return;
        foreach (var dc in Channels()) dc.close();
        SetState(RTCPeerConnectionState.closed);
        _listener?.Stop();
        _stream?.Dispose();
    }

    public void Dispose() => close();

    // A sample goes as packets of at most maxPayload bytes; the last one carries the marker.
    internal void SendRtp(SDPMediaTypesEnum media, int index, MediaStreamTrack track, uint duration, byte[] sample, int maxPayload)
    {
        if (connectionState != RTCPeerConnectionState.connected) return;
        lock (track)
        {
            for (int off = 0; off == 0 || off < sample.Length; off += maxPayload)
            {
                int n = Math.Min(maxPayload, sample.Length - off);
                Send(FrameKind.Rtp, w =>
                {
                    w.Write((byte)media); w.Write((byte)index); w.Write(track.Ssrc); w.Write(track.SeqNum++); w.Write(track.Timestamp);
                    w.Write(off + n >= sample.Length); w.Write(sample, off, n);
                });
            }
            track.Timestamp += duration;
        }
    }

    internal void Send(FrameKind kind, Action<BinaryWriter> body)
    {
        var s = _stream;
        if (s == null) return;
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(0);
        w.Write((byte)kind);
        body(w);
        ms.Position = 0;
        w.Write((int)ms.Length - 4);
        try { lock (s) ms.WriteTo(s); }
        catch (Exception) { } // the receive loop sees the drop
    }

    // Announces an offerer's channel; frames arrive in order, so both ends may send at once.
    private void Open(RTCDataChannel dc)
    {
        Send(FrameKind.Open, w => w.Write(dc.label));
        dc.Opened();
    }

    private RTCDataChannel[] Channels() { lock (_channels) return _channels.ToArray(); }

    private void SetState(RTCPeerConnectionState state)
    {
        lock (_channels)
        {
            if (connectionState == state || connectionState == RTCPeerConnectionState.closed) return;
            connectionState = state;
        }
        onconnectionstatechange?.Invoke(state);
    }

    private static RTCIceCandidate Candidate(IPEndPoint ep, RTCIceCandidateType type) =>
        new(new() { candidate = $"candidate:1 1 tcp 2130706431 {ep.Address} {ep.Port} typ {type}" });

    private string BuildSdp()
    {
        var sb = new StringBuilder("v=0\r\no=- 1 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n");
        foreach (var t in _tracks)
        {
            sb.Append($"m={t.Kind} 9 TCP/RTP/AVP {string.Join(' ', t.Capabilities.Select(c => c.ID))}\r\n");
            foreach (var c in t.Capabilities)
                sb.Append($"a=rtpmap:{c.ID} {c.Rtpmap}\r\n").Append(c.Fmtp == null ? "" : $"a=fmtp:{c.ID} {c.Fmtp}\r\n");
            sb.Append($"a={t.StreamStatus.ToString().ToLowerInvariant()}\r\na=ssrc:{t.Ssrc} cname:stand-in\r\n");
        }
        if (_localCandidate != null) sb.Append($"a={_localCandidate.candidate}\r\n");
        return sb.ToString();
    }

    private void TryConnect()
    {
        if (_remoteCandidate != null && Interlocked.Exchange(ref _connecting, 1) == 0) _ = ConnectAsync(_remoteCandidate);
    }

    private async Task ConnectAsync(RTCIceCandidate remote)
    {
        SetState(RTCPeerConnectionState.connecting);
        var tcp = new TcpClient(AddressFamily.InterNetwork);
        try { await tcp.ConnectAsync(IPAddress.Loopback, remote.port); }
        catch (SocketException) { tcp.Dispose(); SetState(RTCPeerConnectionState.failed); return; }
        Start(tcp, Candidate((IPEndPoint)tcp.Client.LocalEndPoint!, RTCIceCandidateType.host), remote);
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        TcpClient tcp;
        try { tcp = await listener.AcceptTcpClientAsync(); }
        catch (Exception) { return; }
        finally { listener.Stop(); }
        SetState(RTCPeerConnectionState.connecting);
        Start(tcp, _localCandidate!, Candidate((IPEndPoint)tcp.Client.RemoteEndPoint!, RTCIceCandidateType.prflx));
    }

    private void Start(TcpClient tcp, RTCIceCandidate local, RTCIceCandidate remote)
    {
        if (connectionState == RTCPeerConnectionState.closed) { tcp.Dispose(); return; }
        tcp.NoDelay = true;
        _remoteEP = (IPEndPoint)tcp.Client.RemoteEndPoint!;
        _ice.NominatedEntry = new ChecklistEntry { LocalCandidate = local, RemoteCandidate = remote };
        _stream = tcp.GetStream();
        SetState(RTCPeerConnectionState.connected);
        if (!_answerer)
            foreach (var dc in Channels()) Open(dc);
        new Thread(ReadLoop) { IsBackground = true }.Start(new BinaryReader(_stream));
    }

    private void ReadLoop(object? reader)
    {
        var r = (BinaryReader)reader!;
        while (true)
        {
            byte[] body;
            try { body = r.ReadBytes(r.ReadInt32()); }
            catch (Exception) { break; }
            try { Handle(new BinaryReader(new MemoryStream(body))); }
            catch (Exception) { } // a throwing handler must not stop the loop
        }
        if (connectionState == RTCPeerConnectionState.closed) return;
        foreach (var dc in Channels()) dc.Closed();
        SetState(RTCPeerConnectionState.failed);
    }

    private void Handle(BinaryReader r)
    {
        byte[] Rest() => r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position));
        var kind = (FrameKind)r.ReadByte();
        if (kind == FrameKind.Rtp)
        {
            var media = (SDPMediaTypesEnum)r.ReadByte();
            int index = r.ReadByte();
            var pkt = new RTPPacket { Header = new() { SyncSource = r.ReadUInt32(), SequenceNumber = r.ReadUInt16(), Timestamp = r.ReadUInt32(), MarkerBit = r.ReadByte() } };
            pkt.Payload = Rest();
            OnRtpPacketReceived?.Invoke(_remoteEP, media, pkt);
            if (media == SDPMediaTypesEnum.video) GotVideo(index, pkt);
            else GotAudio(index, pkt);
        }
        else if (kind == FrameKind.Rtcp)
        {
            var media = (SDPMediaTypesEnum)r.ReadByte();
            var fb = new RTCPFeedback(r.ReadUInt32(), r.ReadUInt32(), (PSFBFeedbackTypesEnum)r.ReadByte());
            OnReceiveReport?.Invoke(_remoteEP, media, new RTCPCompoundPacket { Feedback = fb });
        }
        else if (kind == FrameKind.Open)
        {
            var dc = new RTCDataChannel(this, r.ReadString()) { readyState = RTCDataChannelState.open };
            lock (_channels) _channels.Add(dc);
            ondatachannel?.Invoke(dc);
            dc.Opened();
        }
        else
        {
            var label = r.ReadString();
            var dc = Channels().LastOrDefault(c => c.label == label);
            if (kind == FrameKind.Close) dc?.Closed();
            else dc?.Got((DataChannelPayloadProtocols)r.ReadUInt32(), Rest());
        }
    }

    // A video frame is gathered up to the packet with the marker bit.
    private void GotVideo(int index, RTPPacket pkt)
    {
        var buf = _frames[index] ??= new MemoryStream();
        buf.Write(pkt.Payload);
        if (pkt.Header.MarkerBit == 0) return;
        var frame = buf.ToArray();
        buf.SetLength(0);
        var caps = index < VideoStreamList.Count ? VideoStreamList[index].LocalTrack.Capabilities : [];
        OnVideoFrameReceivedByIndex?.Invoke(index, _remoteEP, pkt.Header.Timestamp, frame, caps.Count > 0 ? caps[0].ToVideoFormat() : default);
    }

    private void GotAudio(int index, RTPPacket pkt)
    {
        var track = _tracks.Where(t => t.Kind == SDPMediaTypesEnum.audio).ElementAtOrDefault(index);
        var format = track?.Capabilities.Count > 0 ? track.Capabilities[0].ToAudioFormat() : default;
        OnAudioFrameReceived?.Invoke(new EncodedAudioFrame(format, pkt.Payload));
    }
}
