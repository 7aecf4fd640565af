/*
 * Stores movie lookups in a SQL Server database. Every other public operation first runs
 * EnsureDatabaseAndTableAsync, which creates the database through a master connection and creates
 * or widens the Searches, Collection and Logs tables. The operation then opens a fresh connection
 * to that database for its own command. Searches and Collection share one column layout and one
 * parameter mapping, so CollectionContainsAsync compares values normalized exactly as the inserts
 * store them. Errors are not thrown: each method returns a Success flag plus a warning text built
 * from the exception message.
 */
using Microsoft.Data.SqlClient;
using MovieDatabase.Models;
using System.Data;

namespace MovieDatabase.Services;

public sealed class SearchRepository
{
    /// <summary>
    /// Catalog that BuildConnectionString selects for every connection made after the
    /// database-creation step.
    /// </summary>
    private const string DatabaseName = "MovieDB";

    /// <summary>
    /// Safe to repeat, because every statement it runs is guarded by an existence check. Because
    /// each other public method calls it, these checks run again on every insert and lookup. Any
    /// exception, from connecting or from SQL, becomes (false, warning) instead of propagating.
    /// </summary>
    public async Task<(bool Success, string? WarningMessage)> EnsureDatabaseAndTableAsync(string connectionString)
    {
        try
        {
            // The database may not exist yet, so this step connects to master; the block disposes
            // that connection before the next connection names the new database.
            await using (var masterConnection = new SqlConnection(BuildConnectionString(connectionString, "master")))
            {
                await masterConnection.OpenAsync();

                await using (var createDatabaseCommand = masterConnection.CreateCommand())
                {
                    createDatabaseCommand.CommandText = """
                        IF DB_ID(N'MovieDB') IS NULL
                        BEGIN
                            CREATE DATABASE [MovieDB];
                        END
                        """;
                    await createDatabaseCommand.ExecuteNonQueryAsync();
                }
            }

            await using var databaseConnection = new SqlConnection(BuildConnectionString(connectionString, DatabaseName));
            await databaseConnection.OpenAsync();
            // Both movie tables go through the same helper, so they always end up with identical
            // columns.
            await EnsureSearchLikeTableAsync(databaseConnection, "Searches");
            await EnsureSearchLikeTableAsync(databaseConnection, "Collection");
            await EnsureLogsTableAsync(databaseConnection);
            return (true, null);
        }
        catch (Exception exception)
        {
            return (false, $"SQL warning: {exception.Message}");
        }
    }

    public async Task<(bool Success, string? WarningMessage)> InsertSearchAsync(string connectionString, MovieLookupResponse movie, string movieType)
    {
        return await InsertMovieRowAsync(connectionString, "Searches", movie, movieType);
    }

    public async Task<(bool Success, string? WarningMessage)> InsertCollectionAsync(string connectionString, MovieLookupResponse movie, string movieType)
    {
        return await InsertMovieRowAsync(connectionString, "Collection", movie, movieType);
    }

    /// <summary>
    /// When Success is false the check could not run, and the returned Exists value of false
    /// carries no meaning.
    /// </summary>
    public async Task<(bool Success, bool Exists, string? WarningMessage)> CollectionContainsAsync(string connectionString, MovieLookupResponse movie, string movieType)
    {
        var ensureResult = await EnsureDatabaseAndTableAsync(connectionString);
        if (!ensureResult.Success)
        {
            return (false, false, ensureResult.WarningMessage);
        }

        try
        {
            await using var connection = new SqlConnection(BuildConnectionString(connectionString, DatabaseName));
            await connection.OpenAsync();

            await using var command = connection.CreateCommand();
            // Comparing with = is never true when a value is NULL, so ISNULL maps NULL on both
            // sides to a sentinel (-1 for Year, empty string for text). A stored row with no year
            // and no third actor then matches a movie without them. Name needs no wrapping because
            // the column is NOT NULL and the parameter is never null.
            command.CommandText = """
                SELECT TOP (1) 1
                FROM dbo.Collection
                WHERE ISNULL([Year], -1) = ISNULL(@Year, -1)
                  AND [Name] = @Name
                  AND ISNULL([Actor 1], N'') = ISNULL(@Actor1, N'')
                  AND ISNULL([Actor 2], N'') = ISNULL(@Actor2, N'')
                  AND ISNULL([Actor 3], N'') = ISNULL(@Actor3, N'')
                  AND ISNULL([Type], N'') = ISNULL(@Type, N'')
                  AND ISNULL([IMDB ID], N'') = ISNULL(@ImdbId, N'');
                """;
            AddMovieParameters(command, movie, movieType);

            // A match yields the scalar 1; with no row, ExecuteScalarAsync returns null.
            var exists = await command.ExecuteScalarAsync() is not null;
            return (true, exists, null);
        }
        catch (Exception exception)
        {
            return (false, false, $"SQL warning: {exception.Message}");
        }
    }

    /// <summary>
    /// movie may be null, as for a failed lookup; Title and IMDB ID are then written as NULL.
    /// </summary>
    public async Task<(bool Success, string? WarningMessage)> InsertLogAsync(
        string connectionString,
        string upc,
        bool wasSuccessful,
        MovieLookupResponse? movie)
    {
        var ensureResult = await EnsureDatabaseAndTableAsync(connectionString);
        if (!ensureResult.Success)
        {
            return ensureResult;
        }

        try
        {
            await using var connection = new SqlConnection(BuildConnectionString(connectionString, DatabaseName));
            await connection.OpenAsync();

            await using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO dbo.Logs ([Date], [Time], [UPC], [Status], [Title], [IMDB ID])
                VALUES (@Date, @Time, @Upc, @Status, @Title, @ImdbId);
                """;

            // Local time is split across two columns; the TIME(0) column keeps no fractional
            // seconds.
            var now = DateTime.Now;
            command.Parameters.Add("@Date", SqlDbType.Date).Value = now.Date;
            command.Parameters.Add("@Time", SqlDbType.Time).Value = now.TimeOfDay;
            AddStringParameter(command, "@Upc", upc, 64);
            AddStringParameter(command, "@Status", wasSuccessful ? "Success" : "Failure", 16);
            AddNullableStringParameter(command, "@Title", movie?.Title, 255);
            AddNullableStringParameter(command, "@ImdbId", movie?.ImdbId, 32);

            await command.ExecuteNonQueryAsync();
            return (true, null);
        }
        catch (Exception exception)
        {
            return (false, $"SQL warning: {exception.Message}");
        }
    }

    /// <summary>
    /// Shared by both insert methods. Only the target table differs, so both tables receive the
    /// same normalized values.
    /// </summary>
    private async Task<(bool Success, string? WarningMessage)> InsertMovieRowAsync(
        string connectionString,
        string tableName,
        MovieLookupResponse movie,
        string movieType)
    {
        var ensureResult = await EnsureDatabaseAndTableAsync(connectionString);
        if (!ensureResult.Success)
        {
            return ensureResult;
        }

        try
        {
            await using var connection = new SqlConnection(BuildConnectionString(connectionString, DatabaseName));
            await connection.OpenAsync();

            await using var command = connection.CreateCommand();
            // The table name is placed directly into the SQL. It can only be one of the two
            // literals passed by InsertSearchAsync and InsertCollectionAsync.
            command.CommandText = $"""
                INSERT INTO dbo.[{tableName}] ([Year], [Name], [Actor 1], [Actor 2], [Actor 3], [Type], [IMDB ID])
                VALUES (@Year, @Name, @Actor1, @Actor2, @Actor3, @Type, @ImdbId);
                """;

            AddMovieParameters(command, movie, movieType);
            await command.ExecuteNonQueryAsync();
            return (true, null);
        }
        catch (Exception exception)
        {
            return (false, $"SQL warning: {exception.Message}");
        }
    }

    /// <summary>
    /// Creates the table if it is absent, then adds the Type and IMDB ID columns to a table that
    /// lacks them. Rows already in such a table get NULL in the added columns.
    /// </summary>
    private static async Task EnsureSearchLikeTableAsync(SqlConnection connection, string tableName)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = $"""
            IF OBJECT_ID(N'dbo.{tableName}', N'U') IS NULL
            BEGIN
                CREATE TABLE dbo.[{tableName}]
                (
                    [Year] INT NULL,
                    [Name] NVARCHAR(255) NOT NULL,
                    [Actor 1] NVARCHAR(255) NULL,
                    [Actor 2] NVARCHAR(255) NULL,
                    [Actor 3] NVARCHAR(255) NULL,
                    [Type] NVARCHAR(20) NULL,
                    [IMDB ID] NVARCHAR(32) NULL
                );
            END

            IF COL_LENGTH(N'dbo.{tableName}', N'Type') IS NULL
            BEGIN
                ALTER TABLE dbo.[{tableName}] ADD [Type] NVARCHAR(20) NULL;
            END

            IF COL_LENGTH(N'dbo.{tableName}', N'IMDB ID') IS NULL
            BEGIN
                ALTER TABLE dbo.[{tableName}] ADD [IMDB ID] NVARCHAR(32) NULL;
            END
            """;
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Unlike the created columns, the columns added by ALTER are nullable, because SQL Server
    /// rejects adding a NOT NULL column without a default to a table that already has rows.
    /// </summary>
    private static async Task EnsureLogsTableAsync(SqlConnection connection)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
            IF OBJECT_ID(N'dbo.Logs', N'U') IS NULL
            BEGIN
                CREATE TABLE dbo.Logs
                (
                    [Date] DATE NOT NULL,
                    [Time] TIME(0) NOT NULL,
                    [UPC] NVARCHAR(64) NOT NULL,
                    [Status] NVARCHAR(16) NOT NULL,
                    [Title] NVARCHAR(255) NULL,
                    [IMDB ID] NVARCHAR(32) NULL
                );
            END

            IF COL_LENGTH(N'dbo.Logs', N'Date') IS NULL
            BEGIN
                ALTER TABLE dbo.Logs ADD [Date] DATE NULL;
            END

            IF COL_LENGTH(N'dbo.Logs', N'Time') IS NULL
            BEGIN
                ALTER TABLE dbo.Logs ADD [Time] TIME(0) NULL;
            END

            IF COL_LENGTH(N'dbo.Logs', N'UPC') IS NULL
            BEGIN
                ALTER TABLE dbo.Logs ADD [UPC] NVARCHAR(64) NULL;
            END

            IF COL_LENGTH(N'dbo.Logs', N'Status') IS NULL
            BEGIN
                ALTER TABLE dbo.Logs ADD [Status] NVARCHAR(16) NULL;
            END

            IF COL_LENGTH(N'dbo.Logs', N'Title') IS NULL
            BEGIN
                ALTER TABLE dbo.Logs ADD [Title] NVARCHAR(255) NULL;
            END

            IF COL_LENGTH(N'dbo.Logs', N'IMDB ID') IS NULL
            BEGIN
                ALTER TABLE dbo.Logs ADD [IMDB ID] NVARCHAR(32) NULL;
            END
            """;
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Keeps the server and credentials from the user's string and only swaps the catalog. For
    /// example, "Server=.;Database=Other" becomes a connection to master or to MovieDB. Clearing
    /// AttachDBFilename stops a file attachment from overriding the chosen catalog.
    /// </summary>
    private static string BuildConnectionString(string connectionString, string databaseName)
    {
        var builder = new SqlConnectionStringBuilder(connectionString)
        {
            InitialCatalog = databaseName,
            AttachDBFilename = string.Empty
        };

        return builder.ConnectionString;
    }

    /// <summary>
    /// Used by both the insert and the existence query. Blank actors and a blank IMDB ID become
    /// NULL, a missing title becomes an empty string, and a non-numeric year becomes NULL.
    /// movieType is passed as given.
    /// </summary>
    private static void AddMovieParameters(SqlCommand command, MovieLookupResponse movie, string movieType)
    {
        AddNullableIntParameter(command, "@Year", ParseYear(movie.Year));
        AddStringParameter(command, "@Name", movie.Title ?? string.Empty, 255);
        AddNullableStringParameter(command, "@Actor1", GetActor(movie, 0), 255);
        AddNullableStringParameter(command, "@Actor2", GetActor(movie, 1), 255);
        AddNullableStringParameter(command, "@Actor3", GetActor(movie, 2), 255);
        AddStringParameter(command, "@Type", movieType, 20);
        AddNullableStringParameter(command, "@ImdbId", movie.ImdbId, 32);
    }

    private static void AddNullableIntParameter(SqlCommand command, string name, int? value)
    {
        var parameter = command.Parameters.Add(name, SqlDbType.Int);
        // ADO.NET needs DBNull.Value, not null, to send SQL NULL.
        parameter.Value = value.HasValue ? value.Value : DBNull.Value;
    }

    private static void AddStringParameter(SqlCommand command, string name, string value, int size)
    {
        // The size matches the width of the target column.
        var parameter = command.Parameters.Add(name, SqlDbType.NVarChar, size);
        parameter.Value = value;
    }

    private static void AddNullableStringParameter(SqlCommand command, string name, string? value, int size)
    {
        var parameter = command.Parameters.Add(name, SqlDbType.NVarChar, size);
        // Whitespace-only text is stored as NULL rather than as spaces.
        parameter.Value = string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;
    }

    private static int? ParseYear(string? year)
    {
        // "1999" gives 1999, while "N/A", an empty string or null give null.
        return int.TryParse(year, out var parsedYear)
            ? parsedYear
            : null;
    }

    private static string? GetActor(MovieLookupResponse movie, int index)
    {
        // An index past the list, a null list or a blank entry give null. For example, a movie
        // with two actors gets NULL for Actor 3.
        return movie.Actors is not null && index >= 0 && index < movie.Actors.Count
            ? string.IsNullOrWhiteSpace(movie.Actors[index]) ? null : movie.Actors[index]
            : null;
    }
}
