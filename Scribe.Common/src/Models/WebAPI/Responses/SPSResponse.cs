using Scribe.Common.Models.WebAPI.UserData;
using System.Text.Json.Serialization;

namespace Scribe.Common.Models.WebAPI.Responses
{
    /// <summary>
    /// Represents the response from SPS after uploading a screenshot.
    /// </summary>
    public class SPSResponse
    {
        /// <summary>
        /// Starts non-null so UploadedFile never returns null, even when the reply omits
        /// "uploaded_file".
        /// </summary>
        private UploadedFile uploadedFile = new();

        /// <summary>
        /// Gets the url for where the backend is serving the cropped screenshot asset.
        /// </summary>
        [JsonPropertyName("internal_url")]
        public string InternalUrl { get; set; }

        /// <summary>
        /// Gets the information about the uploaded screenshot backend is returning.
        /// </summary>
        [JsonPropertyName("uploaded_file")]
        public UploadedFile UploadedFile
        {
            
            get => this.uploadedFile;
            set
            {
                // Reassigning the same instance is a no-op.
                if (ReferenceEquals(this.uploadedFile, value))
                {
                    return;
                }
               
                // A null assignment, including an explicit JSON null, is replaced by an empty
                // UploadedFile so readers need no null check.
                this.uploadedFile = value ?? new UploadedFile();
            }
        }
    }
}
