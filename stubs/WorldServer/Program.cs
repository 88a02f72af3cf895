// Stand-in for a world server: the console entry point. Reads the settings, loads world.collision
// and runs WorldServerHost at the simulation's tick rate until Ctrl+C.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GameCore;
using WorldServer;

int port = 9050;
// The account service stand-in's default secret, so the two agree out of the box; --secret "" takes bare names.
string secret = Environment.GetEnvironmentVariable("GAME_TICKET_SECRET") ?? "dev-secret";
string contentPath = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--secret": secret = args[i + 1]; break;
        case "--content": contentPath = args[i + 1]; break;
        default: Console.Error.WriteLine($"Unknown setting {args[i]}"); return 2;
    }
}
contentPath ??= DefaultContentPath();

var host = new WorldServerHost(secret, WorldServerHost.LoadContent(contentPath));
if (!host.Start(port))
{
    Console.Error.WriteLine($"Could not listen on 127.0.0.1:{port}");
    return 1;
}
Console.WriteLine($"World server stand-in on 127.0.0.1:{host.Port}; "
    + (string.IsNullOrEmpty(secret) ? "bare names (no secret)" : "tickets required")
    + $"; content {(File.Exists(contentPath) ? contentPath : "empty")} (hash {host.ContentHash:x16}). Ctrl+C stops it.");

bool running = true;
Console.CancelKeyPress += (sender, e) => { e.Cancel = true; running = false; };
var clock = Stopwatch.StartNew();
double last = 0d, accumulator = 0d;
while (running)
{
    host.PollEvents();
    double now = clock.Elapsed.TotalSeconds;
    accumulator = Math.Min(accumulator + now - last, SimConstants.MaxCatchUpSeconds);
    last = now;
    while (accumulator >= SimConstants.TickDelta)
    {
        host.Tick();
        accumulator -= SimConstants.TickDelta;
    }
    Thread.Sleep(1);
}
host.Stop();
return 0;

// The client's shipped world.collision, found from the folder that holds Game.sln.
static string DefaultContentPath()
{
    foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
    {
        for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "Game.sln")))
                return Path.Combine(dir.FullName, "001_GameClient", "Assets", "StreamingAssets", "world.collision");
        }
    }
    return null;
}
