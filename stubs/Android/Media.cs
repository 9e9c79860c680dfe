// Stand-in for Android.Media of .NET for Android (Mono.Android): an AudioTrack that plays in real time and
// an AVC MediaCodec that hands each access unit to its output Surface, sized from the stream's SPS.
using System.Diagnostics;
using Android.Views;
using Java.Nio;

namespace Android.Media;

public enum Encoding { Pcm16bit = 2 }
[Flags] public enum ChannelOut { Mono = 4, Stereo = 12 }
public enum AudioUsageKind { Media = 1 }
public enum AudioContentType { Movie = 3 }
public enum AudioTrackMode { Stream = 1 }

public class AudioAttributes : Java.Lang.Object
{
    public class Builder : Java.Lang.Object
    {
        /// <summary>
        /// The usage and content type are ignored in this stub, while Android keeps them in the
        /// built attributes.
        /// </summary>
        public Builder SetUsage(AudioUsageKind usage) => this;
        public Builder SetContentType(AudioContentType contentType) => this;
        public AudioAttributes Build() => new();
    }
}

public class AudioFormat : Java.Lang.Object
{
    internal int SampleRate, FrameBytes = 2;

    public class Builder : Java.Lang.Object
    {
        readonly AudioFormat _f = new();
        /// <summary>
        /// The encoding is ignored here. Only an exact Stereo mask gives 4 bytes per frame; any
        /// other mask gives 2.
        /// </summary>
        public Builder SetEncoding(Encoding encoding) => this;
        public Builder SetSampleRate(int sampleRate) { _f.SampleRate = sampleRate; return this; }
        public Builder SetChannelMask(ChannelOut channelMask) { _f.FrameBytes = channelMask == ChannelOut.Stereo ? 4 : 2; return this; }
        public AudioFormat Build() => _f;
    }
}

public class AudioTrack : Java.Lang.Object
{
    static readonly List<AudioTrack> s_live = new();
    static long s_released;
    readonly int _rate, _frameBytes, _capacity;
    long _written, _base, _t0;
    bool _playing, _released;

    AudioTrack(AudioFormat f, int bufferBytes)
    {
        (_rate, _frameBytes, _capacity) = (f.SampleRate, f.FrameBytes, bufferBytes / f.FrameBytes);
        lock (s_live) s_live.Add(this);
    }

    /// <summary>Frames played by every track of the process so far.</summary>
    internal static long FramesPlayed { get { lock (s_live) return s_released + s_live.Sum(t => t.Head()); } }

    /// <summary>
    /// Unlike Android, this stub does not ask the device. It returns 20 ms of frames: for 48000 Hz
    /// stereo, 48000 / 50 * 4 = 3840 bytes.
    /// </summary>
    public static int GetMinBufferSize(int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat) =>
        sampleRateInHz / 50 * (channelConfig == ChannelOut.Stereo ? 4 : 2);

    // The head advances at the sample rate while frames are queued; an underrun stalls it until new data.
    long Head()
    {
        lock (this)
        {
            if (!_playing) return _base;
            long now = Stopwatch.GetTimestamp(), head = _base + (now - _t0) * _rate / Stopwatch.Frequency;
            if (head < _written) return head;
            (_base, _t0) = (_written, now);
            return _written;
        }
    }

    public int PlaybackHeadPosition => (int)Head();
    internal long FramesWritten => _written;

    public void Play()
    {
        lock (this) (_playing, _t0) = (true, Stopwatch.GetTimestamp());
    }

    // Blocking write, as in stream mode: waits while the device buffer is full.
    public int Write(byte[] audioData, int offsetInBytes, int sizeInBytes)
    {
        if (_released) return -3;
        // The bytes and the offset are ignored and no sound is made. Only the frame count moves
        // the track, where Android plays the samples.
        long frames = sizeInBytes / _frameBytes;
        while (_playing && _written - Head() > Math.Max(0, _capacity - frames)) Thread.Sleep(2);
        lock (this) _written += frames;
        return sizeInBytes;
    }

    public void Stop()
    {
        lock (this) (_base, _playing) = (Head(), false);
    }

    public void Release()
    {
        lock (s_live)
        {
            if (_released || !s_live.Remove(this)) return;
            s_released += Head();
            _released = true;
        }
    }

    public class Builder : Java.Lang.Object
    {
        AudioFormat? _format;
        int _bytes;
        public Builder SetAudioAttributes(AudioAttributes attributes) => this;
        public Builder SetAudioFormat(AudioFormat format) { _format = format; return this; }
        public Builder SetBufferSizeInBytes(int bufferSizeInBytes) { _bytes = bufferSizeInBytes; return this; }
        public Builder SetTransferMode(AudioTrackMode mode) => this;
        public AudioTrack? Build() => new(_format!, _bytes);
    }
}

public enum MediaCodecInfoState { OutputBuffersChanged = -3, OutputFormatChanged = -2, TryAgainLater = -1 }
[Flags] public enum MediaCodecConfigFlags { None = 0 }
[Flags] public enum MediaCodecBufferFlags { None = 0, KeyFrame = 1, CodecConfig = 2 }

public sealed class MediaCrypto : Java.Lang.Object { }

public sealed class MediaFormat : Java.Lang.Object
{
    public const string MimetypeVideoAvc = "video/avc", KeyWidth = "width", KeyHeight = "height",
        KeyCropLeft = "crop-left", KeyCropRight = "crop-right", KeyCropTop = "crop-top", KeyCropBottom = "crop-bottom";
    readonly Dictionary<string, object?> _map = new();

    public static MediaFormat CreateVideoFormat(string mime, int width, int height)
    {
        var f = new MediaFormat();
        f._map["mime"] = mime;
        f.SetInteger(KeyWidth, width);
        f.SetInteger(KeyHeight, height);
        return f;
    }

    public void SetInteger(string name, int value) => _map[name] = value;
    public void SetByteBuffer(string name, ByteBuffer? bytes) => _map[name] = bytes;
    public int GetInteger(string name) => (int)_map[name]!;
    public ByteBuffer? GetByteBuffer(string name) => _map.GetValueOrDefault(name) as ByteBuffer;
    public bool ContainsKey(string name) => _map.ContainsKey(name);
}

public sealed class MediaCodec : Java.Lang.Object
{
    const int Inputs = 4;
    readonly ByteBuffer?[] _in = new ByteBuffer?[Inputs];
    readonly Queue<int> _free = new(Enumerable.Range(0, Inputs));
    // Output in order: null is a decoded picture, a format is a change that comes before the next picture.
    readonly Queue<MediaFormat?> _out = new();
    MediaFormat? _pending;
    Surface? _surface;
    int[] _sps = [];
    int _outIndex;
    bool _started, _haveIdr;

    MediaCodec() { }

    public static MediaCodec CreateDecoderByType(string type) =>
        type == MediaFormat.MimetypeVideoAvc ? new() : throw new ArgumentException("no decoder for " + type);

    /// <summary>
    /// The component name is fixed here, while Android reports the component actually chosen for
    /// the type.
    /// </summary>
    public string Name => "c2.android.avc.decoder";
    public MediaFormat OutputFormat { get; private set; } = new();

    public void Configure(MediaFormat? format, Surface? surface, MediaCrypto? crypto, MediaCodecConfigFlags flags)
    {
        _surface = surface;
        if (format?.GetByteBuffer("csd-0") is { } csd) Feed(csd.Data, 0, csd.Data.Length);
    }

    public void Start() => _started = true;

    public void Stop() => _started = false;

    public void Release() => (_started, _surface) = (false, null);

    /// <summary>
    /// The timeout is ignored and the call never waits, unlike Android, which blocks up to
    /// timeoutUs for a free buffer.
    /// </summary>
    public int DequeueInputBuffer(long timeoutUs) => _started && _free.TryDequeue(out var i) ? i : -1;

    public ByteBuffer? GetInputBuffer(int index)
    {
        var b = _in[index] ??= new ByteBuffer(new byte[1 << 21]);
        b.Position = 0;
        return b;
    }

    public void QueueInputBuffer(int index, int offset, int size, long presentationTimeUs, MediaCodecBufferFlags flags)
    {
        if (!_started) throw new InvalidOperationException("IllegalStateException: codec not started");
        var data = _in[index]!.Data;
        _free.Enqueue(index);
        if (!Feed(data, offset, offset + size) || !_haveIdr || _sps.Length == 0) return;
        if (_pending is { } f) _out.Enqueue(f);
        _pending = null;
        _out.Enqueue(null);
    }

    /// <summary>
    /// The BufferInfo is left unfilled and the timeout is ignored, unlike Android, which sets
    /// offset, size, time and flags. Picture indices cycle through 0 to 7.
    /// </summary>
    public int DequeueOutputBuffer(BufferInfo info, long timeoutUs)
    {
        if (!_out.TryDequeue(out var f)) return (int)MediaCodecInfoState.TryAgainLater;
        if (f is null) return _outIndex++ & 7;
        OutputFormat = f;
        return (int)MediaCodecInfoState.OutputFormatChanged;
    }

    /// <summary>
    /// No pixels are drawn. The texture only records the crop size and counts a frame: crop left 0
    /// and right 1919 gives a width of 1920.
    /// </summary>
    public void ReleaseOutputBuffer(int index, bool render)
    {
        var f = OutputFormat;
        if (render && _surface is { IsValid: true } s)
            s.Texture.Queue(f.GetInteger(MediaFormat.KeyCropRight) - f.GetInteger(MediaFormat.KeyCropLeft) + 1,
                f.GetInteger(MediaFormat.KeyCropBottom) - f.GetInteger(MediaFormat.KeyCropTop) + 1);
    }

    // Reads the NAL units of an Annex B range; true when it held a coded picture.
    bool Feed(byte[] b, int from, int end)
    {
        bool picture = false;
        for (int i = from; i + 3 < end; i++)
        {
            if (b[i] != 0 || b[i + 1] != 0 || b[i + 2] != 1) continue;
            int type = b[i + 3] & 0x1f;
            if (type == 7) SetSize(Sps.Parse(b, i + 4, end));
            if (type == 5) _haveIdr = true;
            picture |= type is 1 or 5;
        }
        return picture;
    }

    void SetSize(int[] s)
    {
        if (s.AsSpan().SequenceEqual(_sps)) return;
        _sps = s;
        var f = MediaFormat.CreateVideoFormat(MediaFormat.MimetypeVideoAvc, s[0], s[1]);
        f.SetInteger(MediaFormat.KeyCropLeft, s[2]);
        f.SetInteger(MediaFormat.KeyCropRight, s[3]);
        f.SetInteger(MediaFormat.KeyCropTop, s[4]);
        f.SetInteger(MediaFormat.KeyCropBottom, s[5]);
        _pending = f;
    }

    /// <summary>
    /// This stub has no fields, while Android's BufferInfo carries offset, size, presentation time
    /// and flags.
    /// </summary>
    public sealed class BufferInfo : Java.Lang.Object { }
}

// H.264 sequence parameter set (ITU-T H.264 7.3.2.1.1): coded size and cropping window.
static class Sps
{
    // Returns coded width, coded height, crop left, right, top, bottom (inclusive pixel edges).
    public static int[] Parse(byte[] b, int from, int end)
    {
        var rbsp = new List<byte>();
        for (int i = from, zeros = 0; i < end; i++)
        {
            if (zeros >= 2 && b[i] == 3) { zeros = 0; continue; }
            if (zeros >= 2 && b[i] <= 1) break;
            zeros = b[i] == 0 ? zeros + 1 : 0;
            rbsp.Add(b[i]);
        }
        var r = new Bits(rbsp.ToArray());
        int profile = r.U(8);
        r.U(16);
        r.Ue();
        int chroma = 1;
        if (profile is 100 or 110 or 122 or 244 or 44 or 83 or 86 or 118 or 128 or 138 or 139 or 134 or 135)
        {
            chroma = r.Ue();
            if (chroma == 3) r.U(1);
            r.Ue();
            r.Ue();
            r.U(1);
            if (r.U(1) == 1)
                for (int i = 0; i < (chroma == 3 ? 12 : 8); i++)
                    if (r.U(1) == 1)
                        for (int j = 0, last = 8, next = 8; j < (i < 6 ? 16 : 64) && next != 0; j++)
                        {
                            next = (last + r.Se() + 256) % 256;
                            if (next != 0) last = next;
                        }
        }
        r.Ue();
        int poc = r.Ue();
        if (poc == 0) r.Ue();
        else if (poc == 1)
        {
            r.U(1);
            r.Se();
            r.Se();
            for (int n = r.Ue(); n > 0; n--) r.Se();
        }
        r.Ue();
        r.U(1);
        int w = (r.Ue() + 1) * 16, mapUnits = r.Ue() + 1, frameMbsOnly = r.U(1);
        int h = (2 - frameMbsOnly) * mapUnits * 16;
        if (frameMbsOnly == 0) r.U(1);
        r.U(1);
        int cx = chroma is 1 or 2 ? 2 : 1, cy = (chroma == 1 ? 2 : 1) * (2 - frameMbsOnly);
        int[] crop = r.U(1) == 1 ? [r.Ue(), r.Ue(), r.Ue(), r.Ue()] : [0, 0, 0, 0];
        return [w, h, cx * crop[0], w - cx * crop[1] - 1, cy * crop[2], h - cy * crop[3] - 1];
    }

    sealed class Bits(byte[] d)
    {
        int _p;
        public int U(int n)
        {
            int v = 0;
            for (; n > 0; n--, _p++) v = v << 1 | d[_p >> 3] >> (7 - (_p & 7)) & 1;
            return v;
        }
        public int Ue()
        {
            int z = 0;
            while (U(1) == 0) z++;
            return (1 << z) - 1 + U(z);
        }
        public int Se()
        {
            int k = Ue();
            return (k & 1) == 1 ? (k + 1) / 2 : -(k / 2);
        }
    }
}
