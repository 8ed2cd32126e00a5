// ERV unit wire protocol: one frame layout for both directions.
//   0xAA | cmd | len (16-bit) | payload (len bytes) | checksum
// checksum = low byte of the sum of cmd, both len bytes and the payload; 16-bit values are big-endian.
// Unit -> collector: STATUS (0x81), payload as StatusDecoder reads it.
// Collector -> unit: control commands 0x01..0x0D, each CtrlFrame argument a 16-bit value, in order.
namespace ErvProtocol;

public static class Commands
{
    public const byte Status = 0x81;
    public const byte Power = 0x01, RunMode = 0x02, Fan = 0x03, SubMode = 0x04, Hood = 0x05, Preset = 0x06, Hyst = 0x07,
        HystThr = 0x08, Damper = 0x09, Led = 0x0A, Reset = 0x0B, Reserve = 0x0C, Vsp = 0x0D;
}

public static class Frame
{
    public const byte Start = 0xAA;

    public static byte[] Build(byte cmd, byte[] payload)
    {
        var f = new byte[payload.Length + 5];
        f[0] = Start; f[1] = cmd; f[2] = (byte)(payload.Length >> 8); f[3] = (byte)payload.Length;
        payload.CopyTo(f, 4);
        f[^1] = Checksum(f.AsSpan(1, payload.Length + 3));
        return f;
    }

    public static byte Checksum(ReadOnlySpan<byte> d) { int s = 0; foreach (var b in d) s += b; return (byte)s; }
}

/// <summary>Keeps a partial frame between Feed calls; bytes that are not a valid frame are reported and skipped.</summary>
public sealed class FrameParser
{
    private readonly List<byte> _buf = new();
    public event Action<byte, byte[]>? OnFrame;
    public event Action<string>? OnError;

    public void Feed(ReadOnlySpan<byte> data)
    {
        _buf.AddRange(data);
        while (_buf.Count > 0)
        {
            int start = _buf.IndexOf(Frame.Start);
            if (start != 0) { int n = start < 0 ? _buf.Count : start; _buf.RemoveRange(0, n); OnError?.Invoke($"skipped {n} bytes outside a frame"); continue; }
            if (_buf.Count < 5) return;
            int len = _buf[2] << 8 | _buf[3];
            if (_buf.Count < len + 5) return;
            var f = _buf.GetRange(0, len + 5).ToArray();
            if (Frame.Checksum(f.AsSpan(1, len + 3)) != f[^1]) { OnError?.Invoke($"bad checksum (cmd=0x{f[1]:X2}, len={len})"); _buf.RemoveAt(0); continue; }
            _buf.RemoveRange(0, len + 5);
            OnFrame?.Invoke(f[1], f[4..^1]);
        }
    }
}

/// <summary>Control frames for the unit, ready to write to its socket.</summary>
public static class CtrlFrame
{
    public static byte[] Power(int v) => Make(Commands.Power, v);
    public static byte[] RunModeCmd(int v) => Make(Commands.RunMode, v);
    public static byte[] Fan(int v) => Make(Commands.Fan, v);
    public static byte[] SubMode(int type, int v) => Make(Commands.SubMode, type, v);
    public static byte[] Hood(int v) => Make(Commands.Hood, v);
    public static byte[] Preset(int v) => Make(Commands.Preset, v);
    public static byte[] HystValue(int preset, int pm25, int pm10, int voc, int co2) => Make(Commands.Hyst, preset, pm25, pm10, voc, co2);
    public static byte[] HystThr(int preset, int pollutant, int l1, int l2, int l3, int l4) => Make(Commands.HystThr, preset, pollutant, l1, l2, l3, l4);
    public static byte[] Damper(int room, int type, int v) => Make(Commands.Damper, room, type, v);
    public static byte[] Led(int room, int v) => Make(Commands.Led, room, v);
    public static byte[] Reset(int v) => Make(Commands.Reset, v);
    public static byte[] Reserve(int v) => Make(Commands.Reserve, v);
    /// <summary>Sets Vsp entry group * 3 + index (see VspInfo.Keys).</summary>
    public static byte[] Vsp(int group, int index, int sa, int ea) => Make(Commands.Vsp, group, index, sa, ea);

    private static byte[] Make(byte cmd, params int[] args)
    {
        var p = new byte[args.Length * 2];
        for (int i = 0; i < args.Length; i++) { p[2 * i] = (byte)(args[i] >> 8); p[2 * i + 1] = (byte)args[i]; }
        return Frame.Build(cmd, p);
    }
}
