/*
 * Tests SearchRepository against a stub SQL server process that keeps its tables in a JSON data
 * file, then checks the stored rows by reading that file directly. xUnit makes a new instance for
 * each test, so each test gets its own data file name, and its own stub if it starts one. The stub
 * starts only when ConnectionString is first read and is killed in Dispose, so a test that never
 * reads it starts no process. Movie data comes from MovieApiClient calling the class fixture's
 * endpoint, and Rows parses the file again on every call so it sees each write made so far.
 */
using System.Text.Json;
using MovieDatabase.Models;
using MovieDatabase.Services;
using Xunit;

namespace MovieDatabase.Tests;

/// <summary>Each test starts its own SQL Server stand-in with an empty data file.</summary>
public sealed class SearchRepositoryTests(MovieApiFixture api) : IClassFixture<MovieApiFixture>, IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens. The file sits in the shared test folder,
    /// which is deleted when the test process exits.
    /// </summary>
    private readonly string _dataFile = Path.Combine(TestSettingsFolder.Path, $"sql-{Guid.NewGuid():N}.json");
    private readonly SearchRepository _repository = new();
    private StubServer? _sql;

    private string ConnectionString
    {
        get
        {
            // ??= starts the stub once per test, so later reads reuse the same process and port,
            // and therefore the same data.
            _sql ??= new StubServer("SqlServer", _dataFile);
            return $"Server=tcp:127.0.0.1,{_sql.Port};User Id=sa;Password=any;Encrypt=False";
        }
    }

    /// <summary>
    /// Expects the layout MovieDB, then the table name, then a Rows array. GetProperty throws if
    /// any level is absent.
    /// </summary>
    private JsonElement Rows(string table) =>
        JsonDocument.Parse(File.ReadAllText(_dataFile)).RootElement.GetProperty("MovieDB").GetProperty(table).GetProperty("Rows");

    [Fact]
    public async Task ScanRecordsSearchCollectionAndLogThenFindsDuplicate()
    {
        // Reading the property here starts the stub before the API lookup runs.
        string sql = ConnectionString;
        var lookup = await new MovieApiClient().LookupMovieAsync(api.Settings(api.Endpoint), "085391163121");
        MovieLookupResponse movie = lookup.Movie!;

        Assert.True((await _repository.InsertSearchAsync(sql, movie, "DVD")).Success);
        // With nothing inserted into Collection yet, the check succeeds but reports no match.
        var firstCheck = await _repository.CollectionContainsAsync(sql, movie, "DVD");
        Assert.True(firstCheck.Success);
        Assert.False(firstCheck.Exists);
        Assert.True((await _repository.InsertCollectionAsync(sql, movie, "DVD")).Success);
        Assert.True((await _repository.InsertLogAsync(sql, "085391163121", true, movie)).Success);

        // A second scan of the same code adds a second Searches row. It does not insert into
        // Collection again, because the existence check now finds the first row, so Collection
        // keeps one row.
        var secondLookup = await new MovieApiClient().LookupMovieAsync(api.Settings(api.Endpoint), "085391163121");
        Assert.True((await _repository.InsertSearchAsync(sql, secondLookup.Movie!, "DVD")).Success);
        Assert.True((await _repository.CollectionContainsAsync(sql, secondLookup.Movie!, "DVD")).Exists);

        Assert.Equal(2, Rows("Searches").GetArrayLength());
        JsonElement stored = Assert.Single(Rows("Collection").EnumerateArray());
        Assert.Equal(1999, stored.GetProperty("Year").GetInt32());
        Assert.Equal("The Matrix", stored.GetProperty("Name").GetString());
        // Stored columns use spaced names such as "Actor 3" and "IMDB ID", filled from the
        // looked-up movie.
        Assert.Equal("Carrie-Anne Moss", stored.GetProperty("Actor 3").GetString());
        Assert.Equal("DVD", stored.GetProperty("Type").GetString());
        Assert.Equal("tt0133093", stored.GetProperty("IMDB ID").GetString());
        JsonElement log = Assert.Single(Rows("Logs").EnumerateArray());
        Assert.Equal("085391163121", log.GetProperty("UPC").GetString());
        Assert.Equal("Success", log.GetProperty("Status").GetString());
        // The log date is compared as the local date in yyyy-MM-dd form.
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), log.GetProperty("Date").GetString());
    }

    [Fact]
    public async Task SetupCreatesDatabaseOnNewServerAndAcceptsExistingOne()
    {
        // Both calls run against the same stub, so the second call sees a database that already
        // exists. It must still return success with a null message.
        Assert.Equal((true, null), await _repository.EnsureDatabaseAndTableAsync(ConnectionString));
        Assert.Equal((true, null), await _repository.EnsureDatabaseAndTableAsync(ConnectionString));

        // Setup creates all three tables without adding any rows.
        Assert.Equal(0, Rows("Searches").GetArrayLength());
        Assert.Equal(0, Rows("Collection").GetArrayLength());
        Assert.Equal(0, Rows("Logs").GetArrayLength());
    }

    [Fact]
    public async Task DuplicateMeansSameMovieAndTypeIncludingMissingValues()
    {
        var matrix = new MovieLookupResponse { Title = "The Matrix", Year = "1999", Actors = ["Keanu Reeves"], ImdbId = "tt0133093" };
        // This movie has no Year and no ImdbId, so the match below has to treat missing values as
        // equal.
        var noYear = new MovieLookupResponse { Title = "Fantasia", Actors = ["Leopold Stokowski", "Deems Taylor"] };
        await _repository.InsertCollectionAsync(ConnectionString, matrix, "DVD");
        await _repository.InsertCollectionAsync(ConnectionString, noYear, "Blu-Ray");

        // The same movie stored with a different type does not count as a duplicate.
        Assert.False((await _repository.CollectionContainsAsync(ConnectionString, matrix, "4K UHD")).Exists);
        Assert.True((await _repository.CollectionContainsAsync(ConnectionString, noYear, "Blu-Ray")).Exists);
        // Giving the movie a year makes it differ from the stored row, which has no year, so the
        // match fails.
        noYear.Year = "1940";
        Assert.False((await _repository.CollectionContainsAsync(ConnectionString, noYear, "Blu-Ray")).Exists);
    }

    [Fact]
    public async Task UnreachableServerGivesSqlWarning()
    {
        // FreePort returns a port with no listener. Connect Timeout=2 keeps the failed attempt
        // short.
        string nothingListening = $"Server=tcp:127.0.0.1,{StubServer.FreePort()};User Id=sa;Password=any;Encrypt=False;Connect Timeout=2";

        var result = await _repository.InsertSearchAsync(nothingListening, new MovieLookupResponse { Title = "The Matrix" }, "DVD");

        Assert.False(result.Success);
        // A connection failure comes back in the result with this prefix and is not thrown.
        Assert.StartsWith("SQL warning: ", result.WarningMessage);
    }

    /// <summary>
    /// Disposes only when a stub was started; tests that never read ConnectionString have none.
    /// </summary>
    public void Dispose() => _sql?.Dispose();
}
