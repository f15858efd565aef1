// Stand-in for the Scribe server, Ollama and LM Studio (none can be had here): starts the loopback
// server, or runs as the lms command against a running one.
//   MeetingServers [--port N] [--key KEY] [--lms-home DIR]   serve until Enter or end of input
//   MeetingServers lms URL ARGS...                            what the installed lms.exe runs
using MeetingServers;

if (args.Length > 1 && args[0] == "lms")
{
    return await Lms.RunAsync(args[1], args[2..]);
}

var port = 0;
var key = "scribe-stand-in";
string? lmsHome = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--key": key = args[i + 1]; break;
        case "--lms-home": lmsHome = args[i + 1]; break;
        default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
    }
}

using var server = new MeetingServer(key, port);
server.Start();
Console.WriteLine($"Scribe server, Ollama and LM Studio stand-in on {server.Url} (key {key})");
if (lmsHome is not null)
{
    Console.WriteLine("lms stand-in: " + Lms.Install(lmsHome, server.Url));
}

Console.ReadLine();
return 0;
