/*
 * Runs an HttpListener-based server that serves the dashboard files from the wwwroot folder beside
 * the executable, plus a small JSON API over the collector's shared state. Requests are accepted
 * in a loop, and each one is handed to Handle on the thread pool, which routes by method and path.
 * Read endpoints take live status from SiteHub and stored history from HistoryDb. The control
 * endpoint turns a JSON action into a protocol frame and pushes it to the site's open connection
 * through SiteHub.TrySend. Every handler ends by setting the status and content type, writing the
 * body and closing the response.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ErvCollector.Storage;
using ErvProtocol;

namespace ErvCollector.Http;

/// <summary>웹 UI + 제어 API (대시보드 + 제어).
/// GET /            정적 index.html (wwwroot)
/// GET /api/latest  사이트별 최신 status JSON
/// GET /api/history?site=...&date=2026-06-22   일자별 raw 행 JSON
/// GET /api/dates?site=...                     이력이 존재하는 날짜 목록 JSON
/// POST /api/control  body {"site":"...","action":"power","value":1}  (토큰 검사)</summary>
public sealed class ControlServer
{
    private readonly HttpListener _listener = new();
    private readonly SiteHub _hub;
    private readonly HistoryDb _history;
    private readonly string _token;
    private readonly string[] _sites;
    private readonly string _webRoot;
    public event Action<string>? Log;

    /// <summary>
    /// Site names are copied into an array so later membership checks and the latest-status output
    /// use a fixed list in configured order.
    /// </summary>
    public ControlServer(string prefix, string token, IEnumerable<string> sites, SiteHub hub, HistoryDb history)
    {
        _hub = hub; _history = history; _token = token ?? ""; _sites = sites.ToArray();
        _webRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        // HttpListener requires every prefix to end with a slash, so one is appended when missing.
        _listener.Prefixes.Add(prefix.EndsWith('/') ? prefix : prefix + "/");
    }

    /// <summary>
    /// When the token is empty, control requests are accepted without any header check, and the
    /// warning records that. The accept loop is started without awaiting it, so Start returns at
    /// once.
    /// </summary>
    public void Start() { _listener.Start(); if (string.IsNullOrEmpty(_token)) Log?.Invoke("경고: 제어 토큰이 비어있음 → 인증 없이 제어 허용(개발용). 운영 시 Http.Token 설정 권장"); _ = AcceptLoop(); }

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is stopped or closed, and that ends the
            // loop.
            try { ctx = await _listener.GetContextAsync(); } catch { break; }
            // Each request runs on the thread pool so a slow handler does not hold up accepting
            // the next one.
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        try
        {
            var req = ctx.Request; var path = req.Url?.AbsolutePath ?? "/";
            // Routing order matters: the fixed API paths are tested before the catch-all
            // static-file rule below, which would otherwise claim every GET.
            if (req.HttpMethod == "GET" && (path == "/" || path == "/index.html")) { ServeFile(ctx, "index.html", "text/html; charset=utf-8"); return; }
            if (req.HttpMethod == "GET" && path == "/api/latest") { Json(ctx, 200, BuildLatestJson()); return; }
            if (req.HttpMethod == "GET" && path == "/api/history") { HandleHistory(ctx); return; }
            if (req.HttpMethod == "GET" && path == "/api/dates") { HandleDates(ctx); return; }
            if (req.HttpMethod == "POST" && path == "/api/control") { HandleControl(ctx); return; }
            // Any other GET path is treated as a file under wwwroot, with its content type chosen
            // from the extension.
            if (req.HttpMethod == "GET" && path.StartsWith("/")) { ServeFile(ctx, path.TrimStart('/'), GuessMime(path)); return; }
            Text(ctx, 404, "not found");
        }
        catch (Exception ex) { try { Text(ctx, 500, "error: " + ex.Message); } catch { } }
    }

    private void HandleControl(HttpListenerContext ctx)
    {
        // The token is only checked when one is configured, and it is read from the X-Auth-Token
        // header.
        if (!string.IsNullOrEmpty(_token) && !TokenMatches(ctx.Request.Headers["X-Auth-Token"])) { Json(ctx, 401, "{\"ok\":false,\"error\":\"unauthorized\"}"); return; }
        string body; using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
        string site, action; byte[]? frame;
        try
        {
            using var doc = JsonDocument.Parse(body); var root = doc.RootElement;
            site = root.GetProperty("site").GetString() ?? "";
            action = root.GetProperty("action").GetString() ?? "";
            // A missing property becomes the default 0, while a present but non-integer value
            // throws and is answered with 400. For example, {"action":"submode","value":2} without
            // "type" sends SubMode(0, 2).
            int Arg(string n, int def = 0) => root.TryGetProperty(n, out var v) ? v.GetInt32() : def;
            frame = action switch
            {
                "power" => CtrlFrame.Power(Arg("value")),
                "runmode" => CtrlFrame.RunModeCmd(Arg("value")),
                "fan" => CtrlFrame.Fan(Arg("value")),
                "submode" => CtrlFrame.SubMode(Arg("type"), Arg("value")),
                "hood" => CtrlFrame.Hood(Arg("value")),
                "preset" => CtrlFrame.Preset(Arg("value")),
                "hyst" => CtrlFrame.HystValue(Arg("preset"), Arg("pm25"), Arg("pm10"), Arg("voc"), Arg("co2")),
                "hystthr" => CtrlFrame.HystThr(Arg("preset"), Arg("pollutant"), Arg("l1"), Arg("l2"), Arg("l3"), Arg("l4")),
                "damper" => CtrlFrame.Damper(Arg("room"), Arg("type"), Arg("value")),
                "led" => CtrlFrame.Led(Arg("room"), Arg("value")),
                "reset" => CtrlFrame.Reset(Arg("value")),
                "reserve" => CtrlFrame.Reserve(Arg("value")),
                "vsp" => CtrlFrame.Vsp(Arg("group"), Arg("index"), Arg("sa"), Arg("ea")),
                _ => null
            };
        }
        catch (Exception ex) { Json(ctx, 400, "{\"ok\":false,\"error\":\"bad request: " + ex.Message + "\"}"); return; }
        // The action is checked before the site, so a request with both an unknown action and an
        // unknown site reports the action.
        if (frame == null) { Json(ctx, 400, "{\"ok\":false,\"error\":\"unknown action\"}"); return; }
        if (!_sites.Contains(site)) { Json(ctx, 400, "{\"ok\":false,\"error\":\"unknown site\"}"); return; }
        var ok = _hub.TrySend(site, frame);
        Log?.Invoke($"[{site}] 제어 {action} → {(ok ? "송신" : "실패(연결없음)")} : {HexFormat.Bytes(frame, frame.Length)}");
        // TrySend fails when the site has no registered stream or the write throws, and both cases
        // are reported as 503.
        Json(ctx, ok ? 200 : 503, "{\"ok\":" + (ok ? "true" : "false") + "}");
    }

    private bool TokenMatches(string? given)
    {
        if (given == null) return false;
        // Hashing both sides gives two 32-byte arrays, so FixedTimeEquals always compares equal
        // lengths and its running time does not reveal the token's length or where the values
        // differ.
        var a = SHA256.HashData(Encoding.UTF8.GetBytes(given));
        var b = SHA256.HashData(Encoding.UTF8.GetBytes(_token));
        return CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>GET /api/history?site=...&date=2026-06-22 → 일자별 raw 행 JSON.
    /// site 미허용이면 400, DB 오류면 500. 잘못된 date 형식은 오늘(로컬) 날짜로 대체.</summary>
    private void HandleHistory(HttpListenerContext ctx)
    {
        var qs = ctx.Request.QueryString;
        var site = qs["site"] ?? "";
        var dateStr = qs["date"] ?? "";
        if (!_sites.Contains(site)) { Json(ctx, 400, "{\"error\":\"unknown site\"}"); return; }
        // DateTime.TryParse uses the current culture, and any unparsable or missing date falls
        // back to today's local date.
        if (!DateTime.TryParse(dateStr, out var day)) day = DateTime.Now.Date;
        try { Json(ctx, 200, _history.LoadDayJson(site, day)); }
        catch (Exception ex) { Json(ctx, 500, "{\"error\":\"" + ex.Message + "\"}"); }
    }

    /// <summary>GET /api/dates?site=... → 이력이 존재하는 날짜 목록 JSON.
    /// site 미허용이면 400, DB 오류면 500.</summary>
    private void HandleDates(HttpListenerContext ctx)
    {
        var site = ctx.Request.QueryString["site"] ?? "";
        if (!_sites.Contains(site)) { Json(ctx, 400, "{\"error\":\"unknown site\"}"); return; }
        try { Json(ctx, 200, _history.LoadDatesJson(site)); }
        catch (Exception ex) { Json(ctx, 500, "{\"error\":\"" + ex.Message + "\"}"); }
    }

    /// <summary>
    /// Builds one object keyed by site name in configured order. For example, sites ["a","b"] give
    /// {"a":{...},"b":{...}}.
    /// </summary>
    private string BuildLatestJson()
    {
        var sb = new StringBuilder("{");
        for (int si = 0; si < _sites.Length; si++)
        {
            var site = _sites[si];
            if (si > 0) sb.Append(',');
            sb.Append('"').Append(site).Append("\":");
            AppendSite(sb, site);
        }
        sb.Append('}');
        return sb.ToString();
    }

    private void AppendSite(StringBuilder sb, string site)
    {
        var s = _hub.GetStatus(site);
        bool online = _hub.IsOnline(site);
        // Before any status has arrived, the online flag is still reported, with g as null and
        // rooms empty.
        if (s == null) { sb.Append($"{{\"online\":{(online ? "true" : "false")},\"g\":null,\"rooms\":[]}}"); return; }
        sb.Append("{\"online\":").Append(online ? "true" : "false");
        sb.Append(",\"g\":{");
        sb.Append("\"power\":").Append(s.Power).Append(",\"run_mode\":").Append(s.RunMode)
          .Append(",\"auto_state\":").Append(s.AutoState).Append(",\"fan_mode\":").Append(s.FanMode)
          .Append(",\"sub_mode\":").Append(s.SubMode).Append(",\"hood\":").Append(s.Hood)
          .Append(",\"hyst_preset\":").Append(s.HystPreset)
          .Append(",\"hyst_pm25\":").Append(s.HystPm25).Append(",\"hyst_pm10\":").Append(s.HystPm10)
          .Append(",\"hyst_voc\":").Append(s.HystVoc).Append(",\"hyst_co2\":").Append(s.HystCo2)
          .Append(",\"error_code\":").Append(s.ErrorCode).Append(",\"reset\":").Append(s.Reset)
          .Append(",\"reserve_remain\":").Append(s.ReserveRemainSec);
        sb.Append("},\"rooms\":[");
        // The loops read fixed counts of 4 rooms, 9 VSP entries, 3 hysteresis rows and 3 threshold
        // sets. Shorter arrays throw, and Handle turns that into a 500.
        for (int i = 0; i < 4; i++)
        {
            var r = s.Rooms[i];
            if (i > 0) sb.Append(',');
            // Damper flags are written as 1 or 0 rather than JSON booleans.
            sb.Append("{\"damper_sa\":").Append(r.DamperSa ? 1 : 0).Append(",\"damper_ea\":").Append(r.DamperEa ? 1 : 0)
              .Append(",\"pm25\":").Append(r.Pm25).Append(",\"pm10\":").Append(r.Pm10)
              .Append(",\"voc\":").Append(r.Voc).Append(",\"co2\":").Append(r.Co2)
              .Append(",\"air_quality\":").Append(r.AirQuality).Append(",\"led_dim\":").Append(r.LedDim)
              .Append(",\"load_score\":").Append(r.LoadScore).Append(",\"final_volume\":").Append(r.FinalVolume)
              .Append(",\"temp\":").Append(r.Temp).Append(",\"humi\":").Append(r.Humi).Append('}');
        }
        sb.Append("],\"vsp\":[");
        for (int i = 0; i < 9; i++)
        {
            var v = s.Vsp[i]; if (i > 0) sb.Append(',');
            sb.Append("{\"sa\":").Append(v.Sa).Append(",\"ea\":").Append(v.Ea).Append('}');
        }
        sb.Append("],\"hyst\":[");
        for (int i = 0; i < 3; i++)
        {
            var h = s.HystTable[i]; if (i > 0) sb.Append(',');
            sb.Append("{\"pm25\":").Append(h.Pm25).Append(",\"pm10\":").Append(h.Pm10).Append(",\"voc\":").Append(h.Voc).Append(",\"co2\":").Append(h.Co2).Append('}');
        }
        sb.Append("],\"thr\":[");
        for (int k = 0; k < 3; k++)
        {
            var t = s.ThrTable[k]; if (k > 0) sb.Append(',');
            sb.Append("{\"co2\":[").Append(string.Join(",", t.Co2)).Append("],\"pm25\":[").Append(string.Join(",", t.Pm25))
              .Append("],\"pm10\":[").Append(string.Join(",", t.Pm10)).Append("],\"voc\":[").Append(string.Join(",", t.Voc)).Append("]}");
        }
        sb.Append("]}");
    }

    private void ServeFile(HttpListenerContext ctx, string rel, string mime)
    {
        // GetFullPath resolves segments such as "..", so the prefix test checks the final location
        // is still inside wwwroot. Anything outside it, or missing, gets 404.
        var full = Path.GetFullPath(Path.Combine(_webRoot, rel));
        if (!full.StartsWith(_webRoot) || !File.Exists(full)) { Text(ctx, 404, "not found"); return; }
        var bytes = File.ReadAllBytes(full);
        ctx.Response.ContentType = mime; ctx.Response.StatusCode = 200;
        ctx.Response.OutputStream.Write(bytes); ctx.Response.Close();
    }
    /// <summary>
    /// Matches only by suffix. Anything other than .html, .js or .css is sent as
    /// application/octet-stream.
    /// </summary>
    private static string GuessMime(string p) => p.EndsWith(".html") ? "text/html; charset=utf-8" : p.EndsWith(".js") ? "application/javascript" : p.EndsWith(".css") ? "text/css" : "application/octet-stream";
    private static void Json(HttpListenerContext ctx, int code, string json) => Write(ctx, code, json, "application/json");
    private static void Text(HttpListenerContext ctx, int code, string txt) => Write(ctx, code, txt, "text/plain; charset=utf-8");
    /// <summary>
    /// Closing the response ends the exchange, so each request path must call exactly one of Json,
    /// Text or ServeFile.
    /// </summary>
    private static void Write(HttpListenerContext ctx, int code, string body, string mime)
    {
        var b = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = code; ctx.Response.ContentType = mime;
        ctx.Response.OutputStream.Write(b); ctx.Response.Close();
    }
}
