/*
 * Declares a disposable destination that accepts audio as raw PCM byte buffers.
 */
using System;

namespace RemoteViewer.Client.Services.WebRtc;

public interface IAudioSink : IDisposable
{
    void Write(byte[] pcm);
}
