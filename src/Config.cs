/*
 * Holds the settings read from appsettings.json: the InfluxDB target, the HTTP prefix and token,
 * the sampling interval, and the sites, each bound to a TCP port. Load deserializes with
 * case-insensitive property names, and any key missing from the JSON keeps the default set here.
 */
using System.Text.Json;

namespace ErvCollector;

/// <summary>appsettings.json 역직렬화 모델.</summary>
internal sealed class Config
{
    public InfluxConfig Influx { get; set; } = new();
    public HttpConfig Http { get; set; } = new();
    public int SampleIntervalSeconds { get; set; } = 10;
    public List<SiteConfig> Sites { get; set; } = new();

    public static Config Load(string path)
    {
        var json = File.ReadAllText(path);
        var opt = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // A JSON document that is literally null deserializes to null, which is turned into an
        // exception.
        return JsonSerializer.Deserialize<Config>(json, opt)
               ?? throw new InvalidOperationException("appsettings.json 파싱 실패");
    }
}

internal sealed class InfluxConfig
{
    public string Url { get; set; } = "http://127.0.0.1:8086";
    public string Org { get; set; } = "selnomex";
    public string Bucket { get; set; } = "erv";
    public string Token { get; set; } = "";
}

internal sealed class HttpConfig
{
    public string Prefix { get; set; } = "http://+:8080/";
    public string Token { get; set; } = "";
}

internal sealed class SiteConfig
{
    public string Name { get; set; } = "";
    public int Port { get; set; }
}
