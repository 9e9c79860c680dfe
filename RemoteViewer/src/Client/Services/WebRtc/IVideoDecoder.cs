/*
 * Declares a disposable decoder that turns Annex B input into byte arrays and reports width,
 * height and suspected corruption.
 */
using System;

namespace RemoteViewer.Client.Services.WebRtc
{
    public interface IVideoDecoder : IDisposable
    {
        int Width { get; }
        int Height { get; }
        string DecoderName { get; }
        bool CorruptionSuspected { get; }
        byte[] Decode(byte[] annexB);
    }
}
