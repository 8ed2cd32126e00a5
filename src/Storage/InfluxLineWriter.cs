/*
 * Turns one StatusRecord into InfluxDB 2 line-protocol text and POSTs it to the write endpoint.
 * The constructor builds the write URL with org, bucket and nanosecond precision, and sets the
 * Token authorization header on a single reused HttpClient. WriteAsync emits one global line, four
 * room lines, nine VSP lines and three hysteresis lines. Non-success responses and exceptions go
 * to OnError and are never thrown, so callers can start a write without awaiting it.
 */
using ErvProtocol;
using System.Net.Http.Headers;
using System.Text;

namespace ErvCollector.Storage;

/// <summary>
/// Influx 2 라인 프로토콜을 /api/v2/write 로 전송.
/// STATUS 1건당 측정값 4종(erv_global, erv_room, erv_vsp, erv_hyst)을 한 요청으로 묶어
/// 같은 timestamp 로 써서 타임라인을 맞춤.
/// </summary>
public sealed class InfluxLineWriter : IDisposable
{
    /// <summary>
    /// Requests that exceed the 10-second timeout throw, and WriteAsync catches this and reports it
    /// via OnError.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly string _writeUrl;

    public event Action<string>? OnError;

    public InfluxLineWriter(string url, string org, string bucket, string token)
    {
        _writeUrl = $"{url.TrimEnd('/')}/api/v2/write" +
                    $"?org={Uri.EscapeDataString(org)}&bucket={Uri.EscapeDataString(bucket)}&precision=ns";
        // InfluxDB 2 expects the header in the form "Authorization: Token <token>".
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Token", token);
    }

    public async Task WriteAsync(string site, StatusRecord s, DateTime nowUtc)
    {
        // The timestamp is computed once so that every line in the request shares it.
        long ns = ToUnixNanos(nowUtc);
        // Each field value ends in i, which marks it as an integer in line protocol. The last
        // field has no trailing comma, and the timestamp follows a space.
        var sb = new StringBuilder(512);

        // erv_global : 전역 상태 (태그=site, 필드=전역)
        sb.Append("erv_global,site=").Append(site).Append(' ')
          .Append("power=").Append(s.Power).Append("i,")
          .Append("run_mode=").Append(s.RunMode).Append("i,")
          .Append("auto_state=").Append(s.AutoState).Append("i,")
          .Append("fan_mode=").Append(s.FanMode).Append("i,")
          .Append("sub_mode=").Append(s.SubMode).Append("i,")
          .Append("hood=").Append(s.Hood).Append("i,")
          .Append("hyst_preset=").Append(s.HystPreset).Append("i,")
          .Append("hyst_pm25=").Append(s.HystPm25).Append("i,")
          .Append("hyst_pm10=").Append(s.HystPm10).Append("i,")
          .Append("hyst_voc=").Append(s.HystVoc).Append("i,")
          .Append("hyst_co2=").Append(s.HystCo2).Append("i,")
          .Append("error_code=").Append(s.ErrorCode).Append("i,")
          .Append("reset=").Append(s.Reset).Append('i')
          .Append(' ').Append(ns).Append('\n');

        // erv_room : 룸별 값 (태그=site+room)
        for (int i = 0; i < 4; i++)
        {
            // The room tag is 1-based (i + 1), unlike the 0-based room_idx in HistoryDb.
            var r = s.Rooms[i];
            sb.Append("erv_room,site=").Append(site).Append(",room=").Append(i + 1).Append(' ')
              .Append("damper=").Append(r.Damper).Append("i,")
              .Append("pm25=").Append(r.Pm25).Append("i,")
              .Append("pm10=").Append(r.Pm10).Append("i,")
              .Append("voc=").Append(r.Voc).Append("i,")
              .Append("co2=").Append(r.Co2).Append("i,")
              .Append("air_quality=").Append(r.AirQuality).Append("i,")
              .Append("led_dim=").Append(r.LedDim).Append("i,")
              .Append("load_score=").Append(r.LoadScore).Append("i,")
              .Append("final_volume=").Append(r.FinalVolume).Append('i')
              .Append(' ').Append(ns).Append('\n');
        }

        // erv_vsp : VSP 테이블 (태그=site+vsp 모드)
        for (int i = 0; i < 9; i++)
        {
            var v = s.Vsp[i];
            // The vsp tag value is taken by position from VspInfo.Keys, for indices 0 to 8.
            sb.Append("erv_vsp,site=").Append(site).Append(",vsp=").Append(VspInfo.Keys[i]).Append(' ')
              .Append("sa=").Append(v.Sa).Append("i,")
              .Append("ea=").Append(v.Ea).Append('i')
              .Append(' ').Append(ns).Append('\n');
        }

        // erv_hyst : 히스테리시스 테이블 (태그=site+preset)
        string[] presetKeys = { "eco", "normal", "turbo" };
        // HystTable indices 0, 1 and 2 are tagged eco, normal and turbo respectively.
        for (int i = 0; i < 3; i++)
        {
            var h = s.HystTable[i];
            sb.Append("erv_hyst,site=").Append(site).Append(",preset=").Append(presetKeys[i]).Append(' ')
              .Append("pm25=").Append(h.Pm25).Append("i,")
              .Append("pm10=").Append(h.Pm10).Append("i,")
              .Append("voc=").Append(h.Voc).Append("i,")
              .Append("co2=").Append(h.Co2).Append('i')
              .Append(' ').Append(ns).Append('\n');
        }

        try
        {
            using var content = new StringContent(sb.ToString(), Encoding.UTF8);
            using var resp = await _http.PostAsync(_writeUrl, content);
            if (!resp.IsSuccessStatusCode)
            {
                // The response body is included so the server's reason appears in the error
                // message.
                var body = await resp.Content.ReadAsStringAsync();
                OnError?.Invoke($"Influx write HTTP {(int)resp.StatusCode}: {body}");
            }
        }
        catch (Exception ex)
        {
            OnError?.Invoke("Influx write FAIL: " + ex.Message);
        }
    }

    /// <summary>
    /// Ticks since the Unix epoch times 100 gives nanoseconds. For example, 1 s after the epoch is
    /// 10,000,000 ticks, which is 1,000,000,000 ns. ToUniversalTime leaves Utc values unchanged and
    /// converts Local or Unspecified values from local time.
    /// </summary>
    private static long ToUnixNanos(DateTime utc) =>
        (utc.ToUniversalTime().Ticks - DateTime.UnixEpoch.Ticks) * 100L; // ticks=100ns

    public void Dispose() => _http.Dispose();
}
