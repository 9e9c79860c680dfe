// Stand-in for SIPSorceryMedia.Abstractions: the media format and frame types the project uses.
namespace SIPSorceryMedia.Abstractions;

public enum VideoCodecsEnum { CELB, JPEG, NV, H261, MPV, MP2T, H263, VP8, VP9, H264, H265, Unknown }

public struct VideoFormat
{
    public VideoFormat(int formatID, string formatName, int clockRate = 90000, string? parameters = null)
    {
        (FormatID, FormatName, ClockRate, Parameters) = (formatID, formatName, clockRate, parameters);
        Codec = Enum.TryParse<VideoCodecsEnum>(formatName, out var codec) ? codec : VideoCodecsEnum.Unknown;
    }

    public VideoCodecsEnum Codec { get; set; }
    public int FormatID { get; set; }
    public string FormatName { get; set; }
    public int ClockRate { get; set; }
    public string? Parameters { get; set; }
}

/// <summary>
/// Unlike the library's AudioFormat, this stub has no Codec member, so no codec is derived from the
/// format name the way VideoFormat's constructor does above.
/// </summary>
public struct AudioFormat
{
    public AudioFormat(int formatID, string formatName, int clockRate = 8000, int channelCount = 1, string? parameters = null) =>
        (FormatID, FormatName, ClockRate, ChannelCount, Parameters) = (formatID, formatName, clockRate, channelCount, parameters);

    public int FormatID { get; set; }
    public string FormatName { get; set; }
    public int ClockRate { get; set; }
    public int ChannelCount { get; set; }
    public string? Parameters { get; set; }
}

public class EncodedAudioFrame
{
    internal EncodedAudioFrame(AudioFormat audioFormat, byte[] encodedAudio) => (AudioFormat, EncodedAudio) = (audioFormat, encodedAudio);

    public AudioFormat AudioFormat { get; }
    public byte[] EncodedAudio { get; }
}
