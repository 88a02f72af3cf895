// Stand-in for a world server: the console entry point. Reads the settings, loads world.collision
// and the simulation's definitions, and runs WorldServerHost from the wall clock until Ctrl+C.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using WorldServer;

int port = 9050;
// The account service stand-in's default secret, so the two agree out of the box; --secret "" takes bare names.
string secret = Environment.GetEnvironmentVariable("GAME_TICKET_SECRET") ?? "dev-secret";
string contentPath = null, defsPath = null;
bool debugCommands = false;
var feedbackPoints = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--debug-commands": debugCommands = true; break;
        case "--port" when i + 1 < args.Length: port = int.Parse(args[++i]); break;
        case "--secret" when i + 1 < args.Length: secret = args[++i]; break;
        case "--content" when i + 1 < args.Length: contentPath = args[++i]; break;
        case "--defs" when i + 1 < args.Length: defsPath = args[++i]; break;
        case "--feedback-points" when i + 1 < args.Length && AddFeedbackPoints(args[i + 1], feedbackPoints): i++; break;
        default: Console.Error.WriteLine($"Unknown setting {args[i]}"); return 2;
    }
}
string root = ProjectRoot();
contentPath ??= root == null ? null : Path.Combine(root, "GameClient", "Assets", "StreamingAssets", "world.collision");
defsPath ??= root == null ? null : Path.Combine(root, "Content", "defs.server");

var host = new WorldServerHost(secret, WorldServerHost.LoadContent(contentPath), WorldServerHost.LoadDefs(defsPath), debugCommands, feedbackPoints);
if (!host.Start(port))
{
    Console.Error.WriteLine($"Could not listen on 127.0.0.1:{port}");
    return 1;
}
Console.WriteLine($"World server stand-in on 127.0.0.1:{host.Port}; "
    + (string.IsNullOrEmpty(secret) ? "bare names (no secret)" : "tickets required")
    + $"; content {(File.Exists(contentPath) ? contentPath : "empty")} (hash {host.ContentHash:x16})"
    + $"; definitions {(File.Exists(defsPath) ? defsPath : "none")}; debug commands {(debugCommands ? "on" : "off")}. Ctrl+C stops it.");
string dangling = host.ReportDanglingDefinitions();
if (dangling != null) Console.Error.WriteLine(dangling);

bool running = true;
Console.CancelKeyPress += (sender, e) => { e.Cancel = true; running = false; };
var clock = Stopwatch.StartNew();
double last = 0d;
while (running)
{
    host.PollEvents();
    double now = clock.Elapsed.TotalSeconds;
    host.Update(now - last);
    last = now;
    Thread.Sleep(1);
}
host.Stop();
return 0;

// NAME=N gives the player NAME N feedback points.
static bool AddFeedbackPoints(string setting, Dictionary<string, int> feedbackPoints)
{
    int split = setting.LastIndexOf('=');
    if (split <= 0 || !int.TryParse(setting.Substring(split + 1), out int points)) return false;
    feedbackPoints[setting.Substring(0, split)] = points;
    return true;
}

// The folder that holds Game.sln, where the shipped content is found.
static string ProjectRoot()
{
    foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
    {
        for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "Game.sln"))) return dir.FullName;
        }
    }
    return null;
}
