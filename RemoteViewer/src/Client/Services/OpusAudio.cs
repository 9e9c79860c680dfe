/*
 * Wraps Concentus Opus for interleaved 16-bit stereo PCM at 48 kHz carried as byte arrays. The
 * encoder copies each input into a reusable sample buffer and encodes one 20 ms frame. The decoder
 * decodes into a 120 ms scratch buffer and returns a new byte array sized to what was decoded.
 */
using System;
using Concentus.Enums;

namespace RemoteViewer.Client.Services;

/// <summary>Mobile Opus encoder, stereo 48 kHz, one 20 ms frame per call.</summary>
public sealed class OpusAudioEncoder : IDisposable
{
    private readonly Concentus.IOpusEncoder _enc;
    private readonly byte[] _out = new byte[4000];
    private readonly short[] _pcm = new short[1920];

    public OpusAudioEncoder(int kbps = 96)
    {
        _enc = Concentus.OpusCodecFactory.CreateEncoder(48000, 2, OpusApplication.OPUS_APPLICATION_AUDIO);
        _enc.Bitrate = Math.Clamp(kbps, 16, 320) * 1000;
        _enc.SignalType = OpusSignal.OPUS_SIGNAL_MUSIC;
        _enc.UseInbandFEC = true;
        _enc.PacketLossPercent = 5;
        _enc.UseDTX = true;
        _enc.Complexity = 5;
    }

    public byte[]? Encode(byte[] pcm)
    {
        // 3840 bytes is 960 samples per channel × 2 channels × 2 bytes; shorter input gives null,
        // and bytes past 3840 are dropped.
        if (pcm.Length < 3840)
        {
            return null;
        }
        Buffer.BlockCopy(pcm, 0, _pcm, 0, 3840);
        var n = _enc.Encode(_pcm, 960, _out, _out.Length);
        // The range slice copies the n bytes into a new array, so callers keep a result that the
        // next call's reuse of _out does not overwrite.
        return n <= 0 ? null : _out[..n];
    }

    public void Dispose()
    {
        // Concentus encoder holds no unmanaged resources.
    }
}

/// <summary>Mobile Opus decoder, stereo 48 kHz.</summary>
public sealed class OpusAudioDecoder : IDisposable
{
    private readonly Concentus.IOpusDecoder _dec;
    private readonly short[] _pcm = new short[11520]; // 120 ms upper bound

    public OpusAudioDecoder()
    {
        _dec = Concentus.OpusCodecFactory.CreateDecoder(48000, 2);
    }

    public byte[]? Decode(byte[] packet)
    {
        if (packet.Length == 0)
        {
            return null;
        }
        // Frame size is counted per channel, so half the interleaved buffer: 5760 samples, 120 ms
        // at 48 kHz.
        var frames = _dec.Decode(packet, _pcm, _pcm.Length / 2, false);
        if (frames <= 0)
        {
            return null;
        }
        // For example, 960 decoded frames × 2 channels × 2 bytes gives 3840 bytes.
        var pcm = new byte[frames * 2 * 2];
        Buffer.BlockCopy(_pcm, 0, pcm, 0, pcm.Length);
        return pcm;
    }

    public void Dispose()
    {
        // Nothing unmanaged.
    }
}
