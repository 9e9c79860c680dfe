using System;
using System.Collections.Concurrent;
using System.Threading;
using Android.Media;
using RemoteViewer.Client.Services.WebRtc;

namespace RemoteViewer.Mobile.Android;

/// <summary>Plays remote-PC audio through Android <c>AudioTrack</c>.</summary>
internal sealed class AndroidAudioSink : IAudioSink
{
    private readonly AudioTrack _track;
    private readonly Thread _pump;
    /// <summary>
    /// Bounded to 48 chunks. Write never blocks on a full queue; it drops the oldest chunk instead.
    /// </summary>
    private readonly BlockingCollection<byte[]> _queue = new(new ConcurrentQueue<byte[]>(), 48);
    private readonly byte[] _silence;
    private readonly int _floorFrames;             // 40 ms floor: keep this many frames ahead of the device
    private readonly int _channels;
    private int _writtenFrames;
    private volatile bool _disposed;

    /// <param name="rate">PCM sample rate in Hz.</param>
    /// <param name="channels">PCM channel count.</param>
    public AndroidAudioSink(int rate, int channels)
    {
        _channels = channels;
        var mask = channels >= 2 ? ChannelOut.Stereo : ChannelOut.Mono;
        var min = AudioTrack.GetMinBufferSize(rate, mask, global::Android.Media.Encoding.Pcm16bit);
        // Bytes for 250 ms of s16 audio, e.g. 48000 Hz stereo: 48000 × 2 × 2 / 4 = 48000 bytes.
        // Never smaller than the platform minimum.
        var bufferBytes = Math.Max(min, rate * channels * 2 / 4);   // 250 ms device buffer
        // 20 ms of silence, written whenever the device falls below the floor. 2 bytes per
        // s16 sample times the negotiated channel count.
        _silence = new byte[Math.Max(2, rate * channels * 2 * 20 / 1000)];
        // Counted in frames, like PlaybackHeadPosition, so it does not depend on channel count. At
        // 48000 Hz this is 1920 frames.
        _floorFrames = rate * 40 / 1000;                 // 40 ms floor: plenty of audio ready at the device

        _track = new AudioTrack.Builder()
            .SetAudioAttributes(new AudioAttributes.Builder()
                .SetUsage(AudioUsageKind.Media)                 // "remote audio from another machine" is content/media, not a call
                .SetContentType(AudioContentType.Movie)
                .Build())
            .SetAudioFormat(new AudioFormat.Builder()
                .SetEncoding(global::Android.Media.Encoding.Pcm16bit)
                .SetSampleRate(rate)
                .SetChannelMask(mask)
                .Build())
            .SetBufferSizeInBytes(bufferBytes)
            .SetTransferMode(AudioTrackMode.Stream)
            .Build()!;
        _track.Play();

        // Background thread, so it cannot keep the process alive. Dispose joins it before
        // releasing the track.
        _pump = new Thread(Pump) { IsBackground = true, Name = "AudioTrack" };
        _pump.Start();
    }

    // Depth the device believes it is playing = _writtenFrames − PlaybackHeadPosition.
    private int DeviceDepthFrames()
    {
        try { return _writtenFrames - _track.PlaybackHeadPosition; }
        catch { return _floorFrames; }       // track torn down — treat as "plenty", stop refilling
    }

    private void Pump()
    {
        try
        {
            while (!_disposed)
            {
                // The 5 ms timeout bounds how late the pump notices disposal and how long the
                // device waits before silence is considered.
                if (_queue.TryTake(out byte[]? buf, TimeSpan.FromMilliseconds(5)))
                {
                    WriteFrame(buf!);
                    continue;
                }
                // Checked again after the timeout so silence is not written to a track that is
                // being stopped.
                if (_disposed) break;
                // Nothing arrived within 5 ms: top the device up with silence when it runs
                // below the floor, so playback never underruns.
                if (DeviceDepthFrames() < _floorFrames) WriteFrame(_silence);
            }
        }
        catch { }
    }

    private void WriteFrame(byte[] buf)
    {
        try
        {
            var written = _track.Write(buf, 0, buf.Length);
            // Write returns bytes, converted here to frames (2 bytes per sample × channels), e.g.
            // 3840 bytes stereo = 960 frames. Only bytes actually written count; error codes add
            // nothing.
            if (written > 0) _writtenFrames += written / (_channels * 2);
        }
        catch { }
    }

    public void Write(byte[] pcm)
    {
        // Null or empty chunks are ignored, and after Dispose every chunk is dropped.
        if (_disposed || pcm is null || pcm.Length == 0) return;
        // Never block the WebRTC callback thread: under extreme backpressure, drop the oldest chunk.
        try { if (!_queue.TryAdd(pcm)) { _queue.TryTake(out _); _queue.TryAdd(pcm); } }
        catch (InvalidOperationException) { }   // disposed meanwhile: adding is complete
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before CompleteAdding so the pump leaves its loop at the next check.
        _disposed = true;
        try { _queue.CompleteAdding(); } catch { }
        try { _track.Stop(); } catch { }      // also ends a write that is blocked on a full buffer
        _pump.Join();                          // the pump leaves the track before it is released
        try { _track.Release(); } catch { }
        try { _track.Dispose(); } catch { }
    }
}
