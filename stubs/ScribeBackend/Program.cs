// Stand-in for the capture app's product back end. Starts the loopback server:
//   dotnet run --project stubs/ScribeBackend -- --port 5190 --user you@example.test:secret
// --port (default 5190) or --urls picks the address; each --user adds a user who can sign in.

using ScribeBackend;

var url = "http://127.0.0.1:5190";
var users = new List<string>();

for (var i = 0; i < args.Length - 1; i++)
{
    switch (args[i])
    {
        case "--port":
            url = $"http://127.0.0.1:{args[++i]}";
            break;
        case "--urls":
            url = args[++i];
            break;
        case "--user":
            users.Add(args[++i]);
            break;
    }
}

await using var backend = await Backend.StartAsync(url);

foreach (var user in users)
{
    var parts = user.Split(':', 2);
    backend.State.AddUser(new System.Text.Json.Nodes.JsonObject { ["email"] = parts[0], ["password"] = parts.Length > 1 ? parts[1] : "password" });
}

Console.WriteLine($"Scribe back-end stand-in on {backend.Url}");
Console.WriteLine($"  deep link settings: backendurl={backend.Url}api/ authurl={backend.Url}auth/ agenticcaptureurl={backend.Url}agents/ frontendurl={backend.Url}");
Console.WriteLine($"  environment: SCRIBE_TRANSCRIPTION_URL={backend.Url.Replace("http", "ws")}v3/ws SCRIBE_INTERNET_CHECK_URL={backend.Url}ip SCRIBE_STORAGE_CHECK_URL={backend.Url}storage/");
await backend.WaitForShutdownAsync();
