/*
 * Outcome of a lookup; unless set, StatusMessage reports failure.
 */
namespace MovieDatabase.Models;

public sealed class MovieLookupResult
{
    public bool Success { get; init; }
    public MovieLookupResponse? Movie { get; init; }
    public string StatusMessage { get; init; } = "Status: Lookup failed.";
}
