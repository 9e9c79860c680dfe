/*
 * Unit tests for the client services: ICE config and entitlement JSON parsing, Wake-on-LAN packet
 * building and MAC and broadcast handling, an Opus encode and decode round trip, and the size caps
 * of the two log files. A module initializer points HOME and XDG_CONFIG_HOME at a fresh temporary
 * directory before any test runs, so AppLog and SessionDiag write there. The log tests share that
 * one directory for the whole run and overwrite the real log files directly to push them past
 * their caps.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using RemoteViewer.Client.Services;
using RemoteViewer.Client.Services.WebRtc;
using SIPSorcery.Net;
using Xunit;

namespace RemoteViewer.Tests;

public class LibraryTests
{
    // AppLog and SessionDiag write under the user's folders; the whole test run gets a home of its own.
    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        // CreateTempSubdirectory makes a new, uniquely named directory on each run. A module
        // initializer runs before any other code in the test assembly, so the log paths are
        // resolved under this home.
        var home = Directory.CreateTempSubdirectory("rv-home").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        // XDG_CONFIG_HOME is set as well so that paths built from the XDG variable also land in
        // the temporary home.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
    }

    [Fact]
    public void IceConfig_TakesUrlsAsArrayOrString()
    {
        // The array entry expands into two servers that share its username and credential, and the
        // entry with an empty urls string is dropped, leaving three servers.
        var config = IceConfigLoader.Build("""
            {"iceServers":[{"urls":["stun:a","turn:b"],"username":"u","credential":"c"},{"urls":"stun:c"},{"urls":""}]}
            """, relayOnly: true);

        Assert.Equal(new[] { "stun:a", "turn:b", "stun:c" }, config.iceServers.Select(s => s.urls));
        // Index 1 is "turn:b", the second URL of the first entry, so it still carries that entry's
        // credentials.
        Assert.Equal("u", config.iceServers[1].username);
        Assert.Equal("c", config.iceServers[1].credential);
        Assert.Null(config.iceServers[2].username);
        Assert.Equal(RTCIceTransportPolicy.relay, config.iceTransportPolicy);
    }

    [Fact]
    public void IceConfig_BlankGivesNoServersAndMalformedThrows()
    {
        var blank = IceConfigLoader.Build("  ");
        Assert.Empty(blank.iceServers);
        // Without relayOnly the policy must not be relay.
        Assert.NotEqual(RTCIceTransportPolicy.relay, blank.iceTransportPolicy);
        Assert.Empty(IceConfigLoader.Build("{}").iceServers);
        // The JSON is cut off mid-object, and ThrowsAny also accepts exceptions derived from
        // JsonException.
        Assert.ThrowsAny<JsonException>(() => IceConfigLoader.Build("{iceServers:"));
    }

    [Fact]
    public void Entitlement_FullGuestAndMalformed()
    {
        var full = Entitlement.Parse("""{"full":true,"policy":{"blackout":true,"lockOnEnd":true}}""");
        Assert.True(full.Allows("camera"));
        Assert.True(full.Blackout && full.LockOnEnd);
        Assert.Equal("full +blackout +lockOnEnd", full.ToString());

        // Only file is granted: clipboard is the string "yes" rather than true, "Camera" differs
        // in case from "camera", and a blackout of 1 is not a boolean true.
        var guest = Entitlement.Parse("""{"maxSessionSecs":60,"features":{"file":true,"clipboard":"yes","Camera":true},"policy":{"blackout":1}}""");
        Assert.False(guest.Full);
        Assert.Equal(60, guest.MaxSessionSecs);
        Assert.True(guest.Allows("file"));
        Assert.False(guest.Allows("clipboard"));   // only a literal true grants
        Assert.False(guest.Allows("camera"));      // feature keys are case-sensitive
        Assert.True(guest.Allows("VIEW"));         // view is always on, in any case
        Assert.False(guest.Blackout);

        // An empty string, non-JSON text, and JSON with a capitalised "Full" and an array policy
        // all fall back to the same guest with no features and a zero cap.
        foreach (var json in new[] { "", "not json", """{"Full":true,"policy":[1]}""" })
        {
            var e = Entitlement.Parse(json);
            Assert.False(e.Full);
            Assert.True(e.Allows("view"));
            Assert.False(e.Allows("control"));
            Assert.Equal("guest(cap=0s,features={})", e.ToString());
        }
    }

    [Fact]
    public void Wol_PacketMacFormsAndBroadcast()
    {
        var packet = Wol.BuildMagicPacket("0123456789ab");
        // The packet is 6 bytes of 0xFF plus the 6-byte MAC repeated 16 times: 6 + 16 × 6 = 102,
        // so packet[96..] is the last repetition.
        Assert.Equal(102, packet.Length);
        Assert.All(packet.Take(6), b => Assert.Equal(0xFF, b));
        Assert.Equal(new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB }, packet[96..]);

        // Dash, dotted and colon forms, in either letter case, all normalize to uppercase colon
        // form.
        foreach (var form in new[] { "01-23-45-67-89-ab", "0123.4567.89AB", "01:23:45:67:89:AB" })
            Assert.Equal("01:23:45:67:89:AB", Wol.NormalizeMac(form));
        // Null, blank, five or seven octets, and non-hex text all give null instead of throwing.
        foreach (var bad in new[] { null, " ", "01:23:45:67:89", "01:23:45:67:89:AB:CD", "zz" })
            Assert.Null(Wol.NormalizeMac(bad));
        // Unlike NormalizeMac, BuildMagicPacket throws on a bad MAC.
        Assert.Throws<FormatException>(() => Wol.BuildMagicPacket("nope"));

        Assert.Equal("10.1.255.255", Wol.BroadcastOf(IPAddress.Parse("10.1.2.3"), IPAddress.Parse("255.255.0.0")));
        Assert.Null(Wol.BroadcastOf(IPAddress.Parse("10.1.2.3"), null));
        // An IPv6 address gives null.
        Assert.Null(Wol.BroadcastOf(IPAddress.IPv6Loopback, IPAddress.Parse("255.255.255.0")));
    }

    [Fact]
    public void Wol_SelfTestPassesAndPrimaryNicIsConsistent()
    {
        Assert.True(Wol.SelfTest());
        // A machine may have no usable NIC, so the consistency checks run only when one is found.
        if (Wol.PrimaryNicInfo() is { } nic)
        {
            Assert.Equal(nic.Mac, Wol.NormalizeMac(nic.Mac));
            Assert.True(IPAddress.TryParse(nic.Broadcast, out _));
        }
    }

    [Fact]
    public void Opus_RoundTripsOneFrame()
    {
        using var enc = new OpusAudioEncoder();
        using var dec = new OpusAudioDecoder();
        // 960 stereo frames of 16-bit samples make 960 × 2 × 2 = 3840 bytes, which is 20 ms at 48
        // kHz.
        var pcm = new byte[3840];
        for (var i = 0; i < 960; i++)
        {
            // A 440 Hz sine at amplitude 8000 is written to both the left and right sample of each
            // frame.
            var s = (short)(Math.Sin(2 * Math.PI * 440 * i / 48000) * 8000);
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 4), s);
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 4 + 2), s);
        }

        // Input one byte short of a full frame gives null.
        Assert.Null(enc.Encode(new byte[3839]));
        Assert.Null(dec.Decode(Array.Empty<byte>()));
        byte[]? outPcm = null;
        // The same frame goes through three times and only the last output is kept, so it comes
        // from a codec that has already processed earlier frames.
        for (var f = 0; f < 3; f++) outPcm = dec.Decode(enc.Encode(pcm)!);
        Assert.Equal(3840, outPcm!.Length);
        // The peak is taken over all 1920 samples, both channels. The range around the input
        // amplitude of 8000 allows for lossy coding.
        var peak = Enumerable.Range(0, 1920).Max(i => Math.Abs((int)BitConverter.ToInt16(outPcm, i * 2)));
        Assert.InRange(peak, 4000, 12000);
    }

    [Fact]
    public void AppLog_AppendsAndTruncatesPastTheCap()
    {
        AppLog.Write("first line");
        Assert.EndsWith("first line" + Environment.NewLine, File.ReadAllText(AppLog.FilePath));

        // The file is made 512 KiB plus one byte, just past the cap, so the next write must
        // discard the old content instead of appending.
        File.WriteAllText(AppLog.FilePath, new string('x', 512 * 1024 + 1));
        AppLog.Write("after rotation");
        var text = File.ReadAllText(AppLog.FilePath);
        Assert.DoesNotContain("x", text);
        Assert.EndsWith("after rotation" + Environment.NewLine, text);
    }

    [Fact]
    public void SessionDiag_WritesHeaderAndKeepsOneRotatedGeneration()
    {
        // Session writes a start header with the role, gateway and peer.
        SessionDiag.Session("viewer", "http://127.0.0.1:8088", "123456");
        var text = File.ReadAllText(SessionDiag.Path);
        Assert.Contains("=== viewer session start ===", text);
        Assert.Contains("  gateway  http://127.0.0.1:8088", text);
        Assert.Contains("  peer     123456", text);

        // An older .1 generation is seeded first, and the live file is then pushed one byte past 2
        // MiB.
        File.WriteAllText(SessionDiag.Path + ".1", "old generation");
        File.WriteAllText(SessionDiag.Path, new string('y', 2 * 1024 * 1024 + 1));
        SessionDiag.Write("fresh");
        // The oversized file replaces the old .1 generation, and the write lands in a new live
        // file.
        Assert.StartsWith("yyy", File.ReadAllText(SessionDiag.Path + ".1"));
        Assert.EndsWith("fresh" + Environment.NewLine, File.ReadAllText(SessionDiag.Path));
    }
}
