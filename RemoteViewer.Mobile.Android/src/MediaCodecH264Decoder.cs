using System;
using Android.Media;
using Android.Util;
using Android.Views;
using Java.Nio;
using RemoteViewer.Client.Services.WebRtc;

namespace RemoteViewer.Mobile.Android;

/// <summary>
/// Decodes H264 Annex B access units with the device's MediaCodec straight into the video view's Surface.
/// Decode returns a one-byte marker for each picture released to the surface, and an empty array otherwise.
/// </summary>
internal sealed class MediaCodecH264Decoder : IVideoDecoder
{
    static readonly byte[] Shown = [1];
    static readonly byte[] StartCode = [0, 0, 0, 1];
    readonly MediaCodec.BufferInfo _info = new();
    MediaCodec? _codec;
    Surface? _surface;
    byte[]? _sps, _pps;
    long _pts;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public string DecoderName { get; private set; } = "MediaCodec";
    public bool CorruptionSuspected { get; private set; }

    public byte[] Decode(byte[] annexB)
    {
        var surface = MobileViewerPlatform.VideoOutputSurface as Surface;
        if (surface != _surface) { Close(); _surface = surface; }
        bool key = false;
        for (int i = 0; i + 3 < annexB.Length; i++)
        {
            if (annexB[i] != 0 || annexB[i + 1] != 0 || annexB[i + 2] != 1) continue;
            int type = annexB[i + 3] & 0x1f;
            if (type == 7) _sps = Nal(annexB, i + 3);
            else if (type == 8) _pps = Nal(annexB, i + 3);
            else if (type == 5) key = true;
        }
        // A codec starts only on a keyframe, once the parameter sets and the surface are there.
        if (_codec is null && (surface is null || _sps is null || _pps is null || !key)) return [];
        try
        {
            _codec ??= Open(surface!);
            int input = _codec.DequeueInputBuffer(10_000);
            if (input < 0) { CorruptionSuspected = true; return []; }     // frame dropped: references are now missing
            _codec.GetInputBuffer(input)!.Put(annexB);
            _codec.QueueInputBuffer(input, 0, annexB.Length, _pts += 16_667, key ? MediaCodecBufferFlags.KeyFrame : MediaCodecBufferFlags.None);
            if (key) CorruptionSuspected = false;
            bool shown = false;
            for (int o; (o = _codec.DequeueOutputBuffer(_info, 0)) != (int)MediaCodecInfoState.TryAgainLater;)
            {
                if (o == (int)MediaCodecInfoState.OutputFormatChanged) SetSize(_codec.OutputFormat);
                else if (o >= 0) { _codec.ReleaseOutputBuffer(o, true); shown = true; }
            }
            return shown ? Shown : [];
        }
        catch (Exception ex)
        {
            Log.Warn("RemoteViewer", "MediaCodec: " + ex.Message);
            CorruptionSuspected = true;
            Close();
            return [];
        }
    }

    MediaCodec Open(Surface surface)
    {
        // The size is a hint; the real one comes from the stream through the output format.
        var format = MediaFormat.CreateVideoFormat(MediaFormat.MimetypeVideoAvc, Math.Max(Width, 1280), Math.Max(Height, 720));
        format.SetByteBuffer("csd-0", ByteBuffer.Wrap([.. StartCode, .. _sps!]));
        format.SetByteBuffer("csd-1", ByteBuffer.Wrap([.. StartCode, .. _pps!]));
        var codec = MediaCodec.CreateDecoderByType(MediaFormat.MimetypeVideoAvc);
        try
        {
            codec.Configure(format, surface, null, MediaCodecConfigFlags.None);
            codec.Start();
        }
        catch { codec.Release(); throw; }
        DecoderName = codec.Name;
        return codec;
    }

    void SetSize(MediaFormat f)
    {
        int w = f.GetInteger(MediaFormat.KeyWidth), h = f.GetInteger(MediaFormat.KeyHeight);
        if (f.ContainsKey(MediaFormat.KeyCropRight))
        {
            w = f.GetInteger(MediaFormat.KeyCropRight) - f.GetInteger(MediaFormat.KeyCropLeft) + 1;
            h = f.GetInteger(MediaFormat.KeyCropBottom) - f.GetInteger(MediaFormat.KeyCropTop) + 1;
        }
        if (w == Width && h == Height) return;
        Width = MobileViewerPlatform.VideoWidth = w;
        Height = MobileViewerPlatform.VideoHeight = h;
        MobileViewerPlatform.VideoSizeChanged?.Invoke();
    }

    // The NAL unit starting at 'from', up to the next start code (trailing zero bytes dropped).
    static byte[] Nal(byte[] b, int from)
    {
        int end = from + 1;
        while (end + 2 < b.Length && !(b[end] == 0 && b[end + 1] == 0 && b[end + 2] <= 1)) end++;
        if (end + 2 >= b.Length) end = b.Length;
        return b[from..end];
    }

    void Close()
    {
        try { _codec?.Stop(); _codec?.Release(); } catch { }
        _codec = null;
    }

    public void Dispose() => Close();
}
