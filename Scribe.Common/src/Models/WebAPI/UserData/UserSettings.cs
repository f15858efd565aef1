/*
 * Holds one nullable timestamp, serialized under magic_edit_auto_apply_disabled_at.
 */
namespace Scribe.Common.Models.WebAPI.UserData;

public class UserSettings {
    [JsonPropertyName("magic_edit_auto_apply_disabled_at")]
    public DateTimeOffset? MagicEditAutoApplyDisabledAt { get; set; }
}
