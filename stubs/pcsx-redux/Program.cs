/*
 * Stand-in for the PCSX-Redux emulator's web server with crash_dlg.lua loaded (the emulator can't
 * run here). It answers GET /api/v1/lua/crash?op=... on 127.0.0.1 (--port, default 8080) with the
 * script's semicolon-separated key=value replies, and holds a plain game state: lives, masks and
 * wumpa counters, whether the disc is loaded and Crash is in a level, and the held pad buttons.
 * --no-script answers 404 (script not loaded) and --no-disc starts with no game in memory.
 */
var port = 8080;
var scriptLoaded = !args.Contains("--no-script");
var loaded = !args.Contains("--no-disc");
var index = Array.IndexOf(args, "--port");
if (index >= 0 && index < args.Length - 1) port = int.Parse(args[index + 1]);

var sync = new object();
var counters = new Dictionary<string, int> { ["lives"] = 4, ["masks"] = 0, ["wumpa"] = 0 };
var checkpoint = new Dictionary<string, int>(counters);
var inLevel = loaded;
var held = new HashSet<string>();
string[] buttons = ["LEFT", "RIGHT", "UP", "DOWN", "CROSS", "SQUARE", "CIRCLE", "TRIANGLE", "START", "SELECT"];

var builder = WebApplication.CreateBuilder(Array.Empty<string>());
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.MapGet("/api/v1/lua/crash", (HttpRequest request) =>
{
    if (!scriptLoaded) return Results.NotFound();
    lock (sync) return Results.Text(Answer(request.Query));
});

Console.WriteLine($"[PCSX-Redux stand-in] 127.0.0.1:{port}");
app.Run();

string Answer(IQueryCollection query)
{
    var op = query["op"].ToString();
    if (op == "state")
        return $"ok=1;loaded={(loaded ? 1 : 0)};in_level={(inLevel ? 1 : 0)};lives={counters["lives"]};masks={counters["masks"]};wumpa={counters["wumpa"]}";
    if (!loaded) return "ok=0;error=not_loaded";
    switch (op)
    {
        case "lives" or "wumpa":
            if (!inLevel) return "ok=0;error=not_in_level";
            var before = counters[op];
            int value;
            if (query.ContainsKey("set"))
            {
                if (!int.TryParse(query["set"], out value)) return "ok=0;error=invalid_value";
            }
            else if (query.ContainsKey("delta"))
            {
                if (!int.TryParse(query["delta"], out var delta)) return "ok=0;error=invalid_value";
                value = before + delta;
            }
            else return "ok=0;error=missing_value";
            // The game keeps both counters between 0 and 99.
            counters[op] = Math.Clamp(value, 0, 99);
            return $"ok=1;before={before};value={counters[op]}";
        case "pad-press" or "pad-release":
            var button = query["button"].ToString();
            if (!buttons.Contains(button)) return "ok=0;error=unknown_button";
            if (op == "pad-release") held.Remove(button);
            else
            {
                held.Add(button);
                // At the title screen a press starts the level again.
                if (!inLevel) { inLevel = true; checkpoint = new Dictionary<string, int>(counters); }
            }
            return $"ok=1;held={string.Join(',', held)}";
        case "reset":
            // The console restarts to the title screen and the map's return point is lost.
            inLevel = false;
            held.Clear();
            checkpoint.Clear();
            return "ok=1";
        case "restore":
            if (checkpoint.Count == 0) return "ok=0;error=no_checkpoint";
            foreach (var (name, count) in checkpoint) counters[name] = count;
            inLevel = true;
            return "ok=1";
        default:
            return "ok=0;error=unknown_op";
    }
}
