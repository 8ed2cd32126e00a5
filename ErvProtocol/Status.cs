// STATUS payload, in this order (W = 16-bit, the rest one byte):
//   Power RunMode AutoState FanMode SubMode Hood HystPreset, W HystPm25 HystPm10 HystVoc HystCo2 ErrorCode, Reset, W ReserveRemainSec
//   4 rooms:  Damper, W Pm25 Pm10 Voc Co2, AirQuality LedDim LoadScore FinalVolume Temp Humi
//   9 vsp:    Sa Ea  (VspInfo.Keys)
//   3 hyst:   W Pm25 Pm10 Voc Co2  (presets eco, normal, turbo)
//   3 thr:    W Co2[4] Pm25[4] Pm10[4] Voc[4]  (levels l1..l4 of the same presets)
namespace ErvProtocol;

/// <summary>SubMode: bit 0 sleep, bit 1 cook, bit 2 recover.</summary>
public sealed record StatusRecord(int Power, int RunMode, int AutoState, int FanMode, int SubMode, int Hood, int HystPreset,
    int HystPm25, int HystPm10, int HystVoc, int HystCo2, int ErrorCode, int Reset, int ReserveRemainSec,
    RoomStatus[] Rooms, VspEntry[] Vsp, HystEntry[] HystTable, ThrEntry[] ThrTable);

public sealed record RoomStatus(int Damper, int Pm25, int Pm10, int Voc, int Co2, int AirQuality, int LedDim, int LoadScore, int FinalVolume, int Temp, int Humi)
{
    public bool DamperSa => (Damper & 1) != 0;
    public bool DamperEa => (Damper & 2) != 0;
}

public sealed record VspEntry(int Sa, int Ea);
public sealed record HystEntry(int Pm25, int Pm10, int Voc, int Co2);
public sealed record ThrEntry(int[] Co2, int[] Pm25, int[] Pm10, int[] Voc);

public static class VspInfo
{
    /// <summary>Entry group * 3 + index: group 0 fan levels, 1 sub modes, 2 auto presets.</summary>
    public static readonly string[] Keys = { "fan1", "fan2", "fan3", "sleep", "cook", "recover", "eco", "normal", "turbo" };
}

public static class StatusDecoder
{
    public const int Length = 20 + 4 * 15 + 9 * 2 + 3 * 8 + 3 * 32;

    /// <summary>Null when the payload is shorter than a STATUS.</summary>
    public static StatusRecord? Decode(byte[] p)
    {
        if (p.Length < Length) return null;
        int o = 0;
        int B() => p[o++];
        int W() { o += 2; return p[o - 2] << 8 | p[o - 1]; }
        int[] L() => new[] { W(), W(), W(), W() };
        T[] N<T>(int n, Func<T> f) => Enumerable.Range(0, n).Select(_ => f()).ToArray();
        return new StatusRecord(B(), B(), B(), B(), B(), B(), B(), W(), W(), W(), W(), W(), B(), W(),
            N(4, () => new RoomStatus(B(), W(), W(), W(), W(), B(), B(), B(), B(), B(), B())),
            N(9, () => new VspEntry(B(), B())),
            N(3, () => new HystEntry(W(), W(), W(), W())),
            N(3, () => new ThrEntry(L(), L(), L(), L())));
    }
}
