/*
 * Checks the frame layer and the STATUS decoder in-process, with no sockets: reassembly across
 * reads, recovery from junk and bad checksums, control argument encoding and the position of each
 * decoded field. Payload and FreePort also serve the other test classes.
 */
using System.Net;
using System.Net.Sockets;
using ErvProtocol;

namespace ErvCollector.Tests;

public class ProtocolTests
{
    /// <summary>A STATUS payload whose byte i is i + seed, so every field shows where it was read.</summary>
    internal static byte[] Payload(int seed) => Enumerable.Range(seed, StatusDecoder.Length).Select(i => (byte)i).ToArray();

    /// <summary>
    /// Lets the OS pick a free loopback port by binding port 0, then releases it for the caller.
    /// </summary>
    internal static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    private static (FrameParser, List<(byte Cmd, byte[] Data)>, List<string>) Parser()
    {
        var p = new FrameParser(); var frames = new List<(byte, byte[])>(); var errors = new List<string>();
        p.OnFrame += (c, d) => frames.Add((c, d)); p.OnError += errors.Add;
        return (p, frames, errors);
    }

    [Fact]
    public void Parser_joins_a_split_frame_and_splits_two_in_one_read()
    {
        var (p, frames, errors) = Parser();
        var status = Frame.Build(Commands.Status, Payload(0));
        // Ten bytes hold only the header and part of the payload, so no frame is raised yet.
        p.Feed(status.AsSpan(0, 10));
        Assert.Empty(frames);
        p.Feed(status.AsSpan(10));
        p.Feed([.. CtrlFrame.Fan(1), .. CtrlFrame.Power(0)]);
        Assert.Equal([Commands.Status, Commands.Fan, Commands.Power], frames.Select(f => f.Cmd));
        Assert.Equal(Payload(0), frames[0].Data);
        Assert.Empty(errors);
    }

    [Fact]
    public void Parser_reports_a_corrupt_frame_and_parses_the_next()
    {
        var (p, frames, errors) = Parser();
        var bad = CtrlFrame.Fan(2); bad[^1] ^= 0xFF;
        // Trace: the two junk bytes are skipped. The corrupt Fan frame fails its checksum and only
        // its AA is dropped. The next scan skips its remaining six bytes up to the Power frame's
        // AA, and Power(1) then parses with payload 0001.
        p.Feed([1, 2, .. bad, .. CtrlFrame.Power(1)]);
        Assert.NotEmpty(errors);
        var (cmd, data) = Assert.Single(frames);
        Assert.Equal((Commands.Power, "0001"), (cmd, Convert.ToHexString(data)));
    }

    [Fact]
    public void CtrlFrame_parses_back_to_its_command_and_arguments()
    {
        var (p, frames, _) = Parser();
        p.Feed(CtrlFrame.HystThr(2, 1, 300, 400, 500, 600));
        var (cmd, data) = Assert.Single(frames);
        // Each argument becomes two big-endian bytes: 2, 1, 300 = 0x012C, 400 = 0x0190, 500 =
        // 0x01F4 and 600 = 0x0258.
        Assert.Equal((Commands.HystThr, "00020001012C019001F40258"), (cmd, Convert.ToHexString(data)));
    }

    [Fact]
    public void Decode_rejects_a_short_payload_and_reads_fields_at_their_places()
    {
        Assert.Null(StatusDecoder.Decode(new byte[StatusDecoder.Length - 1]));
        // With seed 0 each byte equals its index, so a field's value gives its offset. Rooms start
        // at 20 and take 15 bytes each, so room 4's damper is byte 65, binary 1000001, with SA set
        // and EA clear. VSP starts at 80, hysteresis at 98 and thresholds at 122, with 32 bytes
        // per preset.
        var s = StatusDecoder.Decode(Payload(0))!;
        Assert.Equal((0, 1, 2, 3, 4, 5, 6), (s.Power, s.RunMode, s.AutoState, s.FanMode, s.SubMode, s.Hood, s.HystPreset));
        Assert.Equal((0x0708, 0x090A, 0x0B0C, 0x0D0E, 0x0F10, 17, 0x1213), (s.HystPm25, s.HystPm10, s.HystVoc, s.HystCo2, s.ErrorCode, s.Reset, s.ReserveRemainSec));
        Assert.Equal(new RoomStatus(20, 0x1516, 0x1718, 0x191A, 0x1B1C, 29, 30, 31, 32, 33, 34), s.Rooms[0]);
        Assert.Equal(65, s.Rooms[3].Damper);
        Assert.Equal((true, false), (s.Rooms[3].DamperSa, s.Rooms[3].DamperEa));
        Assert.Equal(new VspEntry(96, 97), s.Vsp[8]);
        Assert.Equal(new HystEntry(0x6263, 0x6465, 0x6667, 0x6869), s.HystTable[0]);
        Assert.Equal([0x7A7B, 0x7C7D, 0x7E7F, 0x8081], s.ThrTable[0].Co2);
        Assert.Equal([0xD2D3, 0xD4D5, 0xD6D7, 0xD8D9], s.ThrTable[2].Voc);
    }
}
