/*
 * Request body whose JSON always reports the desktop recorder as installed.
 */
namespace Scribe.Common.Models.WebAPI.Requests
{
    public class UpdateGrowthStateRequest
    {

        /// <summary>
        /// Get-only with a true initializer, so every instance sends true.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("installed_desktop_recorder")]
        public bool IsDesktopRecorderInstalled { get; } = true;


    }
}
