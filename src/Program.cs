/*
 * Runs the collector. It loads the config, wires up the InfluxDB writer, SiteHub and SQLite
 * history store, starts the HTTP control server, and then opens one TCP listener per configured
 * site. Each accepted connection gets its own FrameParser and Sampler. STATUS frames are decoded
 * and pushed to the hub, snapshotted into history about every five seconds, and sent to InfluxDB
 * when the Sampler allows. The hub is given the connection's stream while it is open and told to
 * remove it when the connection ends.
 */
using ErvCollector.Http;
using ErvCollector.Storage;
using ErvProtocol;
using System.Net;
using System.Net.Sockets;

namespace ErvCollector;

internal static class Program
{
    /// <summary>
    /// Assigned once in Main before any listener starts; every connection handler reads them from
    /// here.
    /// </summary>
    private static Config _cfg = null!;
    private static InfluxLineWriter _influx = null!;
    private static SiteHub _hub = null!;
    private static HistoryDb _history = null!;

    private static async Task Main()
    {
        _cfg = Config.Load("appsettings.json");
        _influx = new InfluxLineWriter(_cfg.Influx.Url, _cfg.Influx.Org, _cfg.Influx.Bucket, _cfg.Influx.Token);
        _influx.OnError += LogErr;
        _hub = new SiteHub();
        _hub.Log += LogErr;
        _history = new HistoryDb(Path.Combine(AppContext.BaseDirectory, "erv_history.db"));

        Log($"ErvCollector 시작. Influx={_cfg.Influx.Url} bucket={_cfg.Influx.Bucket} 샘플주기={_cfg.SampleIntervalSeconds}s");

        // HTTP 서버 (장비 TCP 수신보다 먼저)
        var http = new ControlServer(_cfg.Http.Prefix, _cfg.Http.Token, _cfg.Sites.Select(s => s.Name), _hub, _history);
        http.Log += Log;
        // A failed HTTP start is only logged, so device collection still goes ahead without the
        // dashboard.
        try { http.Start(); Log($"  HTTP 대시보드/제어 ← {_cfg.Http.Prefix}"); }
        catch (Exception ex) { LogErr($"HTTP 서버 시작 실패: {ex.Message}"); }

        var tasks = new List<Task>();
        foreach (var site in _cfg.Sites)
        {
            Log($"  현장 '{site.Name}' ← TCP 포트 {site.Port} 대기");
            tasks.Add(ListenSiteAsync(site));
        }

        // Each listener loops forever unless its port fails to bind. With zero sites, or if every
        // bind fails, WhenAll completes and the process exits.
        await Task.WhenAll(tasks);
    }

    private static async Task ListenSiteAsync(SiteConfig site)
    {
        var listener = new TcpListener(IPAddress.Any, site.Port);
        try { listener.Start(); }
        catch (Exception ex) { LogErr($"[{site.Name}] TCP 포트 {site.Port} 수신 시작 실패: {ex.Message}"); return; }

        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception ex) { LogErr($"[{site.Name}] accept 오류: {ex.Message}"); await Task.Delay(500); continue; }

            // Not awaited, so the next accept starts at once. HandleClientAsync catches its own
            // receive errors.
            _ = HandleClientAsync(site, client);   // 연결마다 비동기 처리
        }
    }

    private static async Task HandleClientAsync(SiteConfig site, TcpClient client)
    {
        var remote = client.Client.RemoteEndPoint?.ToString() ?? "?";
        Log($"[{site.Name}] 연결됨 ({remote})");

        var parser = new FrameParser();
        var sampler = new Sampler(_cfg.SampleIntervalSeconds);
        // MinValue makes the first decoded STATUS on each connection go straight into history.
        DateTime lastHist = DateTime.MinValue;
        parser.OnError += m => LogErr($"[{site.Name}] {m}");

        parser.OnFrame += (cmd, payload) =>
        {
            if (cmd != Commands.Status) return;   // 0x81: 주기 STATUS 만

            var s = StatusDecoder.Decode(payload);
            if (s is null) { LogErr($"[{site.Name}] STATUS 길이부족 ({payload.Length})"); return; }

            _hub.SetStatus(site.Name, s);

            // ~5초 이력 스냅샷 (대시보드 그래프용)
            var nowHist = DateTime.UtcNow;
            // The timer is per connection, so a reconnect stores a snapshot immediately.
            if ((nowHist - lastHist).TotalSeconds >= 5)
            {
                lastHist = nowHist;
                try { _history.Insert(site.Name, s); }
                catch (Exception ex) { LogErr($"[{site.Name}] 이력저장: {ex.Message}"); }
            }

            // why is filled by the Sampler, and only the "change" reason is logged below.
            if (sampler.ShouldWrite(s, nowHist, out var why))
                _ = _influx.WriteAsync(site.Name, s, nowHist);   // fire & forget

            if (why == "change")
                Log($"[{site.Name}] 상태변화 기록 (mode={s.RunMode} fan={s.FanMode} err=0x{s.ErrorCode:X4})");
        };

        NetworkStream? stream = null;
        try
        {
            using (client)
            using (stream = client.GetStream())
            {
                // Registered before the read loop, so the hub holds the stream for as long as
                // frames can arrive.
                _hub.SetSocket(site.Name, stream);
                var buf = new byte[1024];
                int n;
                // ReadAsync returns 0 when the device closes, which ends the loop. Chunks of any
                // size are fed in arrival order, and the parser handles framing.
                while ((n = await stream.ReadAsync(buf)) > 0)
                    parser.Feed(buf.AsSpan(0, n));
            }
        }
        catch (Exception ex) { LogErr($"[{site.Name}] 수신 오류: {ex.Message}"); }
        finally
        {
            // stream is still null only if GetStream threw, and in that case nothing was
            // registered.
            if (stream != null) _hub.RemoveSocket(site.Name, stream);
            Log($"[{site.Name}] 연결 종료 ({remote})");
        }
    }

    private static void Log(string m) => Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {m}");
    private static void LogErr(string m) => Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ERR {m}");
}
