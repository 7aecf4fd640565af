/*
 * Tests that SettingsService saves and loads settings, and checks the readiness flags on
 * AppSettings. TestSettingsFolder's module initializer runs before any test and points
 * XDG_CONFIG_HOME and HOME at a unique temporary folder. On platforms where .NET builds
 * ApplicationData from those variables, this sends settings there. SettingsFile is resolved only
 * after that redirection, and the first test asserts that it landed inside the temporary folder.
 * The stub data files used by SearchRepositoryTests are placed in the same folder.
 */
using System.IO;
using System.Runtime.CompilerServices;
using MovieDatabase.Models;
using MovieDatabase.Services;
using Xunit;

namespace MovieDatabase.Tests;

public static class TestSettingsFolder
{
    /// <summary>
    /// One folder per test run, shared by every test class in the assembly.
    /// </summary>
    public static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"moviedb-tests-{Guid.NewGuid():N}");

    /// <summary>
    /// SettingsService reads the ApplicationData folder once, so it is pointed at a temporary
    /// folder before any test runs, never at the user's real settings.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryApplicationData()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path);
        Environment.SetEnvironmentVariable("HOME", Path);
        Directory.CreateDirectory(Path);
        // Removes the folder and everything in it, including the stub data files, when the process
        // exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Path, recursive: true);
    }
}

public class SettingsServiceTests
{
    /// <summary>
    /// Computed when the class is first used, which is after the module initializer has run.
    /// </summary>
    private static readonly string SettingsFile =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MovieDatabase", "settings.json");

    /// <summary>
    /// Builds a new object on each call, so a test can change one copy without affecting the
    /// others.
    /// </summary>
    private static AppSettings Configured() => new()
    {
        ApiKey = "demo-key",
        ApiEndpoint = "http://127.0.0.1:5080/",
        SqlConnectionString = "Server=tcp:127.0.0.1,14330;Encrypt=False",
        IsConfigured = true
    };

    [Fact]
    public async Task StartupOpensScanWindowOnlyForSavedCompleteSettings()
    {
        // Confirms the redirection worked before anything is written.
        Assert.StartsWith(TestSettingsFolder.Path, SettingsFile);
        await SettingsService.SaveAsync(Configured());

        AppSettings? loaded = SettingsService.Load();

        Assert.NotNull(loaded);
        Assert.Equal("demo-key", loaded.ApiKey);
        Assert.Equal("http://127.0.0.1:5080/", loaded.ApiEndpoint);
        Assert.Equal("Server=tcp:127.0.0.1,14330;Encrypt=False", loaded.SqlConnectionString);
        // A saved round trip with all three fields filled and IsConfigured set is enough to launch
        // the scan.
        Assert.True(loaded.CanLaunchScan);
    }

    [Fact]
    public void BlankFieldOrUnconfiguredSettingsDoNotLaunchScan()
    {
        var blankKey = Configured();
        // A value made only of whitespace counts as blank.
        blankKey.ApiKey = "  ";
        var blankEndpoint = Configured();
        blankEndpoint.ApiEndpoint = "";
        var blankSql = Configured();
        blankSql.SqlConnectionString = "";
        var unconfigured = Configured();
        unconfigured.IsConfigured = false;

        Assert.False(blankKey.CanLaunchScan);
        Assert.False(blankEndpoint.CanLaunchScan);
        Assert.False(blankSql.CanLaunchScan);
        Assert.False(unconfigured.CanLaunchScan);
        // HasRequiredValues checks only the fields, so it stays true when IsConfigured is false.
        Assert.True(unconfigured.HasRequiredValues);
    }

    [Fact]
    public void MissingOrInvalidSettingsFileLoadsAsNull()
    {
        // The directory must exist before the file can be deleted or written. File.Delete does not
        // throw when the file itself is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.Delete(SettingsFile);
        Assert.Null(SettingsService.Load());

        // Malformed JSON loads as null and is not thrown.
        File.WriteAllText(SettingsFile, "{ not json");
        Assert.Null(SettingsService.Load());
    }
}
