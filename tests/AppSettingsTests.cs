/*
 * Checks that AppSettings keeps every field through Save and Load, and that Load falls back to
 * defaults when its file holds broken JSON. Each test instance makes its own temp folder and
 * points XDG_DATA_HOME at it in the constructor. The tests rely on Save and Load working under
 * that folder, so they never touch a real profile or each other's files.
 */
using Xunit;

namespace RENREREL.Materials.Tests;

public class AppSettingsTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets a separate, empty data
    /// folder.
    /// </summary>
    private readonly string _dataHome = Directory.CreateTempSubdirectory().FullName;

    // On Linux LocalApplicationData follows XDG_DATA_HOME; the folder must exist or .NET gives an empty path.
    public AppSettingsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    [Fact]
    public void SaveThenLoad_KeepsEveryField()
    {
        // Each value set here differs from the defaults checked in the malformed-file test where
        // those are known (KeepMetadata true, png, 90), so a dropped field would fail the round
        // trip.
        new AppSettings
        {
            OutputDirectory = "/tmp/out",
            KeepMetadata = false,
            IncludeSubfolders = false,
            OutputFormatExtension = "webp",
            Quality = 55,
            AutoOrient = false,
            RemovedExifFieldKeys = ["Make", "Gps"]
        }.Save();

        var loaded = AppSettings.Load();

        Assert.Equal("/tmp/out", loaded.OutputDirectory);
        Assert.False(loaded.KeepMetadata);
        Assert.False(loaded.IncludeSubfolders);
        Assert.Equal("webp", loaded.OutputFormatExtension);
        Assert.Equal(55, loaded.Quality);
        Assert.False(loaded.AutoOrient);
        // The collection is compared element by element, so order matters.
        Assert.Equal(["Make", "Gps"], loaded.RemovedExifFieldKeys);
    }

    [Fact]
    public void Load_MalformedFile_GivesDefaults()
    {
        // The test assumes Load reads settings.json in a RENREREL.Materials folder under the data
        // home. The truncated JSON must make Load return defaults rather than throw.
        var folder = Directory.CreateDirectory(Path.Combine(_dataHome, "RENREREL.Materials")).FullName;
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{ not json");

        var loaded = AppSettings.Load();

        Assert.Null(loaded.OutputDirectory);
        Assert.True(loaded.KeepMetadata);
        Assert.Equal("png", loaded.OutputFormatExtension);
        Assert.Equal(90, loaded.Quality);
    }
}
