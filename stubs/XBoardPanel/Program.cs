// Stand-in for the XBoard panel, run by hand or by tests as a process:
//   XBoardPanel [--port N] [--seed FILE] [--updates DIR] [--token-ttl SECONDS]
// Port 0 (the default) picks a free port. The first line printed is the base URL (the client's
// API base); the "mail" with login and reset codes and the quality events follow on the console.
using XBoardPanel;

int port = 0, ttl = 86400;
string seed = Path.Combine(AppContext.BaseDirectory, "seed.sample.json");
string? updates = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--seed": seed = args[i + 1]; break;
        case "--updates": updates = Path.GetFullPath(args[i + 1]); break;
        case "--token-ttl": ttl = int.Parse(args[i + 1]); break;
        default: Console.Error.WriteLine("unknown option " + args[i]); return 1;
    }
}
using var server = new PanelServer(PanelSeed.Load(seed), Console.Out, updates, TimeSpan.FromSeconds(ttl));
Console.WriteLine(server.Start(port));
Thread.Sleep(Timeout.Infinite);
return 0;
