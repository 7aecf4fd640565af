/*
 * Target for a movie lookup JSON payload; each property maps to a lowercase field name, and any
 * absent field stays null.
 */
using System.Text.Json.Serialization;

namespace MovieDatabase.Models;

public sealed class MovieLookupResponse
{
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("year")]
    public string? Year { get; set; }

    [JsonPropertyName("actors")]
    public List<string>? Actors { get; set; }

    [JsonPropertyName("imdb_id")]
    public string? ImdbId { get; set; }
}
