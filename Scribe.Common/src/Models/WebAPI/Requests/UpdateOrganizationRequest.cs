using System.Text.Json.Serialization;

namespace Scribe.Common.Models.WebAPI.Requests
{
    /// <summary>
    /// A representation of the object containing information about the desired organization selection.
    /// </summary>
    public class UpdateOrganizationRequest
    {
        /// <summary>
        /// The id is sent unchanged as "org_id"; a null id is serialized as JSON null.
        /// </summary>
        public UpdateOrganizationRequest(string organizationID)
        {
            OrganizationID = organizationID;
        }

        /// <summary>
        /// The organization to which the desired active organization should be set.
        /// </summary>
        [JsonPropertyName("org_id")]
        public string OrganizationID { get; }
    }
}
