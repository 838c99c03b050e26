/*
 * Maps lowercase JSON error keys onto nullable init-only properties, so any key absent from a
 * response body stays null after System.Text.Json deserialization.
 */
using System.Text.Json.Serialization;

namespace App.Models
{
    // Common shape of error bodies on non-2xx responses.
    public record DataErrorResponse
    {
        [JsonPropertyName("error")]
        public string? Error { get; init; }

        [JsonPropertyName("code")]
        public string? Code { get; init; }

        [JsonPropertyName("errors")]
        public List<string>? Errors { get; init; }

        [JsonPropertyName("children")]
        public List<string>? Children { get; init; }

        /// <summary>
        /// Nullable count, so a missing "objects" key stays distinguishable from an explicit zero.
        /// </summary>
        [JsonPropertyName("objects")]
        public int? Objects { get; init; }

        [JsonPropertyName("related")]
        public List<string>? Related { get; init; }
    }
}
