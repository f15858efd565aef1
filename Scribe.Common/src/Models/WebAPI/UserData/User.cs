namespace Scribe.Common.Models.WebAPI.UserData;

/// <summary>
/// The signed-in user as the web API returns it.
/// </summary>
public class User
{
    [JsonPropertyName("active_organization")]
    public Organization? ActiveOrganization { get; set; }

    [JsonPropertyName("can_record")]
    public bool CanRecord { get; set; }

    [JsonPropertyName("email")]
    public string Email { get; set; }

    [JsonPropertyName("first_name")]
    public string? FirstName { get; set; }

    [JsonPropertyName("id")]
    public string ID { get; set; }

    [JsonPropertyName("is_email_verified")]
    public bool? IsEmailVerified { get; set; }

    [JsonPropertyName("last_name")]
    public string? LastName { get; set; }

    [JsonPropertyName("organizations")]
    public List<Organization> Organizations { get; set; } = [];
}

public class Organization
{
    [JsonPropertyName("id")]
    public string ID { get; set; }

    [JsonPropertyName("is_openai_allowed")]
    public bool IsOpenAIAllowed { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("super_organization")]
    public SuperOrganization? SuperOrganization { get; set; }
}

public class SuperOrganization
{
    [JsonPropertyName("id")]
    public string ID { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }
}

/// <summary>
/// The administrators of the user's super-organization.
/// </summary>
public class SuperOrganizationAdminInformation
{
    [JsonPropertyName("administrators")]
    public List<SuperOrganizationAdministrator> Administrators { get; set; } = [];
}

public class SuperOrganizationAdministrator : IAdministrator
{
    [JsonPropertyName("email")]
    public string Email { get; set; }

    [JsonPropertyName("first_name")]
    public string FirstName { get; set; }

    [JsonPropertyName("last_name")]
    public string LastName { get; set; }

    [JsonPropertyName("role")]
    public SuperOrganizationRole? Role { get; set; }
}

/// <summary>
/// The active organization's policies that the desktop app applies.
/// </summary>
public class OrganizationPolicies
{
    [JsonPropertyName("scribe_permission")]
    public PermissionLevel ScribePermission { get; set; }

    [JsonPropertyName("user_settings")]
    public UserSettings? UserSettings { get; set; }
}
