// Stand-in for an ERV unit (a plain device stand-in, not a rebuilt unit). Connects to one site's port, sends a
// STATUS every second from its own state with drifting sensor values, prints every frame it receives, and
// applies power, run mode and fan level from those commands. Ends when the collector closes the connection.
using System.Net.Sockets;
using ErvProtocol;

if (args.Length < 2) { Console.WriteLine("usage: ErvUnit <host> <port>"); return; }
using var client = new TcpClient(args[0], int.Parse(args[1]));
var stream = client.GetStream();
Console.WriteLine($"connected to {args[0]}:{args[1]}");
int power = 1, runMode = 1, fan = 1;

var parser = new FrameParser();
parser.OnError += m => Console.WriteLine("ERR " + m);
parser.OnFrame += (cmd, p) =>
{
    Console.WriteLine($"recv cmd=0x{cmd:X2} payload={Convert.ToHexString(p)}");
    int v = p.Length >= 2 ? p[0] << 8 | p[1] : 0;
    if (cmd == Commands.Power) power = v; else if (cmd == Commands.RunMode) runMode = v; else if (cmd == Commands.Fan) fan = v;
};

var reading = Task.Run(async () =>
{
    var buf = new byte[1024]; int n;
    try { while ((n = await stream.ReadAsync(buf)) > 0) parser.Feed(buf.AsSpan(0, n)); } catch (IOException) { }
});
for (int t = 0; !reading.IsCompleted; t++)
{
    try { stream.Write(Frame.Build(Commands.Status, Status(t))); } catch (IOException) { break; }
    await Task.WhenAny(reading, Task.Delay(1000));
}
Console.WriteLine("connection closed");

// Lays the STATUS payload out in the order StatusDecoder reads it.
byte[] Status(int t)
{
    var p = new List<byte>();
    void B(int v) => p.Add((byte)v);
    void W(int v) { p.Add((byte)(v >> 8)); p.Add((byte)v); }
    int Drift(int mid, int span, int room) => mid + (int)(span * Math.Sin((t + 7 * room) / 10.0));
    B(power); B(runMode); B(1); B(fan); B(0); B(0); B(1); W(15); W(30); W(150); W(800); W(0); B(0); W(0);
    for (int r = 0; r < 4; r++)
    {
        B(3); W(Drift(20, 10, r)); W(Drift(35, 15, r)); W(Drift(200, 100, r)); W(Drift(700, 300, r));
        B(1); B(50); B(Drift(50, 30, r)); B(fan * 30); B(Drift(24, 2, r)); B(Drift(45, 10, r));
    }
    for (int i = 0; i < 9; i++) { B(30 + 5 * i); B(30 + 5 * i); }
    for (int i = 0; i < 3; i++) { W(5); W(10); W(50); W(100); }
    for (int i = 0; i < 3; i++) foreach (int level1 in new[] { 600, 15, 30, 150 }) for (int l = 1; l <= 4; l++) W(level1 * l);
    return p.ToArray();
}
