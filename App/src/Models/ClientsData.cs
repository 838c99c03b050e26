/*
 * Models a paged JSON response, whose explicit property names map to lowercase keys, and a summary
 * of counts with an hourly list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace App.Models
{
    public class PagedGenericDataResponse<T>
    {
        [JsonPropertyName("items")]
        public List<T> Items { get; set; } = new();

        /// <summary>
        /// Nullable, so a page without a token deserializes to null.
        /// </summary>
        [JsonPropertyName("continuationToken")]
        public string? ContinuationToken { get; set; }

        [JsonPropertyName("hasMore")]
        public bool HasMore { get; set; }
    }

    public record ClientsData(
    int InStoreNow,
    int TotalToday,
    int TotalEntered,
    int TotalExited,
    int PeakHour,
    int PeakHourCustomers,
    List<HourlyCount> HourlyCounts
    );

    public record HourlyCount(
        int Hour,
        int Count
    );
}
