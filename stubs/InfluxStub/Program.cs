// Stand-in for the InfluxDB 2 write endpoint. Serves only POST /api/v2/write?org=..&bucket=..&precision=ns:
// checks the token and each line's syntax, appends accepted lines to <bucket>.lp in the working folder.
// Arguments: [url] [token]; the token defaults to the one in src/appsettings.json.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

var url = args.Length > 0 ? args[0] : "http://127.0.0.1:8086/";
var token = args.Length > 1 ? args[1] : "dev-influx-token";
// measurement[,tag=value...] field=value[,field=value...] [timestamp]
var lineProtocol = new Regex(@"^[^ ,=]+(,[^ ,=]+=[^ ,=]+)* [^ ,=]+=[^ ,=]+(,[^ ,=]+=[^ ,=]+)*( -?\d+)?$");
var listener = new HttpListener();
listener.Prefixes.Add(url.EndsWith('/') ? url : url + "/");
listener.Start();
Console.WriteLine($"InfluxDB write stand-in on {url}");

while (true)
{
    var ctx = await listener.GetContextAsync();
    var (code, msg) = Write(ctx.Request);
    if (code != 204) Console.WriteLine($"{code} {msg}");
    ctx.Response.StatusCode = code;
    ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(msg));
    ctx.Response.Close();
}

(int, string) Write(HttpListenerRequest req)
{
    if (req.HttpMethod != "POST" || req.Url!.AbsolutePath != "/api/v2/write") return (404, "not found");
    if (req.Headers["Authorization"] != "Token " + token) return (401, "unauthorized");
    var bucket = req.QueryString["bucket"];
    if (string.IsNullOrEmpty(req.QueryString["org"]) || string.IsNullOrEmpty(bucket) || req.QueryString["precision"] != "ns")
        return (400, "org, bucket and precision=ns are required");
    var lines = new StreamReader(req.InputStream).ReadToEnd().Split('\n');
    for (int i = 0; i < lines.Length; i++)
        if (lines[i].Length > 0 && !lineProtocol.IsMatch(lines[i])) return (400, $"line {i + 1} is not line protocol: {lines[i]}");
    var points = lines.Where(l => l.Length > 0).ToArray();
    File.AppendAllLines(bucket + ".lp", points);
    Console.WriteLine($"stored {points.Length} points in {bucket}.lp");
    return (204, "");
}
