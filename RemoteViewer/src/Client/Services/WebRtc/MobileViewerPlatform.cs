/*
 * Static hooks the platform assigns and the shared viewer reads, plus video size fields marked
 * volatile so other threads see the latest written values.
 */
using System;
using Avalonia.Controls;

namespace RemoteViewer.Client.Services.WebRtc;

/// <summary>Hooks the platform head plugs in for video, audio, input and display control.</summary>
public static class MobileViewerPlatform
{
    public static Func<IVideoDecoder>? VideoDecoderFactory;
    public static Func<int, int, IAudioSink>? AudioSinkFactory;
    public static Func<Control>? VideoViewFactory;
    public static volatile object? VideoOutputSurface;
    public static Action<object>? InputSink;
    public static Action? ToggleKeyboard;
    public static Action<bool>? SetImmersive;
    public static volatile int VideoWidth;
    public static volatile int VideoHeight;
    public static Action? VideoSizeChanged;

    /// <summary>
    /// True as soon as VideoViewFactory is assigned, whatever the other hooks hold.
    /// </summary>
    public static bool UsesSurfaceVideo => VideoViewFactory != null;
}
