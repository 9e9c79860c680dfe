namespace RemoteViewer.Client.Services.WebRtc;

/// <summary>
/// Used when the platform registers no decoder: frames are accepted and nothing is shown.
/// </summary>
public sealed class NullVideoDecoder : IVideoDecoder
{
    public int Width => 0;
    public int Height => 0;
    public string DecoderName => "none";
    public bool CorruptionSuspected => false;
    public byte[] Decode(byte[] annexB) => Array.Empty<byte>();
    public void Dispose() { }
}
