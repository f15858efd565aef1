// Stand-in back end: everything it has been sent, which its answers are made from.

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ScribeBackend;

public sealed class UserRecord
{
    public required string ID { get; init; }
    public required string Email { get; init; }
    public string Password { get; set; } = "password";
    public List<string> Products { get; } = [];

    /// <summary>
    /// Bumped by a revocation, which invalidates every access token issued before.
    /// </summary>
    public int TokenGeneration { get; set; }

    /// <summary>
    /// The user as the web API returns it.
    /// </summary>
    public required JsonObject Profile { get; init; }

    public JsonObject GrowthState { get; set; } = new() { ["installed_desktop_recorder"] = false };
    public JsonObject Settings { get; set; } = new();

    /// <summary>
    /// Discover Workflows preferences; the feature is off and consent not given until set.
    /// </summary>
    public JsonObject Preferences { get; set; } = new()
    {
        ["consent_status"] = 0, ["discovery_mode"] = 0, ["is_feature_active_for_user"] = false,
        ["is_paused"] = false, ["is_sps_enabled_for_optimize"] = false, ["paused_until"] = null, ["allowed_items"] = new JsonArray()
    };
}

public sealed class BackendState
{
    public Tokens Tokens { get; } = new();

    public ConcurrentDictionary<string, UserRecord> Users { get; } = new();

    /// <summary>
    /// Refresh tokens to the id of their user; each is used once.
    /// </summary>
    public ConcurrentDictionary<string, string> RefreshTokens { get; } = new();

    /// <summary>
    /// Tokens of the sign-in broker stand-in to the id of their user.
    /// </summary>
    public ConcurrentDictionary<string, string> IdentityTokens { get; } = new();

    public ConcurrentDictionary<string, DateTime> TranscriptionTokens { get; } = new();

    /// <summary>
    /// What was posted, by kind ("scribes", "session_logs", "emailed_session_logs", "actions"...).
    /// </summary>
    public ConcurrentDictionary<string, ConcurrentQueue<JsonNode>> Received { get; } = new();

    /// <summary>
    /// Uploaded objects by path under /storage/.
    /// </summary>
    public ConcurrentDictionary<string, byte[]> Storage { get; } = new();

    /// <summary>
    /// Presigned bundles by id: the hash and size the upload must have.
    /// </summary>
    public ConcurrentDictionary<string, (string Sha256, long Size)> PresignedBundles { get; } = new();

    public ConcurrentDictionary<string, JsonObject> Flags { get; } = new();

    /// <summary>
    /// Set by a script: the agentic-capture API and bundle storage answer 503 until cleared.
    /// </summary>
    public bool IsAgenticCaptureRefused { get; set; }

    public ConcurrentDictionary<string, JsonObject> OrganizationPolicies { get; } = new();

    public ConcurrentDictionary<string, JsonArray> SuperOrganizationAdministrators { get; } = new();

    /// <summary>
    /// Releases by operating system, newest last.
    /// </summary>
    public ConcurrentDictionary<string, List<JsonObject>> Releases { get; } = new();

    public ConcurrentQueue<JsonObject> TranscriptionSessions { get; } = new();

    /// <summary>
    /// Adds a user from {email, password?, first_name?, last_name?, is_email_verified?, can_record?,
    /// background_capture_products?, organization?}. Without products the user has no
    /// background-capture entitlement.
    /// </summary>
    public UserRecord AddUser(JsonObject request)
    {
        var id = Guid.NewGuid().ToString();
        var organization = request["organization"]?.DeepClone().AsObject() ?? new JsonObject { ["name"] = "Organization" };
        organization["id"] ??= Guid.NewGuid().ToString();
        organization["is_openai_allowed"] ??= false;

        var user = new UserRecord
        {
            ID = id,
            Email = (string)request["email"]!,
            Password = (string?)request["password"] ?? "password",
            Profile = new JsonObject
            {
                ["id"] = id,
                ["email"] = (string)request["email"]!,
                ["first_name"] = (string?)request["first_name"],
                ["last_name"] = (string?)request["last_name"],
                ["is_email_verified"] = (bool?)request["is_email_verified"] ?? true,
                ["can_record"] = (bool?)request["can_record"] ?? true,
                ["active_organization"] = organization,
                ["organizations"] = new JsonArray(organization.DeepClone())
            }
        };
        user.Products.AddRange(request["background_capture_products"]?.AsArray().Select(i => (string)i!) ?? []);
        Users[id] = user;

        return user;
    }

    public void Add(string kind, JsonNode item) => Received.GetOrAdd(kind, _ => new()).Enqueue(item);

    public string IssueRefreshToken(UserRecord user)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        RefreshTokens[token] = user.ID;

        return token;
    }

    /// <summary>
    /// The user of a valid access token.
    /// </summary>
    public UserRecord? UserOf(string? accessToken)
    {
        var claims = Tokens.Read(accessToken);

        return claims != null && Users.TryGetValue((string)claims["sub"]!, out var user) && (int)claims["generation"]! == user.TokenGeneration ? user : null;
    }
}
