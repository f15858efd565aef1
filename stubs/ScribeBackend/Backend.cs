// Stand-in back end: the loopback server. Paths mirror the clients in Scribe.Common: auth under
// /auth/, the web API under /api/, the agentic-capture API under /agents/, object storage under
// /storage/, the web app's pages at the root, the streaming-transcription socket at /v3/ws, and
// /stand-in/ for tests and scripts to seed users, flags and releases and to read what was sent.

using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace ScribeBackend;

public sealed partial class Backend : IAsyncDisposable
{
    private readonly WebApplication app;

    private Backend(WebApplication app) => this.app = app;

    public BackendState State { get; } = new();

    /// <summary>
    /// The server's address, ending with a slash.
    /// </summary>
    public string Url { get; private set; } = string.Empty;

    public static async Task<Backend> StartAsync(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();

        var backend = new Backend(builder.Build());
        backend.app.UseWebSockets();

        // While a script has the agentic-capture API refuse, its calls and bundle uploads get 503.
        backend.app.Use(async (context, next) =>
        {
            if (backend.State.IsAgenticCaptureRefused && (context.Request.Path.StartsWithSegments("/agents") || context.Request.Path.StartsWithSegments("/storage/bundles")))
            {
                backend.State.Add("refused_agentic_calls", new JsonObject { ["path"] = context.Request.Path.Value });
                context.Response.StatusCode = 503;
                return;
            }

            await next(context);
        });
        backend.MapAuthentication();
        backend.MapWebApi();
        backend.MapAgenticCapture();
        backend.MapStorage();
        backend.MapStandIn();
        backend.app.Map("/v3/ws", backend.TranscribeAsync);
        await backend.app.StartAsync();
        backend.Url = backend.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/') + "/";

        return backend;
    }

    public ValueTask DisposeAsync() => app.DisposeAsync();

    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    private static async Task<JsonObject> BodyAsync(HttpContext context)
    {
        var text = await new StreamReader(context.Request.Body).ReadToEndAsync();

        return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text)!.AsObject();
    }

    /// <summary>
    /// Keeps a handler that takes only the HttpContext from binding as a plain RequestDelegate,
    /// which would drop the IResult it returns.
    /// </summary>
    private static Delegate Open(Func<HttpContext, Task<IResult>> handler) => handler;

    private static IResult Json(JsonNode? node, int status = 200) => Results.Text(node?.ToJsonString() ?? "{}", "application/json", Encoding.UTF8, status);

    private static IResult Merge(JsonObject target, JsonObject changes)
    {
        foreach (var (name, value) in changes)
        {
            target[name] = value?.DeepClone();
        }

        return Json(target);
    }

    /// <summary>
    /// Runs the handler for the user of the request's access token, or answers 401.
    /// </summary>
    private Delegate Signed(Func<HttpContext, UserRecord, Task<IResult>> handler) => async (HttpContext context) =>
        State.UserOf(context.Request.Headers.Authorization.ToString().Replace("Bearer ", string.Empty)) is { } user
            ? await handler(context, user)
            : Json(new JsonObject { ["detail"] = "Authentication credentials were not provided or are invalid." }, 401);

    private IResult TokenPair(UserRecord user, bool isRefreshIncluded = true) =>
        Json(new JsonObject { ["access"] = State.Tokens.Issue(user), ["refresh"] = isRefreshIncluded ? State.IssueRefreshToken(user) : null });

    private void MapAuthentication()
    {
        async Task<IResult> Obtain(HttpContext context)
        {
            var body = await BodyAsync(context);
            var user = State.Users.Values.FirstOrDefault(i => i.Email == (string?)body["username"] && i.Password == (string?)body["password"]);

            return user == null ? Json(new JsonObject { ["detail"] = "No active account found with the given credentials" }, 401) : TokenPair(user);
        }

        async Task<IResult> Refresh(HttpContext context)
        {
            var body = await BodyAsync(context);

            // Refresh tokens rotate: the one sent is spent, and a new one comes back.
            return (string?)body["refresh"] is { } refresh && State.RefreshTokens.TryRemove(refresh, out var id) && State.Users.TryGetValue(id, out var user)
                ? TokenPair(user)
                : Json(new JsonObject { ["detail"] = "Token is invalid or expired" }, 401);
        }

        app.MapPost("/auth/v1/token/", Open(Obtain));
        app.MapPost("/api/tokens/obtain/", Open(Obtain));
        app.MapPost("/auth/v1/token/refresh/", Open(Refresh));
        app.MapPost("/api/tokens/refresh/", Open(Refresh));
        // Dev Tools' Local environment (port 5000) has its auth service under /api/auth/.
        app.MapPost("/api/auth/v1/token/", Open(Obtain));
        app.MapPost("/api/auth/v1/token/refresh/", Open(Refresh));

        // The silent exchange takes a token of the sign-in broker stand-in (/idp/token).
        app.MapPost("/api/auth/silent/", Open(async context =>
        {
            var body = await BodyAsync(context);

            return (string?)body["token"] is { } token && State.IdentityTokens.TryGetValue(token, out var id) && State.Users.TryGetValue(id, out var user)
                ? TokenPair(user, false)
                : Json(new JsonObject { ["detail"] = "The identity token was not accepted." }, 401);
        }));

        // Sign-in broker stand-in: a token for a known account, as an identity provider would give.
        app.MapPost("/idp/token", Open(async context =>
        {
            var body = await BodyAsync(context);
            var user = State.Users.Values.FirstOrDefault(i => string.Equals(i.Email, (string?)body["account"], StringComparison.OrdinalIgnoreCase));

            if (user == null)
            {
                return Json(new JsonObject { ["error"] = "unknown_account" }, 404);
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            State.IdentityTokens[token] = user.ID;

            return Json(new JsonObject { ["access_token"] = token });
        }));

        // The web app's device approval: the signed-in browser user gets a link that signs the
        // desktop app in, with this server's addresses.
        app.MapGet("/approve-device", (HttpContext context) =>
        {
            var email = (string?)context.Request.Query["email"];
            var user = State.Users.Values.FirstOrDefault(i => email == null || i.Email == email);

            if (user == null)
            {
                return Results.Content("<html><body><p>No user to approve this device for.</p></body></html>", "text/html", Encoding.UTF8, 404);
            }

            var link = $"selvorio://start?t={State.IssueRefreshToken(user)}&backendurl={Uri.EscapeDataString(Url + "api/")}&frontendurl={Uri.EscapeDataString(Url)}&authurl={Uri.EscapeDataString(Url + "auth/")}&agenticcaptureurl={Uri.EscapeDataString(Url + "agents/")}";

            return Results.Content($"<html><body><p>Device approved for {user.Email}.</p><a id=\"open\" href=\"{link}\">{link}</a></body></html>", "text/html");
        });

        app.MapGet("/signup", () => Results.Content("<html><body><p>Sign up: ask for an account with POST /stand-in/users.</p></body></html>", "text/html"));
    }

    private void MapWebApi()
    {
        app.MapGet("/api/health/", () => Json(new JsonObject { ["status"] = "ok" }));
        app.MapGet("/ip", (HttpContext context) => Json(new JsonObject { ["ip"] = context.Connection.RemoteIpAddress?.ToString() }));
        app.MapGet("/api/users/me/", Signed((_, user) => Task.FromResult(Json(user.Profile))));
        app.MapGet("/api/users/me/growth-state/", Signed((_, user) => Task.FromResult(Json(user.GrowthState))));
        app.MapPatch("/api/users/me/growth-state/", Signed(async (context, user) => Merge(user.GrowthState, await BodyAsync(context))));
        app.MapGet("/api/users/me/settings/", Signed((_, user) => Task.FromResult(Json(user.Settings))));
        app.MapPatch("/api/users/me/settings/", Signed(async (context, user) => Merge(user.Settings, await BodyAsync(context))));
        app.MapPut("/api/users/me/active-organization/", Signed(async (context, user) =>
        {
            var id = (string?)(await BodyAsync(context))["org_id"];
            var organization = user.Profile["organizations"]!.AsArray().FirstOrDefault(i => (string?)i!["id"] == id);

            if (organization == null)
            {
                return Json(new JsonObject { ["detail"] = "Not a member of this organization." }, 404);
            }

            user.Profile["active_organization"] = organization.DeepClone();

            return Json(user.Profile);
        }));
        app.MapGet("/api/organizations/active/policies/", Signed((_, user) =>
            Task.FromResult(Json(State.OrganizationPolicies.GetValueOrDefault((string)user.Profile["active_organization"]!["id"]!) ?? new JsonObject()))));
        app.MapGet("/api/super-organizations/{id}/administrators/", Signed((context, _) =>
            Task.FromResult(Json(new JsonObject { ["administrators"] = State.SuperOrganizationAdministrators.GetValueOrDefault((string)context.Request.RouteValues["id"]!)?.DeepClone() ?? new JsonArray() }))));
        app.MapPost("/api/transcription/token/", Signed((_, _) =>
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            State.TranscriptionTokens[token] = DateTime.UtcNow.AddMinutes(10);

            return Task.FromResult(Json(new JsonObject { ["token"] = token }));
        }));
        // An organization whose stored policies forbid log uploads gets 403; logs then go by e-mail.
        app.MapPost("/api/session-logs/", Signed(async (context, user) =>
            State.OrganizationPolicies.GetValueOrDefault((string)user.Profile["active_organization"]!["id"]!)?["session_log_upload_allowed"]?.GetValue<bool>() == false
                ? Json(new JsonObject { ["detail"] = "Log uploads are not allowed for this organization." }, 403)
                : Store("session_logs", await BodyAsync(context), user, 201)));
        app.MapPost("/api/session-logs/email/", Open(async context => Store("emailed_session_logs", await BodyAsync(context), null)));
        app.MapPost("/api/screenshots/", Signed((_, _) =>
        {
            var id = Guid.NewGuid();

            return Task.FromResult(Json(new JsonObject { ["upload_url"] = $"{Url}storage/screenshots/{id}", ["download_url"] = $"{Url}storage/screenshots/{id}", ["internal_url"] = $"{Url}api/screenshots/{id}" }));
        }));
        app.MapPost("/api/sps/screenshots/", Signed(async (context, _) =>
        {
            var id = Guid.NewGuid().ToString();
            State.Storage[$"sps/{id}"] = Convert.FromBase64String((string?)(await BodyAsync(context))["image_data"] ?? string.Empty);

            return Json(new JsonObject
            {
                ["internal_url"] = $"{Url}api/sps/screenshots/{id}",
                ["uploaded_file"] = new JsonObject { ["id"] = id, ["download_url"] = $"{Url}storage/sps/{id}", ["upload_status"] = "complete", ["upload_progress"] = 1 }
            });
        }));
        app.MapPost("/api/sps/steps/", Signed(async (context, _) =>
        {
            var body = await BodyAsync(context);
            var image = (string?)body["image"];
            var id = Guid.NewGuid().ToString();

            if (image != null)
            {
                State.Storage[$"sps/{id}"] = Convert.FromBase64String(image);
            }

            return Json(new JsonObject
            {
                ["redacted_text"] = Redact((string?)body["text"]),
                ["redacted_image_url"] = image == null ? null : $"{Url}storage/sps/{id}",
                ["redacted_image_internal_url"] = image == null ? null : $"{Url}api/sps/screenshots/{id}",
                ["sps_enabled"] = true,
                ["sps_text_enabled"] = true
            });
        }));
        app.MapPost("/api/process-analyser/actions/", Signed(async (context, user) => Store("process_actions", await BodyAsync(context), user)));
        app.MapGet("/api/process-analyser/discover-workflows/preferences/", Signed((_, user) =>
        {
            // A timed pause ends by itself.
            if (DateTimeOffset.TryParse((string?)user.Preferences["paused_until"], out var until) && until < DateTimeOffset.UtcNow)
            {
                Merge(user.Preferences, new JsonObject { ["is_paused"] = false, ["paused_until"] = null });
            }

            return Task.FromResult(Json(user.Preferences));
        }));
        // Accepting turns workflow mapping back on, which lifts a pause without end.
        app.MapPost("/api/process-analyser/discover-workflows/consent/", Signed(async (context, user) =>
            (string?)(await BodyAsync(context))["action"] == "accept"
                ? Merge(user.Preferences, new JsonObject { ["consent_status"] = 10, ["is_paused"] = false, ["paused_until"] = null })
                : Merge(user.Preferences, new JsonObject { ["consent_status"] = 0 })));
        app.MapPost("/api/process-analyser/discover-workflows/pause/", Signed(async (context, user) =>
        {
            var minutes = (int?)(await BodyAsync(context))["duration_minutes"] ?? -1;

            return Merge(user.Preferences, new JsonObject { ["is_paused"] = true, ["paused_until"] = minutes < 0 ? null : DateTime.UtcNow.AddMinutes(minutes).ToString("O") });
        }));
        app.MapPost("/api/process-analyser/discover-workflows/resume/", Signed((_, user) =>
            Task.FromResult(Merge(user.Preferences, new JsonObject { ["is_paused"] = false, ["paused_until"] = null }))));
        app.MapPost("/api/process-analyser/discover-workflows/applications/", Signed(async (context, user) => Store("registered_applications", await BodyAsync(context), user)));
        app.MapPost("/api/scribes/", Signed(async (context, user) => Store("scribes", await BodyAsync(context), user, 201)));
        app.MapGet("/api/releases/latest/", (HttpContext context) =>
            State.Releases.TryGetValue((string?)context.Request.Query["os"] ?? "windows", out var releases) && releases.Count > 0
                ? Json(releases[^1])
                : Json(new JsonObject { ["detail"] = "No release." }, 404));
        app.MapGet("/api/flags/{environment}/", (HttpContext context) => Json(State.Flags.GetValueOrDefault((string)context.Request.RouteValues["environment"]!) ?? new JsonObject()));
    }

    private void MapAgenticCapture()
    {
        app.MapPost("/agents/v1/bundles/presign/", Signed(async (context, _) =>
        {
            var body = await BodyAsync(context);
            var id = (string)body["bundle"]!["bundle_id"]!;
            var sha256 = (string)body["input_sha256"]!;

            // The same bytes stored before need no second upload, unless a reconcile is asked for.
            if (State.Storage.TryGetValue($"bundles/{id}", out var stored) && Convert.ToBase64String(SHA256.HashData(stored)) == sha256 && body["reconcile_existing"]?.GetValue<bool>() != true)
            {
                return Json(new JsonObject { ["status"] = "already_uploaded", ["s3_key"] = $"bundles/{id}" });
            }

            State.PresignedBundles[id] = (sha256, (long)body["size_bytes"]!);

            return Json(new JsonObject
            {
                ["status"] = "upload_required",
                ["signed_url"] = $"{Url}storage/bundles/{id}?expires={DateTimeOffset.UtcNow.AddMinutes(15).ToUnixTimeSeconds()}",
                ["s3_key"] = $"bundles/{id}",
                ["expires_at"] = DateTime.UtcNow.AddMinutes(15).ToString("O"),
                ["required_headers"] = new JsonObject { ["x-amz-checksum-sha256"] = sha256 }
            });
        }));
        app.MapPost("/agents/v1/actions/presign/", Signed(async (context, _) =>
        {
            var actions = (await BodyAsync(context))["actions"]!.AsArray();
            var expires = DateTime.UtcNow.AddMinutes(15).ToString("O");

            return Json(new JsonObject
            {
                ["metadata"] = new JsonObject { ["total_urls"] = actions.Count, ["generated_at"] = DateTime.UtcNow.ToString("O"), ["url_expiration_seconds"] = 900 },
                ["urls"] = new JsonArray(actions.Select(i => (JsonNode)new JsonObject
                {
                    ["action_id"] = (string?)i!["action_id"],
                    ["s3_key"] = $"actions/{i["action_id"]}",
                    ["signed_url"] = $"{Url}storage/actions/{i["action_id"]}",
                    ["expires_at"] = expires,
                    ["content_type"] = "image/jpeg",
                    ["method"] = "PUT",
                    ["required_tag"] = string.Empty
                }).ToArray())
            });
        }));
        app.MapPost("/agents/v1/actions/", Signed(async (context, user) =>
        {
            var body = await BodyAsync(context);
            var actions = body["actions"]!.AsArray();

            if ((int?)body["metadata"]?["action_count"] != actions.Count)
            {
                return Json(new JsonObject { ["detail"] = "metadata.action_count does not match the actions." }, 400);
            }

            foreach (var action in actions)
            {
                State.Add("actions", action!.DeepClone());
            }

            return Json(new JsonObject());
        }));
        app.MapPost("/agents/v1/sps/actions/", Signed(async (context, user) => Store("sps_actions", await BodyAsync(context), user)));
        app.MapPost("/agents/v1/sps/bundles/", Signed(async (context, user) =>
        {
            var body = await BodyAsync(context);
            State.Add("sps_bundles", body);

            return Json(new JsonObject
            {
                ["action_count"] = body["actions"]?.AsArray().Count ?? 0,
                ["bundle_id"] = (string?)body["bundle"]?["bundle_id"],
                ["job_id"] = Guid.NewGuid().ToString(),
                ["status"] = "accepted"
            });
        }));
    }

    private void MapStorage()
    {
        app.MapGet("/storage/", () => Results.Text("ok"));
        app.MapGet("/storage/{**path}", (string path) => State.Storage.TryGetValue(path, out var bytes) ? Results.Bytes(bytes) : Results.NotFound());
        app.MapPut("/storage/{**path}", async (HttpContext context, string path) =>
        {
            using var buffer = new MemoryStream();
            await context.Request.Body.CopyToAsync(buffer);
            var bytes = buffer.ToArray();

            // A bundle is taken only with the bytes its presign described.
            if (path.StartsWith("bundles/", StringComparison.Ordinal))
            {
                var sha256 = Convert.ToBase64String(SHA256.HashData(bytes));

                if (!State.PresignedBundles.TryGetValue(path["bundles/".Length..], out var expected) || expected.Sha256 != sha256 ||
                    expected.Size != bytes.Length || context.Request.Headers["x-amz-checksum-sha256"] != sha256)
                {
                    return Results.Text("<Error><Code>BadDigest</Code></Error>", "application/xml", statusCode: 400);
                }
            }

            State.Storage[path] = bytes;

            return Results.Ok();
        });
    }

    private void MapStandIn()
    {
        app.MapPost("/stand-in/users", Open(async context =>
        {
            var user = State.AddUser(await BodyAsync(context));

            return Json(new JsonObject { ["id"] = user.ID, ["email"] = user.Email, ["organization_id"] = (string?)user.Profile["active_organization"]!["id"] });
        }));
        app.MapPost("/stand-in/users/{id}/revoke", (string id) =>
        {
            if (!State.Users.TryGetValue(id, out var user))
            {
                return Results.NotFound();
            }

            user.TokenGeneration++;

            foreach (var token in State.RefreshTokens.Where(i => i.Value == id).Select(i => i.Key).ToList())
            {
                State.RefreshTokens.TryRemove(token, out _);
            }

            return Results.Ok();
        });
        app.MapPut("/stand-in/users/{id}/preferences", async (HttpContext context, string id) =>
            State.Users.TryGetValue(id, out var user) ? Merge(user.Preferences, await BodyAsync(context)) : Results.NotFound());
        app.MapGet("/stand-in/storage", () => Json(new JsonArray(State.Storage.Keys.Order().Select(i => (JsonNode)i!).ToArray())));
        app.MapPut("/stand-in/agents/refuse", async (HttpContext context) =>
            Json(new JsonObject { ["refuse"] = State.IsAgenticCaptureRefused = (bool?)(await BodyAsync(context))["refuse"] ?? true }));
        app.MapPut("/stand-in/flags/{environment}", async (HttpContext context, string environment) => Json(State.Flags[environment] = await BodyAsync(context)));
        app.MapPut("/stand-in/organizations/{id}/policies", async (HttpContext context, string id) => Json(State.OrganizationPolicies[id] = await BodyAsync(context)));
        app.MapPut("/stand-in/super-organizations/{id}/administrators", async (HttpContext context, string id) =>
            Json(State.SuperOrganizationAdministrators[id] = JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync())!.AsArray()));

        // A release: {os, version, notes, installer (Base64)}; the installer is served from storage.
        app.MapPost("/stand-in/releases", Open(async context =>
        {
            var body = await BodyAsync(context);
            var os = (string?)body["os"] ?? "windows";
            var path = $"releases/{os}/{body["version"]}/Scribe-Setup";
            State.Storage[path] = Convert.FromBase64String((string?)body["installer"] ?? string.Empty);
            var release = new JsonObject { ["version"] = (string?)body["version"], ["notes"] = (string?)body["notes"], ["url"] = $"{Url}storage/{path}" };
            State.Releases.GetOrAdd(os, _ => []).Add(release);

            return Json(release);
        }));
        app.MapGet("/stand-in/received/{kind}", (string kind) => Json(new JsonArray(State.Received.GetValueOrDefault(kind)?.Select(i => i.DeepClone()).ToArray() ?? [])));
        app.MapGet("/stand-in/transcriptions", () => Json(new JsonArray(State.TranscriptionSessions.Select(i => (JsonNode)i.DeepClone()).ToArray())));
    }

    /// <summary>
    /// E-mail addresses and runs of four or more digits become [REDACTED].
    /// </summary>
    private static string? Redact(string? text) => text == null ? null : SensitiveText().Replace(text, "[REDACTED]");

    [GeneratedRegex(@"[\w.+-]+@[\w-]+(\.[\w-]+)+|\d{4,}")]
    private static partial Regex SensitiveText();

    private IResult Store(string kind, JsonObject body, UserRecord? user, int status = 200)
    {
        body["received_from"] = user?.Email;
        body["received_at"] = DateTime.UtcNow.ToString("O");
        State.Add(kind, body);

        return Json(new JsonObject { ["id"] = Guid.NewGuid().ToString() }, status);
    }
}
