/*
 * Decides whether a status record should be stored by comparing a text fingerprint of its fields
 * with the last stored one, and by checking the time since the last store. The last fingerprint
 * and time carry over between calls, so each decision depends on the previously accepted record.
 */
using System.Text;
using ErvProtocol;

namespace ErvCollector.Storage;

/// <summary>주기 + 변경감지 샘플러.
/// 상태 fingerprint가 바뀌었거나 주기(기본 10초)가 지났으면 저장 대상으로 판단한다.</summary>
public sealed class Sampler
{
    private readonly TimeSpan _interval;
    private string? _lastFingerprint;
    private DateTime _lastWriteUtc = DateTime.MinValue;
    /// <summary>
    /// Zero or a negative interval falls back to 10 seconds.
    /// </summary>
    public Sampler(int intervalSeconds) => _interval = TimeSpan.FromSeconds(intervalSeconds <= 0 ? 10 : intervalSeconds);

    public bool ShouldWrite(StatusRecord s, DateTime nowUtc, out string reason)
    {
        string fp = Fingerprint(s);
        bool changed = fp != _lastFingerprint;
        bool periodic = (nowUtc - _lastWriteUtc) >= _interval;
        // The first call always writes with reason "first", because no fingerprint is stored yet.
        // A store on either trigger resets both the fingerprint and the timer.
        if (changed || periodic) { reason = changed ? (_lastFingerprint == null ? "first" : "change") : "periodic"; _lastFingerprint = fp; _lastWriteUtc = nowUtc; return true; }
        reason = "skip"; return false;
    }

    private static string Fingerprint(StatusRecord s)
    {
        var sb = new StringBuilder(48);
        sb.Append(s.Power).Append(s.RunMode).Append('.').Append(s.AutoState).Append('.').Append(s.FanMode).Append('.')
          .Append(s.SubMode).Append('.').Append(s.Hood).Append('.').Append(s.HystPreset).Append('.').Append(s.ErrorCode).Append('.').Append(s.Reset);
        // Room pollutant, temperature and humidity values are not part of the fingerprint, so
        // changes in them alone are stored only on the periodic interval.
        foreach (var p in s.Rooms) sb.Append('|').Append(p.Damper).Append(p.AirQuality).Append(p.LedDim);
        foreach (var v in s.Vsp) sb.Append('#').Append(v.Sa).Append(',').Append(v.Ea);
        foreach (var h in s.HystTable) sb.Append('@').Append(h.Pm25).Append(',').Append(h.Pm10).Append(',').Append(h.Voc).Append(',').Append(h.Co2);
        return sb.ToString();
    }
}
