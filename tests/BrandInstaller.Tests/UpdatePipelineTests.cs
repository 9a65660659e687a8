/*
 * Runs the real UpdatePipeline against a temporary install folder that the constructor fills with
 * version 1 files. The payload supplies version 2. The tests check three cases: a successful swap,
 * a rollback after a failure late in the update, and refusal when nothing is installed.
 * Extraction, file replacement and the journal are real, while the Windows services are the
 * doubles from TestSupport.
 */
using BrandInstaller.Infrastructure;
using BrandInstaller.Services.Implementations;
using BrandInstaller.Services.Interfaces;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrandInstaller.Tests;

/// <summary>
/// UpdatePipeline on a temp install folder holding version 1, with the real extraction, file
/// replacement and rollback journal; only the Windows services are test doubles.
/// </summary>
public class UpdatePipelineTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for every test, so each test gets its own version
    /// 1 folder, and Dispose deletes it.
    /// </summary>
    private readonly string _installPath = TestSupport.TempDir();
    private readonly FakeProcessLauncher _launcher = new();
    private readonly FakeRegistry _registry;

    public UpdatePipelineTests()
    {
        _registry = new FakeRegistry(_installPath);
        Write("TestApp/TestApp.exe", "app v1");
        Write("TestApp/ext/Shell.dll", "shell v1");
        // dropped.txt exists only in version 1 and user.db is user data, so they show which files
        // an update removes and which it keeps.
        Write("TestApp/dropped.txt", "only in v1");
        Write("TestApp/data/user.db", "user data");
    }

    public void Dispose() => Directory.Delete(_installPath, recursive: true);

    [Fact]
    public async Task Update_swaps_files_keeps_data_and_relaunches()
    {
        var progress = new ListProgress<InstallProgress>();

        await Pipeline().ExecuteAsync(progress);

        Assert.Equal("app v2", Read("TestApp/TestApp.exe"));
        Assert.Equal("shell v2", Read("TestApp/ext/Shell.dll"));
        Assert.Equal("new in v2", Read("TestApp/lib/new.txt"));
        Assert.Equal("user data", Read("TestApp/data/user.db"));
        Assert.False(File.Exists(Path.Combine(_installPath, "TestApp/dropped.txt")));
        // No leftover .old files and no staging folder may remain after a successful update.
        Assert.Empty(Directory.GetFiles(_installPath, "*.old", SearchOption.AllDirectories));
        Assert.False(Directory.Exists(Path.Combine(_installPath, ".staging-2.0.0")));
        // The shell extension changed, so registration ran elevated.
        Assert.Equal(new[] { $"--register-shell-extension \"{_installPath}\"" }, _launcher.ElevatedRuns);
        // The app is relaunched once, by its full path.
        Assert.Equal(new[] { Path.GetFullPath(Path.Combine(_installPath, "TestApp/TestApp.exe")) }, _launcher.Launched);
        // The last progress report must show 100 percent and be marked complete.
        Assert.True(progress.Reports[^1] is { Percentage: 100, IsComplete: true });
    }

    [Fact]
    public async Task Failed_update_rolls_back_to_the_previous_files()
    {
        // Setting this makes the elevated shell-extension registration throw partway through the
        // update, after files have been replaced.
        _launcher.ElevatedRunFails = new InvalidOperationException("elevation broke");

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Pipeline().ExecuteAsync(new ListProgress<InstallProgress>()));

        // The original exception comes out unwrapped, and the files on disk match version 1 again,
        // including the removed file.
        Assert.Equal("elevation broke", ex.Message);
        Assert.Equal("app v1", Read("TestApp/TestApp.exe"));
        Assert.Equal("shell v1", Read("TestApp/ext/Shell.dll"));
        Assert.Equal("only in v1", Read("TestApp/dropped.txt"));
        Assert.False(File.Exists(Path.Combine(_installPath, "TestApp/lib/new.txt")));
        Assert.Empty(Directory.GetFiles(_installPath, "*.old", SearchOption.AllDirectories));
        Assert.False(Directory.Exists(Path.Combine(_installPath, ".staging-2.0.0")));
        // A complete rollback relaunches the previous version.
        Assert.Single(_launcher.Launched);
    }

    [Fact]
    public async Task Update_without_installation_fails_with_AppNotInstalled()
    {
        // A registry with no install path makes the pipeline stop with the AppNotInstalled exit
        // code before launching anything.
        var pipeline = Pipeline(new FakeRegistry(null));

        var ex = await Assert.ThrowsAsync<PipelineException>(() => pipeline.ExecuteAsync(new ListProgress<InstallProgress>()));

        Assert.Equal(ExitCodes.AppNotInstalled, ex.ExitCode);
        Assert.Empty(_launcher.Launched);
    }

    /// <summary>
    /// One journal instance is given to both FileReplacementService and the pipeline, so
    /// replacements recorded by the one are rolled back by the other.
    /// </summary>
    private UpdatePipeline Pipeline(IRegistryService? registry = null)
    {
        var config = TestSupport.Config();
        var journal = TestSupport.Journal(config);
        return new UpdatePipeline(
            config,
            TestSupport.Extraction(config),
            new FileReplacementService(journal, NullLogger<FileReplacementService>.Instance),
            new FakeAppShutdown(),
            registry ?? _registry,
            new FakeProtocolRegistration(),
            new FakeDllRegistration(),
            _launcher,
            new FakeExplorer(),
            new FakeFileCleanup(),
            journal,
            NullLogger<UpdatePipeline>.Instance);
    }

    /// <summary>
    /// Creates any missing parent folders first, so nested relative paths can be written.
    /// </summary>
    private void Write(string relative, string text)
    {
        var path = Path.Combine(_installPath, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private string Read(string relative) => File.ReadAllText(Path.Combine(_installPath, relative));
}
