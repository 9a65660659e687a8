/*
 * Tests extraction of the embedded payload into a staging folder. The staged application folder
 * takes its name from the config, and a name that does not match the payload's top folder makes
 * extraction fail.
 */
namespace BrandInstaller.Tests;

/// <summary>The payload is payload/ of this project, zipped by the build and embedded as app-files.zip.</summary>
public class FileExtractionServiceTests
{
    [Fact]
    public async Task ExtractToStaging_unpacks_payload_and_replaces_stale_staging()
    {
        // A leftover file is planted in the staging root first, to check that extraction clears
        // out old contents instead of merging with them.
        var root = Path.Combine(TestSupport.TempDir(), ".staging-2.0.0");
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "stale.txt"), "left by an interrupted run");
        var progress = new ListProgress<double>();

        var staged = await TestSupport.Extraction(TestSupport.Config()).ExtractToStagingAsync(root, progress);

        // The returned path is the application folder inside the staging root, named by
        // Application.Name.
        Assert.Equal(Path.Combine(root, "TestApp"), staged);
        Assert.Equal("app v2", File.ReadAllText(Path.Combine(staged, "TestApp.exe")));
        Assert.Equal("shell v2", File.ReadAllText(Path.Combine(staged, "ext", "Shell.dll")));
        Assert.False(File.Exists(Path.Combine(root, "stale.txt")));
        // The last progress report must be exactly 1.0, meaning extraction reports completion.
        Assert.Equal(1.0, progress.Reports[^1]);
    }

    [Fact]
    public async Task ExtractToStaging_fails_when_payload_lacks_the_application_folder()
    {
        var config = TestSupport.Config();
        // The payload's top folder is TestApp, so asking for OtherApp finds nothing, and the
        // exception message names the folder it was looking for.
        config.Application.Name = "OtherApp";

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => TestSupport.Extraction(config).ExtractToStagingAsync(Path.Combine(TestSupport.TempDir(), "staging")));
        Assert.Contains("OtherApp", ex.Message);
    }
}
