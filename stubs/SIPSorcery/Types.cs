// Stand-in for SIPSorcery (SIPSorcery.Net): the configuration, ICE, SDP, RTP and RTCP types used here.
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

/// <summary>
/// Enums and data holders shaped like SIPSorcery's WebRTC types, with little logic. RTCIceCandidate
/// splits a candidate line on spaces and takes protocol, address, port and type from fields 2, 4, 5
/// and 7. SDPAudioVideoMediaFormat builds an rtpmap of name/clock[/channels] and splits it back
/// into a video or audio format. MediaStreamTrack starts at a random sequence number and, when
/// local, a random SSRC. VideoStream passes each sample to its peer connection's SendRtp with 1200
/// as the last argument.
/// </summary>
public enum RTCSdpType { answer = 0, offer = 1 }
public enum RTCIceTransportPolicy { all, relay }
public enum RTCPeerConnectionState { closed, failed, disconnected, @new, connecting, connected }
public enum RTCIceProtocol { udp, tcp }
public enum RTCIceCandidateType { host, prflx, srflx, relay }
public enum RTCDataChannelState { connecting, open, closing, closed }
public enum DataChannelPayloadProtocols : uint { WebRTC_String = 51, WebRTC_Binary = 53, WebRTC_String_Empty = 56, WebRTC_Binary_Empty = 57 }
public enum SDPMediaTypesEnum { invalid, audio, video, application, data, control, image, message, text }
public enum MediaStreamStatusEnum { SendRecv, SendOnly, RecvOnly, Inactive }
public enum PSFBFeedbackTypesEnum : byte { unassigned = 0, PLI = 1 }
public enum SetDescriptionResultEnum { OK = 0, Error = 7 }

public class RTCIceServer { public string? urls, username, credential; }

public class RTCConfiguration
{
    public List<RTCIceServer>? iceServers;
    public RTCIceTransportPolicy iceTransportPolicy;
}

public class RTCOfferOptions { }
public class RTCAnswerOptions { }
public class RTCDataChannelInit { }

public class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

public class RTCIceCandidateInit
{
    public string? candidate, sdpMid;
    public ushort sdpMLineIndex;
}

public class RTCIceCandidate
{
    // Parses "candidate:<foundation> <component> <protocol> <priority> <address> <port> typ <type>".
    public RTCIceCandidate(RTCIceCandidateInit init)
    {
        candidate = init.candidate ?? "";
        var f = candidate.Replace("candidate:", "").Trim().Split(' ');
        (protocol, address, port, type) = (Enum.Parse<RTCIceProtocol>(f[2]), f[4], ushort.Parse(f[5]), Enum.Parse<RTCIceCandidateType>(f[7]));
    }

    public string candidate { get; set; }
    public string address { get; set; }
    public RTCIceProtocol protocol { get; set; }
    public ushort port { get; set; }
    public RTCIceCandidateType type { get; set; }
}

public class ChecklistEntry
{
    public RTCIceCandidate? LocalCandidate, RemoteCandidate;
}

public class RtpIceChannel
{
    public ChecklistEntry? NominatedEntry { get; internal set; }
}

public struct SDPAudioVideoMediaFormat
{
    public SDPAudioVideoMediaFormat(SDPMediaTypesEnum kind, int id, string name, int clockRate, int channels = 1, string? fmtp = null)
    {
        (ID, Fmtp) = (id, fmtp);
        Rtpmap = kind == SDPMediaTypesEnum.video || channels == 1 ? $"{name}/{clockRate}" : $"{name}/{clockRate}/{channels}";
    }

    public int ID { get; }
    public string Rtpmap { get; }
    public string? Fmtp { get; }

    public VideoFormat ToVideoFormat() => new(ID, Rtpmap.Split('/')[0], int.Parse(Rtpmap.Split('/')[1]), Fmtp);

    public AudioFormat ToAudioFormat()
    {
        var p = Rtpmap.Split('/');
        return new AudioFormat(ID, p[0], int.Parse(p[1]), p.Length > 2 ? int.Parse(p[2]) : 1, Fmtp);
    }
}

public class MediaStreamTrack
{
    internal ushort SeqNum = (ushort)Random.Shared.Next(ushort.MaxValue);
    internal uint Timestamp;

    public MediaStreamTrack(SDPMediaTypesEnum kind, bool isRemote, List<SDPAudioVideoMediaFormat> capabilities,
        MediaStreamStatusEnum streamStatus = MediaStreamStatusEnum.SendRecv)
    {
        (Kind, Capabilities, StreamStatus) = (kind, capabilities, streamStatus);
        if (!isRemote) Ssrc = (uint)Random.Shared.Next();
    }

    public SDPMediaTypesEnum Kind { get; }
    public uint Ssrc { get; internal set; }
    public List<SDPAudioVideoMediaFormat> Capabilities { get; internal set; }
    public MediaStreamStatusEnum StreamStatus { get; internal set; }
}

public class VideoStream
{
    private readonly RTCPeerConnection _pc;

    internal VideoStream(RTCPeerConnection pc, int index, MediaStreamTrack localTrack) => (_pc, Index, LocalTrack) = (pc, index, localTrack);

    public int Index { get; }
    public MediaStreamTrack LocalTrack { get; }
    public MediaStreamTrack? RemoteTrack { get; internal set; }

    public void SendVideo(uint durationRtpUnits, byte[] sample) =>
        _pc.SendRtp(SDPMediaTypesEnum.video, Index, LocalTrack, durationRtpUnits, sample, 1200);
}

public class RTPHeader
{
    public uint SyncSource { get; set; }
    public ushort SequenceNumber { get; set; }
    public uint Timestamp { get; set; }
    public int MarkerBit { get; set; }
}

public class RTPPacket
{
    public RTPHeader Header = new();
    public byte[] Payload = [];
}

public class RTCPHeader
{
    public RTCPHeader(PSFBFeedbackTypesEnum feedbackType) => PayloadFeedbackMessageType = feedbackType;
    public PSFBFeedbackTypesEnum PayloadFeedbackMessageType { get; private set; }
}

public class RTCPFeedback
{
    public RTCPFeedback(uint senderSsrc, uint mediaSsrc, PSFBFeedbackTypesEnum feedbackMessageType) =>
        (Header, SenderSSRC, MediaSSRC) = (new RTCPHeader(feedbackMessageType), senderSsrc, mediaSsrc);

    public RTCPHeader Header { get; private set; }
    public uint SenderSSRC { get; set; }
    public uint MediaSSRC { get; set; }
}

public class RTCPCompoundPacket
{
    protected internal RTCPCompoundPacket() { }
    public RTCPFeedback? Feedback { get; set; }
}
