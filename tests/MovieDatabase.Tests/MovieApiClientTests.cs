using MovieDatabase.Models;
using MovieDatabase.Services;
using Xunit;

namespace MovieDatabase.Tests;

public sealed class MovieApiFixture : IDisposable
{
    public StubServer Server { get; } = new("MovieApi", "demo-key");

    public string Endpoint => $"http://127.0.0.1:{Server.Port}/";

    public AppSettings Settings(string endpoint, string apiKey = "demo-key") => new()
    {
        ApiKey = apiKey,
        ApiEndpoint = endpoint,
        SqlConnectionString = "unused",
        IsConfigured = true
    };

    public void Dispose() => Server.Dispose();
}

public class MovieApiClientTests(MovieApiFixture api) : IClassFixture<MovieApiFixture>
{
    private readonly MovieApiClient _client = new();

    [Fact]
    public async Task ScanLookupFindsMovieByUpc()
    {
        MovieLookupResult found = await _client.LookupMovieAsync(api.Settings(api.Endpoint), "085391163121");

        Assert.True(found.Success);
        Assert.Equal("Status: The Matrix [1999] found!", found.StatusMessage);
        Assert.Equal("The Matrix", found.Movie!.Title);
        Assert.Equal("1999", found.Movie.Year);
        Assert.Equal(["Keanu Reeves", "Laurence Fishburne", "Carrie-Anne Moss"], found.Movie.Actors);
        Assert.Equal("tt0133093", found.Movie.ImdbId);

        // This second UPC's expected status has no bracketed year, unlike the first.
        MovieLookupResult noYear = await _client.LookupMovieAsync(api.Settings(api.Endpoint), "786936215595");
        Assert.True(noYear.Success);
        Assert.Equal("Status: Fantasia found!", noYear.StatusMessage);
    }

    [Fact]
    public async Task FailedLookupsReportWhy()
    {
        var unknownUpc = await _client.LookupMovieAsync(api.Settings(api.Endpoint), "000000000000");
        // Only the database name is read from LOGIN7, at offsets 68 and 70; the user name,
        // password and the other login fields are ignored, whereas SQL Server checks the
        // credentials.
        var wrongKey = await _client.LookupMovieAsync(api.Settings(api.Endpoint, "wrong-key"), "085391163121");
        var badEndpoint = await _client.LookupMovieAsync(api.Settings("not a url"), "085391163121");
        var nothingListening = await _client.LookupMovieAsync(
            api.Settings($"http://127.0.0.1:{StubServer.FreePort()}/"), "085391163121");

        Assert.Equal("Status: Movie not found.", unknownUpc.StatusMessage);
        Assert.Equal("Status: API rejected request.", wrongKey.StatusMessage);
        Assert.Equal("Status: Bad endpoint.", badEndpoint.StatusMessage);
        Assert.False(unknownUpc.Success || wrongKey.Success || badEndpoint.Success || nothingListening.Success);
    }

    [Fact]
    public async Task SetupEndpointCheckWarnsOnlyWhenServiceIsNotThere()
    {
        Assert.Null(await _client.ValidateEndpointAsync(api.Endpoint));
        Assert.Equal(
            "API warning: the configured endpoint did not resolve.",
            await _client.ValidateEndpointAsync($"{api.Endpoint}nothing"));
        Assert.StartsWith(
            "API warning: ",
            await _client.ValidateEndpointAsync($"http://127.0.0.1:{StubServer.FreePort()}/"));
    }
}
