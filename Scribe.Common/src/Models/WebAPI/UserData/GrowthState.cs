/*
 * Carries the JSON flag that tells whether the desktop recorder is installed.
 */
using System.Text.Json.Serialization;

namespace Scribe.Common.Models.WebAPI.UserData;

public class GrowthState
{
    [JsonPropertyName("installed_desktop_recorder")]
    public bool IsDesktopRecorderInstalled { get; set; }
}
