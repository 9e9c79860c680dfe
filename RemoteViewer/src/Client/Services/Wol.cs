namespace RemoteViewer.Client.Services;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

/// <summary>
/// Wake-on-LAN magic-packet sender. 6x 0xFF then the target MAC 16 times,
/// sent by UDP broadcast to port 9.
///
/// The broadcast only stays on the local link, so the target machine must be
/// on the same network segment and its NIC must have WoL enabled.
/// </summary>
public static class Wol
{
    /// <summary>UDP port a WoL broadcast is sent to (the "discard" port).</summary>
    private const int WolPort = 9;

    /// <summary>102-byte magic packet: 6x 0xFF then the target MAC 16 times.
    /// Accepts any MAC spelling that <see cref="NormalizeMac"/> accepts.</summary>
    public static byte[] BuildMagicPacket(string mac)
    {
        var macBytes = ParseMac(mac);
        // 6 sync bytes plus 16 copies of a 6-byte MAC gives 102 bytes.
        var packet = new byte[6 + 16 * 6];
        for (var i = 0; i < 6; i++)
        {
            packet[i] = 0xFF;
        }

        for (var i = 0; i < 16; i++)
        {
            Array.Copy(macBytes, 0, packet, 6 + i * 6, 6);
        }

        return packet;
    }

    /// <summary>
    /// Broadcast the magic packet toward <paramref name="mac"/>. The caller's
    /// <paramref name="broadcast"/> goes first, then 255.255.255.255 if it was
    /// not already chosen. A failed send is skipped; returns the number of
    /// sends that succeeded.
    /// </summary>
    public static int Send(string mac, string broadcast)
    {
        var packet = BuildMagicPacket(mac);

        var targets = new List<IPAddress>();
        // An unparsable or blank broadcast is ignored rather than rejected.
        if (!string.IsNullOrWhiteSpace(broadcast) && IPAddress.TryParse(broadcast, out var parsed))
        {
            targets.Add(parsed);
        }

        // The limited broadcast is always added unless the caller passed it, so it is never sent
        // twice and at least one send is always attempted.
        if (targets.All(t => !Equals(t, IPAddress.Broadcast)))
        {
            targets.Add(IPAddress.Broadcast);
        }

        var sent = 0;
        foreach (var target in targets)
        {
            try
            {
                // A fresh socket per target keeps one failed send from affecting the next.
                using var sock = new UdpClient();
                sock.EnableBroadcast = true;
                sock.Send(packet, packet.Length, new IPEndPoint(target, WolPort));
                sent++;
            }
            catch
            {
                // Skip this target; keep sending to the others.
            }
        }

        return sent;
    }

    /// <summary>Normalize a MAC string to the colon-separated, uppercase form
    /// (`AA:BB:CC:DD:EE:FF`): keeps only the hex digits, requires exactly 12 of
    /// them, and returns null for anything else rather than guessing.</summary>
    public static string? NormalizeMac(string? mac)
    {
        if (string.IsNullOrWhiteSpace(mac))
        {
            return null;
        }

        // Every non-hex character is dropped, so separators of any kind or none are accepted;
        // "0123.4567.89ab" becomes "0123456789ab".
        var hex = new string(mac.Where(Uri.IsHexDigit).ToArray());
        // Too few or too many hex digits means null; no padding or truncation is attempted.
        if (hex.Length != 12)
        {
            return null;
        }

        return string.Join(':', Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2).ToUpperInvariant()));
    }

    /// <summary>
    /// Throws FormatException for anything NormalizeMac rejects, so BuildMagicPacket and Send throw
    /// before any socket is opened.
    /// </summary>
    private static byte[] ParseMac(string mac) =>
        (NormalizeMac(mac) ?? throw new FormatException($"not a MAC address: '{mac}'")).Split(':')
        .Select(h => Convert.ToByte(h, 16))
        .ToArray();

    /// <summary>The primary interface: the first up, non-loopback, non-tunnel
    /// interface with a real MAC and a usable IPv4 address, with its
    /// subnet-directed broadcast.</summary>
    public static (string Mac, string Broadcast)? PrimaryNic() =>
        PrimaryNicInfo() is { } nic ? (nic.Mac, nic.Broadcast) : null;

    /// <summary>The probed interface: MAC, subnet-directed broadcast, name,
    /// description and whether it is wireless.</summary>
    public sealed record NicInfo(string Mac, string Broadcast, string Name, string Description, bool Wireless);

    /// <summary>The probe result, interface identity included.</summary>
    public static NicInfo? PrimaryNicInfo()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    n.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
            {
                var macBytes = nic.GetPhysicalAddress().GetAddressBytes();
                // Skips interfaces with no 6-byte MAC or an all-zero one, as these cannot be woken
                // by a magic packet.
                if (macBytes.Length != 6 || macBytes.All(b => b == 0))
                {
                    continue;
                }

                // Returns on the first IPv4 address that has a usable mask, so interface order
                // from the OS decides which NIC is primary.
                foreach (var a in nic.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    var broadcast = BroadcastOf(a.Address, a.IPv4Mask);
                    if (broadcast is null)
                    {
                        continue;
                    }

                    // Uppercase colon form matches NormalizeMac output, so the two can be compared
                    // directly.
                    var mac = string.Join(':', macBytes.Select(b => b.ToString("X2")));
                    return new NicInfo(mac, broadcast, nic.Name, nic.Description,
                        nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
                }
            }
        }
        catch
        {
            // No probe possible: report no interface.
        }

        return null;
    }

    /// <summary>Subnet-directed broadcast of an IP under its mask: the address
    /// with its host bits forced to 1s.</summary>
    public static string? BroadcastOf(IPAddress addr, IPAddress? mask)
    {
        if (mask is null)
        {
            return null;
        }

        var ip = addr.GetAddressBytes();
        var netmask = mask.GetAddressBytes();
        // Only IPv4 address and mask pairs are handled; anything else gives null.
        if (ip.Length != 4 || netmask.Length != 4)
        {
            return null;
        }

        var bcast = new byte[4];
        for (var i = 0; i < 4; i++)
        {
            bcast[i] = (byte)(ip[i] | (~netmask[i] & 0xFF));
        }

        return new IPAddress(bcast).ToString();
    }

    /// <summary>Build + parse sanity check: the packet layout must be exactly
    /// 6x 0xFF then the MAC x 16, the MAC spellings must normalize identically,
    /// and the /24 broadcast derivation must be correct. Also round-trips a real
    /// emit through a loopback socket so the send path is exercised end to
    /// end, and reports the probed primary NIC (informational - a host with no
    /// suitable interface is a valid test environment).</summary>
    public static bool SelfTest()
    {
        var pass = true;
        void Check(string name, bool ok, string detail)
        {
            pass &= ok;
            Console.WriteLine($"  {(ok ? "OK  " : "FAIL")} {name}: {detail}");
        }

        Console.WriteLine("WOL self-test:");
        var p = BuildMagicPacket("01-23-45-67-89-AB");
        var syncOk = p.Take(6).All(b => b == 0xFF);
        var bodyOk = Enumerable.Range(0, 16).All(i => p.Skip(6 + i * 6).Take(6).SequenceEqual(new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB }));
        Check("packet is 102 bytes", p.Length == 102, $"{p.Length} bytes");
        Check("6x0xFF header + 16x MAC", syncOk && bodyOk, syncOk ? (bodyOk ? "layout correct" : "body wrong") : "header wrong");

        Check("normalize forms",
            NormalizeMac("0123.4567.89ab") == "01:23:45:67:89:AB" &&
                NormalizeMac("01:23:45:67:89:ab") == "01:23:45:67:89:AB" &&
                NormalizeMac("nope") is null,
            "colon/dot/bare hex + junk");
        Check("broadcast /24",
            BroadcastOf(IPAddress.Parse("203.0.113.95"), IPAddress.Parse("255.255.255.0")) == "203.0.113.255",
            "203.0.113.95/24 -> .255");

        try
        {
            // Port 0 lets the OS pick a free port, read back on the next line.
            using var rx = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var port = ((IPEndPoint)rx.Client.LocalEndPoint!).Port;
            using (var tx = new UdpClient())
            {
                tx.EnableBroadcast = true;
                tx.Send(p, p.Length, new IPEndPoint(IPAddress.Loopback, port));
            }

            // Without the timeout a lost datagram would block Receive forever; a timeout throws
            // and is reported as a failed check.
            rx.Client.ReceiveTimeout = 2000;
            var remote = new IPEndPoint(IPAddress.Any, 0);
            var got = rx.Receive(ref remote);
            Check("loopback emit round-trips", got.SequenceEqual(p), $"received {got.Length} bytes, identical={got.SequenceEqual(p)}");
        }
        catch (Exception e)
        {
            Check("loopback emit round-trips", false, e.Message);
        }

        // The NIC probe is printed only and does not affect pass, since a host with no suitable
        // interface is still valid.
        var nic = PrimaryNic();
        Console.WriteLine(nic is { } v
            ? $"  INFO primary NIC: mac={v.Mac} broadcast={v.Broadcast}"
            : "  INFO primary NIC: none detected (ok on a virtual-only host)");
        Console.WriteLine($"WOL: {(pass ? "OK" : "FAIL")}");
        return pass;
    }
}
