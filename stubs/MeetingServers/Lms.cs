// Stand-in for LM Studio's lms command: the installed lms.exe is a script that runs this program,
// which asks the stand-in server for the models it lists and loads.
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace MeetingServers;

public static class Lms
{
    /// <summary>Writes <c>DIR/.lmstudio/bin/lms.exe</c>, where Scribe.Core looks for the tool, and returns its path.</summary>
    public static string Install(string home, Uri server)
    {
        var bin = Path.Combine(home, ".lmstudio", "bin");
        Directory.CreateDirectory(bin);
        var path = Path.Combine(bin, "lms.exe");
        var self = typeof(Lms).Assembly.Location;
        File.WriteAllText(path, $"#!/bin/sh\nexec dotnet \"{self}\" lms {server} \"$@\"\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>One lms command: <c>ls</c>, <c>ps</c>, <c>load</c>, <c>unload</c>, <c>server start</c>.</summary>
    public static async Task<int> RunAsync(string server, string[] args)
    {
        using var http = new HttpClient { BaseAddress = new Uri(server) };
        var command = args.FirstOrDefault() ?? "";
        var body = new JsonObject { ["args"] = new JsonArray(args.Skip(1).Select(a => (JsonNode)a).ToArray()) };
        try
        {
            using var response = await http.PostAsJsonAsync("/lms/" + command, body);
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                Console.Error.WriteLine(text);
                return 1;
            }

            Console.WriteLine(text);
            return 0;
        }
        catch (HttpRequestException e)
        {
            Console.Error.WriteLine("LM Studio is not running: " + e.Message);
            return 1;
        }
    }
}
