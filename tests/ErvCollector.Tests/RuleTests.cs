/*
 * Tests collector parts directly, without starting its process: request validation in
 * ControlServer, the write rules of Sampler, day handling in HistoryDb and error reporting in
 * InfluxLineWriter. S0 and S1 come from payloads one apart, so every field of the two records
 * differs.
 */
using System.Net;
using ErvCollector.Http;
using ErvCollector.Storage;
using ErvProtocol;

namespace ErvCollector.Tests;

public class RuleTests
{
    private static readonly StatusRecord S0 = StatusDecoder.Decode(ProtocolTests.Payload(0))!, S1 = StatusDecoder.Decode(ProtocolTests.Payload(1))!;
    /// <summary>
    /// A new temporary folder per call keeps each test's database apart.
    /// </summary>
    private static string TempDb() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "h.db");

    [Fact]
    public async Task ControlServer_answers_400_to_bad_requests()
    {
        int port = ProtocolTests.FreePort();
        new ControlServer($"http://127.0.0.1:{port}/", "t", ["S"], new SiteHub(), new HistoryDb(TempDb())).Start();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        http.DefaultRequestHeaders.Add("X-Auth-Token", "t");
        // Each body is refused with 400 despite the right token: an unknown action, a site outside
        // the configured list, and text that is not JSON.
        foreach (var body in new[] { "{\"site\":\"S\",\"action\":\"fly\"}", "{\"site\":\"X\",\"action\":\"fan\",\"value\":1}", "not json" })
            Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("api/control", new StringContent(body))).StatusCode);
        foreach (var path in new[] { "api/history?site=X", "api/dates?site=X" })
            Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync(path)).StatusCode);
    }

    [Fact]
    public void Sampler_writes_first_change_and_periodic_and_skips_inside_the_interval()
    {
        var s = new Sampler(10); var t = DateTime.UtcNow;
        // Trace with a 10-second interval: S0 at 0 s is first, and S0 again at 5 s is skipped. S1
        // at 6 s is a change, and S1 unchanged at 16 s, exactly 10 s after the last write, is
        // periodic.
        var got = new[] { (S0, 0), (S0, 5), (S1, 6), (S1, 16) }.Select(x => (s.ShouldWrite(x.Item1, t.AddSeconds(x.Item2), out var why), why)).ToArray();
        Assert.Equal([(true, "first"), (false, "skip"), (true, "change"), (true, "periodic")], got);
    }

    [Fact]
    public void HistoryDb_keeps_days_apart_and_lists_a_date_once()
    {
        using var db = new HistoryDb(TempDb());
        db.Insert("S", S0); db.Insert("S", S1);
        // Both inserts land today, so yesterday gives an empty JSON array and today's date is
        // listed once.
        Assert.Equal("[]", db.LoadDayJson("S", DateTime.Now.AddDays(-1)));
        Assert.Equal($"[\"{DateTime.Now:yyyy-MM-dd}\"]", db.LoadDatesJson("S"));
    }

    [Fact]
    public async Task InfluxLineWriter_reports_a_refused_write_with_status_and_body()
    {
        int port = ProtocolTests.FreePort();
        var l = new HttpListener(); l.Prefixes.Add($"http://127.0.0.1:{port}/"); l.Start();
        // Answers a single request with 400 and a short body.
        _ = Task.Run(async () => { var c = await l.GetContextAsync(); c.Response.StatusCode = 400; c.Response.OutputStream.Write("bad line 1"u8); c.Response.Close(); });
        using var w = new InfluxLineWriter($"http://127.0.0.1:{port}", "o", "b", "t");
        string? err = null; w.OnError += m => err = m;
        // The test expects WriteAsync to return normally and to report the refusal through OnError
        // with the status code and the response body.
        await w.WriteAsync("S", S0, DateTime.UtcNow);
        l.Stop();
        Assert.Equal("Influx write HTTP 400: bad line 1", err);
    }
}
