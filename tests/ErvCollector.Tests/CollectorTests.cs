/*
 * Runs the built collector end to end in its own process and checks it from outside. It is checked
 * over HTTP (latest status, history, control and the dashboard), through a TCP socket acting as
 * site A's unit, through a recording Influx listener and through its captured console output. One
 * RunningCollector is shared by every test in the class, and the two STATUS frames are sent once
 * in its constructor, so each test polls with Until for its own result instead of relying on test
 * order. Payload seeds 1 and 50 give the two frames different values (Power 1 and Power 50), which
 * lets a test tell which frame a result came from.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ErvProtocol;

namespace ErvCollector.Tests;

/// <summary>Runs the built collector as its own process with three sites and an Influx endpoint of the test's own,
/// and sends two STATUS frames to site A as its unit. Site C's port is the Influx listener's, so it cannot be bound.</summary>
public sealed class RunningCollector : IDisposable
{
    public const string Token = "ctl-token", InfluxToken = "influx-token";
    /// <summary>
    /// Each site name is a letter plus eight hex characters of a new GUID, so the names differ on
    /// every run.
    /// </summary>
    public readonly string A = "A" + Guid.NewGuid().ToString("N")[..8], B = "B" + Guid.NewGuid().ToString("N")[..8], C = "C" + Guid.NewGuid().ToString("N")[..8];
    public readonly byte[] First = ProtocolTests.Payload(1), Second = ProtocolTests.Payload(50);
    public readonly ConcurrentQueue<string> Output = new();
    /// <summary>
    /// One entry per request the Influx listener receives, in arrival order: query string,
    /// Authorization header and body.
    /// </summary>
    public readonly ConcurrentQueue<(string Query, string? Auth, string Body)> Writes = new();
    public readonly HttpClient Http;
    public readonly TcpClient Unit;
    private readonly HttpListener _influx = new();
    private readonly Process _proc;

    public RunningCollector()
    {
        // Four ports, each picked by briefly binding port 0; site C gets no port of its own.
        int influx = ProtocolTests.FreePort(), http = ProtocolTests.FreePort(), portA = ProtocolTests.FreePort(), portB = ProtocolTests.FreePort();
        _influx.Prefixes.Add($"http://127.0.0.1:{influx}/");
        _influx.Start();
        // Accepts requests on any path for the fixture's whole life and answers each with 204 and
        // no body, so every collector write counts as accepted; the request is queued before the
        // reply is sent.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var c = await _influx.GetContextAsync();
                Writes.Enqueue((c.Request.Url!.Query, c.Request.Headers["Authorization"], new StreamReader(c.Request.InputStream).ReadToEnd()));
                c.Response.StatusCode = 204; c.Response.Close();
            }
        });
        // RunMode 2 with AutoState 1, SubMode 5 (sleep + recover) in the frame that history keeps.
        First[1] = 2; First[2] = 1; First[4] = 5;
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The config goes into a fresh temporary folder that becomes the process's working
        // directory; the Influx URL has no trailing slash, while the HTTP prefix has one.
        File.WriteAllText(Path.Combine(dir, "appsettings.json"), JsonSerializer.Serialize(new
        {
            Influx = new { Url = $"http://127.0.0.1:{influx}", Org = "o", Bucket = "b", Token = InfluxToken },
            Http = new { Prefix = $"http://127.0.0.1:{http}/", Token },
            Sites = new[] { new { Name = A, Port = portA }, new { Name = B, Port = portB }, new { Name = C, Port = influx } }
        }));
        // Starts ErvCollector.dll from the test's output folder through the dotnet host, with
        // standard output redirected.
        _proc = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ErvCollector.dll")) { WorkingDirectory = dir, RedirectStandardOutput = true })!;
        _proc.OutputDataReceived += (_, e) => { if (e.Data != null) Output.Enqueue(e.Data); };
        // Without this call OutputDataReceived never fires, and Output would stay empty for
        // Start_logs_a_site_port_that_cannot_be_bound.
        _proc.BeginOutputReadLine();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{http}/"), Timeout = TimeSpan.FromSeconds(10) };
        TcpClient? unit = null;
        // Retries the connection every 100 ms until the collector listens on site A's port. Wait
        // blocks because a constructor cannot await, and after 30 seconds the TimeoutException
        // surfaces wrapped in an AggregateException.
        Until(async () => { try { unit = new TcpClient("127.0.0.1", portA); } catch (SocketException) { } return unit != null; }).Wait();
        Unit = unit!;
        // Both frames go out in one write, so the collector has to split them; Second arrives last
        // and is what the latest view should end on.
        Unit.GetStream().Write([.. Frame.Build(Commands.Status, First), .. Frame.Build(Commands.Status, Second)]);
    }

    /// <summary>Polls until cond holds, for at most 30 seconds.</summary>
    public static async Task Until(Func<Task<bool>> cond)
    {
        // The condition is checked at once, then again after each 100 ms pause.
        for (var sw = Stopwatch.StartNew(); sw.Elapsed < TimeSpan.FromSeconds(30); await Task.Delay(100))
            if (await cond()) return;
        throw new TimeoutException();
    }

    public async Task<JsonElement> Get(string path) => JsonDocument.Parse(await Http.GetStringAsync(path)).RootElement;

    /// <summary>
    /// Kill(true) ends the whole process tree before the unit socket and the Influx listener are
    /// closed.
    /// </summary>
    public void Dispose() { _proc.Kill(true); _proc.WaitForExit(10000); Unit.Dispose(); _influx.Stop(); }
}

public class CollectorTests(RunningCollector c) : IClassFixture<RunningCollector>
{
    /// <summary>
    /// Flattens every JSON number in document order, depth first through arrays and object
    /// properties; strings, booleans and null add nothing. For {"a":1,"b":[2,{"c":3}],"on":true} it
    /// gives [1, 2, 3], so one comparison checks both the values and their order.
    /// </summary>
    private static int[] Nums(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Number => [e.GetInt32()],
        JsonValueKind.Array => e.EnumerateArray().SelectMany(Nums).ToArray(),
        JsonValueKind.Object => e.EnumerateObject().SelectMany(p => Nums(p.Value)).ToArray(),
        _ => []
    };

    /// <summary>
    /// Damper bits are expected as the numbers 0 or 1, because Nums would drop JSON booleans.
    /// </summary>
    private static int Bit(bool b) => b ? 1 : 0;

    [Fact]
    public async Task Latest_shows_the_last_status_of_a_connected_site()
    {
        var s = StatusDecoder.Decode(c.Second)!;
        JsonElement site = default;
        // Waits until A's g object carries Second's power, 50, rather than First's power, 1.
        await RunningCollector.Until(async () => (site = (await c.Get("api/latest")).GetProperty(c.A)).GetProperty("g") is { ValueKind: JsonValueKind.Object } g && g.GetProperty("power").GetInt32() == s.Power);
        Assert.True(site.GetProperty("online").GetBoolean());
        // The list holds 140 numbers: 14 globals; 12 per room, with the damper split into SA and
        // EA bits; 9 VSP pairs; 4 per hysteresis preset; and 16 thresholds per preset in CO2,
        // PM2.5, PM10, VOC order. The boolean online adds nothing to Nums(site), so any other
        // number in A's entry would fail the check.
        int[] expected = [s.Power, s.RunMode, s.AutoState, s.FanMode, s.SubMode, s.Hood, s.HystPreset, s.HystPm25, s.HystPm10, s.HystVoc, s.HystCo2, s.ErrorCode, s.Reset, s.ReserveRemainSec,
            .. s.Rooms.SelectMany(r => new[] { Bit(r.DamperSa), Bit(r.DamperEa), r.Pm25, r.Pm10, r.Voc, r.Co2, r.AirQuality, r.LedDim, r.LoadScore, r.FinalVolume, r.Temp, r.Humi }),
            .. s.Vsp.SelectMany(v => new[] { v.Sa, v.Ea }), .. s.HystTable.SelectMany(h => new[] { h.Pm25, h.Pm10, h.Voc, h.Co2 }),
            .. s.ThrTable.SelectMany(t => t.Co2.Concat(t.Pm25).Concat(t.Pm10).Concat(t.Voc))];
        Assert.Equal(expected, Nums(site));
        var b = (await c.Get("api/latest")).GetProperty(c.B);
        // Site B has a bound port but no unit connected, so it is offline with a null g.
        Assert.Equal((false, JsonValueKind.Null), (b.GetProperty("online").GetBoolean(), b.GetProperty("g").ValueKind));
    }

    [Fact]
    public async Task History_lists_today_and_returns_the_stored_sample()
    {
        // The date is built from local time and is expected among the dates api/dates lists.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        await RunningCollector.Until(async () => (await c.Get($"api/dates?site={c.A}")).EnumerateArray().Any(d => d.GetString() == today));
        var rows = await c.Get($"api/history?site={c.A}&date={today}");
        var s = StatusDecoder.Decode(c.First)!;
        Assert.Equal(4, rows[0].GetProperty("rooms").GetArrayLength());
        // First's row starts with RunMode 2 and AutoState 1 as set in the constructor. SubMode 5
        // follows as sleep 1, cook 0, recover 1, then the hysteresis preset; Hood has no place in
        // the row. Each room follows as SA, EA, CO2, PM2.5, PM10, VOC, temperature, humidity, LED
        // dim and load score. Room 1's damper byte is 21, binary 10101, which gives SA 1 and EA 0.
        int[] expected = [s.Power, 2, 1, s.FanMode, 1, 0, 1, s.HystPreset,
            .. s.Rooms.SelectMany(r => new[] { Bit(r.DamperSa), Bit(r.DamperEa), r.Co2, r.Pm25, r.Pm10, r.Voc, r.Temp, r.Humi, r.LedDim, r.LoadScore })];
        Assert.Equal(expected, Nums(rows[0]));
    }

    [Fact]
    public async Task Influx_gets_the_status_as_line_protocol()
    {
        var s = StatusDecoder.Decode(c.Second)!;
        // Picks the write made for Second by its power field, 50; the write for First, with power
        // 1, may also be queued.
        bool OfSecond((string, string?, string Body) w) => w.Body.Contains($" power={s.Power}i,");
        await RunningCollector.Until(async () => c.Writes.Any(OfSecond));
        var (query, auth, body) = c.Writes.First(OfSecond);
        Assert.Contains("org=o&bucket=b&precision=ns", query);
        Assert.Equal("Token " + RunningCollector.InfluxToken, auth);
        var lines = body.TrimEnd('\n').Split('\n');
        // Expects one global line, four room lines, nine VSP lines and three hysteresis lines.
        Assert.Equal([1, 4, 9, 3], new[] { "erv_global,", "erv_room,", "erv_vsp,", "erv_hyst," }.Select(m => lines.Count(l => l.StartsWith(m))));
        // Every line ends in the same timestamp.
        Assert.Single(lines.Select(l => l.Split(' ')[^1]).Distinct());
        Assert.StartsWith($"erv_global,site={c.A} power={s.Power}i,run_mode={s.RunMode}i,", lines[0]);
        // Room tags count from 1, so room=4 is Rooms[3].
        Assert.Contains($"erv_room,site={c.A},room=4 damper={s.Rooms[3].Damper}i,pm25={s.Rooms[3].Pm25}i,", body);
        // The space before the timestamp shows that ea is the last field of a VSP line.
        Assert.Contains($"erv_vsp,site={c.A},vsp={VspInfo.Keys[8]} sa={s.Vsp[8].Sa}i,ea={s.Vsp[8].Ea}i ", body);
        // HystTable index 2 is tagged turbo.
        Assert.Contains($"erv_hyst,site={c.A},preset=turbo pm25={s.HystTable[2].Pm25}i,pm10={s.HystTable[2].Pm10}i,voc={s.HystTable[2].Voc}i,co2={s.HystTable[2].Co2}i ", body);
    }

    [Fact]
    public async Task Control_reaches_the_unit_only_with_the_token_and_a_connection()
    {
        async Task<HttpStatusCode> Post(string site, string token)
        {
            // Each request asks for fan level 2 at the given site; any success must answer exactly
            // {"ok":true}.
            var req = new HttpRequestMessage(HttpMethod.Post, "api/control") { Content = new StringContent($"{{\"site\":\"{site}\",\"action\":\"fan\",\"value\":2}}") };
            req.Headers.Add("X-Auth-Token", token);
            var resp = await c.Http.SendAsync(req);
            if (resp.IsSuccessStatusCode) Assert.Equal("{\"ok\":true}", await resp.Content.ReadAsStringAsync());
            return resp.StatusCode;
        }
        Assert.Equal(HttpStatusCode.OK, await Post(c.A, RunningCollector.Token));
        var expected = CtrlFrame.Fan(2); var got = new byte[expected.Length];
        c.Unit.GetStream().ReadTimeout = 10000;
        // Blocks for up to 10 seconds until all seven bytes AA 03 00 02 00 02 07 arrive; the
        // checksum 07 is 03 + 00 + 02 + 00 + 02.
        c.Unit.GetStream().ReadExactly(got);
        Assert.Equal(expected, got);
        Assert.Equal(HttpStatusCode.Unauthorized, await Post(c.A, "wrong"));
        // Site B is known and the token is right, but no unit is connected.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, await Post(c.B, RunningCollector.Token));
    }

    [Fact]
    public Task Start_logs_a_site_port_that_cannot_be_bound() => RunningCollector.Until(() => Task.FromResult(c.Output.Any(l => l.Contains($"ERR [{c.C}]"))));

    [Fact]
    public async Task Dashboard_page_is_served()
    {
        var resp = await c.Http.GetAsync("");
        Assert.Equal("text/html", resp.Content.Headers.ContentType?.MediaType);
        // The page must at least reference the control endpoint.
        Assert.Contains("/api/control", await resp.Content.ReadAsStringAsync());
    }
}
