/*
 * Shared helpers for the installer tests, plus test doubles for the Windows-only services that
 * UpdatePipeline calls. The doubles do nothing real and only count or record calls, so tests can
 * check what the pipeline asked for. Config matches the payload's top folder, TestApp, and the two
 * files the payload holds. Extraction and Journal build the real services with loggers that
 * discard everything.
 */
using BrandInstaller.Configuration;
using BrandInstaller.Services.Implementations;
using BrandInstaller.Services.Interfaces;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrandInstaller.Tests;

/// <summary>A config for the test payload (top folder "TestApp") and a temp folder per test.</summary>
internal static class TestSupport
{
    /// <summary>
    /// A new instance is built on every call, so each test can change its copy freely.
    /// AppExeRelativePath and ShellExtensionFiles are relative to the install folder and point at
    /// files the payload contains, so the updater finds both its exe and a changed shell extension
    /// to register.
    /// </summary>
    public static BrandConfig Config() => new()
    {
        Mode = "updater",
        Company = { Name = "Example" },
        Application =
        {
            Name = "TestApp", DisplayName = "Test App", Version = "2.0.0", AssemblyName = "TestApp",
            AppExeRelativePath = "TestApp/TestApp.exe"
        },
        Installer = { DefaultInstallPath = "/tmp/{app}", RegistryKeyName = "Example.TestApp" },
        Shortcuts = { Name = "Test App" },
        Strings = { WindowTitle = "Test", WelcomeHeading = "Welcome", ProgressSteps = { "a", "b", "c", "d", "e", "f", "g" } },
        Updater = { ShellExtensionFiles = { "TestApp/ext/Shell.dll" } }
    };

    /// <summary>
    /// A new folder with a GUID in its name is created on every call. This helper never deletes it,
    /// so cleanup is left to each test.
    /// </summary>
    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "brandinstaller-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static FileExtractionService Extraction(BrandConfig config) =>
        new(config, NullLogger<FileExtractionService>.Instance);

    public static RollbackJournal Journal(BrandConfig config) =>
        new(config, NullLogger<RollbackJournal>.Instance);
}

// Test doubles for the Windows-only services UpdatePipeline calls (registry, processes, shell).

internal sealed class FakeRegistry(string? installPath) : IRegistryService
{
    /// <summary>
    /// Counts calls to CreateUninstallEntry. The install path it receives is ignored.
    /// </summary>
    public int UninstallEntriesWritten;
    public void CreateUninstallEntry(string installPath) => UninstallEntriesWritten++;
    public void RemoveUninstallEntry() { }
    /// <summary>
    /// A null install path makes both this read and IsInstalled report that nothing is installed,
    /// which is how the AppNotInstalled case is set up. The installed version is always "1.0.0".
    /// </summary>
    public string? ReadInstallPathFromRegistry() => installPath;
    public string? ReadInstalledVersion() => "1.0.0";
    public bool IsInstalled() => installPath is not null;
}

internal sealed class FakeAppShutdown : IAppShutdownService
{
    /// <summary>
    /// Counts StopAsync calls. No process is stopped, and waiting for a pid returns at once.
    /// </summary>
    public int Stops;
    public Task StopAsync(string installPath, CancellationToken ct = default) { Stops++; return Task.CompletedTask; }
    public Task WaitForProcessExitAsync(int pid, CancellationToken ct = default) => Task.CompletedTask;
}

internal sealed class FakeProtocolRegistration : IProtocolRegistrationService
{
    public void Register(string protocolName, string applicationExePath, string description) { }
    public void Unregister(string protocolName) { }
}

internal sealed class FakeDllRegistration : IDllRegistrationService
{
    public Task RegisterAsync(string dllPath, CancellationToken ct = default) => Task.CompletedTask;
    public Task UnregisterAsync(string dllPath, CancellationToken ct = default) => Task.CompletedTask;
}

internal sealed class FakeProcessLauncher : IProcessLauncherService
{
    /// <summary>
    /// When this is set, every elevated run is recorded first and then faults with this exception.
    /// When it is null, the run reports exit code 0.
    /// </summary>
    public Exception? ElevatedRunFails;
    public List<string> ElevatedRuns = new();
    /// <summary>
    /// Launches from both LaunchApp and LaunchAppAsUserAsync land in this one list.
    /// </summary>
    public List<string> Launched = new();
    public void OpenUrl(string url) { }
    public void LaunchApp(string exePath) => Launched.Add(exePath);
    public Task LaunchAppAsUserAsync(string exePath) { Launched.Add(exePath); return Task.CompletedTask; }

    public Task<int?> RunSelfElevatedAsync(string arguments, CancellationToken ct = default)
    {
        ElevatedRuns.Add(arguments);
        return ElevatedRunFails is null ? Task.FromResult<int?>(0) : Task.FromException<int?>(ElevatedRunFails);
    }
}

internal sealed class FakeExplorer : IExplorerRestartService
{
    public int Restarts;
    /// <summary>
    /// Explorer never holds the module or directory here, and a restart always succeeds and is
    /// counted.
    /// </summary>
    public bool IsModuleLoadedByExplorer(string dllPath) => false;
    public bool IsDirectoryLoadedByExplorer(string directory) => false;
    public Task<bool> RestartExplorerAsync(string reason, CancellationToken ct = default) { Restarts++; return Task.FromResult(true); }
}

internal sealed class FakeFileCleanup : IFileCleanupService
{
    /// <summary>
    /// Every delete reports success with nothing deleted: DeleteDirectoryAsync returns empty lists
    /// and leaves the disk alone.
    /// </summary>
    public Task<bool> DeleteFileAsync(string path, CancellationToken ct = default) => Task.FromResult(true);
    public Task<CleanupResult> DeleteDirectoryAsync(string directory, IReadOnlyCollection<string>? preserveFolders = null,
        string? skipFile = null, bool renameLockedAside = false, CancellationToken ct = default) =>
        Task.FromResult(new CleanupResult(Array.Empty<string>(), Array.Empty<string>()));
    public bool ScheduleDeleteOnReboot(string path) => false;
}

/// <summary>Collects reports synchronously (Progress&lt;T&gt; would post them later).</summary>
internal sealed class ListProgress<T> : IProgress<T>
{
    public List<T> Reports { get; } = new();
    /// <summary>
    /// The lock allows reports to come from several threads at once.
    /// </summary>
    public void Report(T value) { lock (Reports) Reports.Add(value); }
}
