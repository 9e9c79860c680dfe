/*
 * Tests for the Android viewer pieces: touch handling and coordinate mapping in
 * AndroidVideoSurfaceControl, the audio sink and the MediaCodec H.264 decoder. Video builds the
 * control the way Avalonia attaches it, lays out its root view and keeps the TextureView child
 * that receives touches. It then publishes the stream size through MobileViewerPlatform's static
 * fields and size callback, and routes every input object the control emits into _sent as JSON
 * text. Dispose clears those static hooks so one test's callbacks and sizes do not carry into the
 * next.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Android.Graphics;
using Android.Media;
using Android.Views;
using Avalonia.Android;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using RemoteViewer.Client.Services.WebRtc;
using RemoteViewer.Mobile.Android;
using Xunit;
using static Android.Views.MotionEventActions;

namespace RemoteViewer.Tests;

public class AndroidTests : IDisposable
{
    /// <summary>
    /// Input objects are stored serialized, so a test compares them with the DownAt, MoveAt and
    /// UpAt strings, and property names and order must match what the control sends.
    /// </summary>
    readonly List<string> _sent = new();
    TextureView _tv = null!;

    // The video view as the phone attaches it: w x h on screen, showing a vw x vh stream.
    AndroidVideoSurfaceControl Video(int w, int h, int vw, int vh)
    {
        var control = new AndroidVideoSurfaceControl();
        // CreateNativeControlCore is non-public on NativeControlHost, so reflection calls it
        // directly; the null is its parent handle argument.
        var create = typeof(NativeControlHost).GetMethod("CreateNativeControlCore", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var root = (ViewGroup)((AndroidViewControlHandle)create.Invoke(control, [null])!).View;
        // Layout gives the root its on-screen size, which the touch mapping below divides by.
        root.Layout(0, 0, w, h);
        _tv = (TextureView)root.GetChildAt(0)!;
        (MobileViewerPlatform.VideoWidth, MobileViewerPlatform.VideoHeight) = (vw, vh);
        // The control registers this callback, as the null-forgiving call requires; RunJobs then
        // runs whatever UI-thread work it posted so the new size takes effect before any touch.
        MobileViewerPlatform.VideoSizeChanged!();
        Dispatcher.UIThread.RunJobs();
        MobileViewerPlatform.InputSink = o => _sent.Add(JsonSerializer.Serialize(o));
        return control;
    }

    void Touch(MotionEventActions a, float x, float y) => _tv.DispatchTouchEvent(MotionEvent.Obtain(0, 0, a, x, y, MetaKeyStates.None));

    static string DownAt(double x, double y, int button = 0) => JsonSerializer.Serialize(new { type = "down", x, y, button });
    static string MoveAt(double x, double y) => JsonSerializer.Serialize(new { type = "move", x, y });
    static string UpAt(double x, double y, int button = 0) => JsonSerializer.Serialize(new { type = "up", x, y, button });

    static void At(double x, double y, (double X, double Y) p)
    {
        // Comparing to three decimal places absorbs float rounding in the mapped coordinates.
        Assert.Equal(x, p.X, 3);
        Assert.Equal(y, p.Y, 3);
    }

    public void Dispose()
    {
        MobileViewerPlatform.InputSink = null;
        MobileViewerPlatform.VideoSizeChanged = null;
        MobileViewerPlatform.ToggleKeyboard = null;
        MobileViewerPlatform.VideoOutputSurface = null;
        MobileViewerPlatform.VideoWidth = MobileViewerPlatform.VideoHeight = 0;
    }

    [AvaloniaFact]
    public void TapAndDragOnTheVideoReachTheHostAtPictureCoordinates()
    {
        // View and stream are the same size, so a touch maps to x/400 and y/300: (100,150) gives
        // (0.25,0.5).
        Video(400, 300, 400, 300);
        Touch(Down, 100, 150);
        Touch(Up, 100, 150);
        Touch(Down, 100, 150);
        Touch(Move, 200, 150);
        // The up is reported where the finger lifts, (200,75) giving (0.5,0.25), not at the last
        // move.
        Touch(Up, 200, 75);
        Assert.Equal([DownAt(0.25, 0.5), UpAt(0.25, 0.5), DownAt(0.25, 0.5), MoveAt(0.5, 0.5), UpAt(0.5, 0.25)], _sent);
    }

    [AvaloniaFact]
    public void AMoveWithinTheSlopIsStillATap()
    {
        Video(400, 300, 400, 300);
        Touch(Down, 100, 150);
        // A 20 px move each way stays inside the slop, so no move is sent and the up keeps the
        // down point (0.25,0.5) rather than (0.3,0.567).
        Touch(Move, 120, 170);
        Touch(Up, 120, 170);
        Assert.Equal([DownAt(0.25, 0.5), UpAt(0.25, 0.5)], _sent);
    }

    [AvaloniaFact]
    public void HoldingClicksButtonTwo()
    {
        Video(400, 300, 400, 300);
        Touch(Down, 100, 150);
        // Pumps UI jobs every 10 ms until the hold timer sends something or 3 s pass; the hold
        // must turn into a button-2 down and up at the touch point.
        for (var sw = Stopwatch.StartNew(); _sent.Count == 0 && sw.ElapsedMilliseconds < 3000; Thread.Sleep(10)) Dispatcher.UIThread.RunJobs();
        Touch(Up, 100, 150);
        Assert.Equal([DownAt(0.25, 0.5, 2), UpAt(0.25, 0.5, 2)], _sent);
    }

    [AvaloniaFact]
    public void ASecondFingerCancelsATapAndEndsADrag()
    {
        Video(400, 300, 400, 300);
        Touch(Down, 100, 150);
        // A second finger arriving before the first lifts drops the pending tap, so the following
        // up sends nothing.
        Touch(PointerDown, 100, 150);
        Touch(Up, 100, 150);
        Assert.Empty(_sent);
        Touch(Down, 100, 150);
        Touch(Move, 200, 150);
        // A second finger during a drag ends it at the last sent point (0.5,0.5); the later move
        // to x 300 is not sent.
        Touch(PointerDown, 200, 150);
        Touch(Move, 300, 150);
        Touch(Up, 300, 150);
        Assert.Equal([DownAt(0.25, 0.5), MoveAt(0.5, 0.5), UpAt(0.5, 0.5)], _sent);
    }

    [AvaloniaFact]
    public void AWideStreamIsLetterboxedAndZoomAndPanMapBack()
    {
        var v = Video(400, 800, 1600, 900);                 // picture 400x225 centred: y 287.5..512.5
        At(0, 0, v.MapToRemote(0, 287.5f));
        At(1, 1, v.MapToRemote(400, 512.5f));
        // The asserted values fit a picture 800 wide whose left edge sits at x -100 after the zoom
        // and pan: screen x 300 gives (300+100)/800 = 0.5, and x 0 gives 100/800 = 0.125, while y
        // 400 stays at the picture's centre.
        v.Zoom(2);
        v.Pan(100, 0);
        At(0.5, 0.5, v.MapToRemote(300, 400));
        At(0.125, 0.5, v.MapToRemote(0, 400));
    }

    [Fact]
    public void SoundWrittenToTheSinkReachesTheAudioTrack()
    {
        using var sink = new AndroidAudioSink(48000, 2);
        // The private _track is read by reflection to compare frames written against the playback
        // position.
        var track = (AudioTrack)typeof(AndroidAudioSink).GetField("_track", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(sink)!;
        // Each 3840-byte chunk is 960 frames of two 16-bit channels, 20 ms at 48 kHz; the check
        // then needs at least 7200 frames, 150 ms, queued ahead of playback within 2 s.
        for (int i = 0; i < 20; i++) sink.Write(new byte[3840]);      // 400 ms in 20 ms chunks
        // Silence alone keeps the device about 40 ms ahead; the written sound queues well past that.
        Assert.True(SpinWait.SpinUntil(() => track.FramesWritten - track.PlaybackHeadPosition >= 7200, 2000));
    }

    [Fact]
    public void MediaCodecDecoderShowsTheStreamOnTheSurfaceFromTheFirstKeyframe()
    {
        // Needs ffmpeg on the path: six 320x180 test frames, a keyframe interval of 3 and an
        // access unit delimiter inserted before each frame, written as raw H.264 to stdout.
        var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i testsrc2=size=320x180:rate=10 -frames:v 6 -c:v libx264 -g 3 -bsf:v h264_metadata=aud=insert -f h264 -") { RedirectStandardOutput = true })!;
        var s = new MemoryStream();
        ffmpeg.StandardOutput.BaseStream.CopyTo(s);
        var b = s.ToArray();
        // A cut is any 4-byte start code followed by NAL type 9, the delimiter; appending the
        // buffer length closes the last unit.
        var cuts = Enumerable.Range(0, b.Length - 4).Where(i => b[i] == 0 && b[i + 1] == 0 && b[i + 2] == 0 && b[i + 3] == 1 && (b[i + 4] & 0x1f) == 9).Append(b.Length).ToList();
        // Consecutive cuts pair into one byte slice per frame, so units holds six access units in
        // stream order.
        var units = cuts.Zip(cuts.Skip(1), (from, to) => b[from..to]).ToList();
        int changes = 0;
        MobileViewerPlatform.VideoSizeChanged = () => changes++;
        // A SurfaceTexture on texture name 0 gives the decoder an output surface with no view on
        // screen.
        MobileViewerPlatform.VideoOutputSurface = new Surface(new SurfaceTexture(0));
        using var decoder = new MediaCodecH264Decoder();
        // Unit 1 fed before unit 0 means the decoder has seen no keyframe yet, so it must output
        // nothing.
        Assert.Empty(decoder.Decode(units[1]));
        // Feeding all six units, unit 1 again included, must give output for each one.
        Assert.Equal(6, units.Count(u => decoder.Decode(u).Length > 0));
        // Both the decoder and the platform report 320x180, and the size callback fired exactly
        // once.
        Assert.Equal((320, 180, 320, 180, 1), (decoder.Width, decoder.Height, MobileViewerPlatform.VideoWidth, MobileViewerPlatform.VideoHeight, changes));
    }
}
