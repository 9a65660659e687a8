/*
 * Restarts the Windows shell for the current session and reports whether a given DLL, or any DLL
 * under a directory, is mapped into an Explorer process. The probes and the restart both get their
 * Explorer list from GetSessionExplorers, which keeps only processes whose session id matches this
 * process's session. RestartExplorerAsync kills those processes, waits for their pids to go away,
 * then polls for a pid outside the killed set together with a shell window, and launches
 * explorer.exe only when none turns up. When this process is elevated, the launch borrows a
 * non-elevated, medium-integrity token from another process of the same session, with a plain
 * start as the last resort.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using BrandInstaller.Services.Interfaces;
using Microsoft.Extensions.Logging;
using static BrandInstaller.Infrastructure.NativeMethods;

namespace BrandInstaller.Services.Implementations;

public class ExplorerRestartService : IExplorerRestartService
{
    private readonly ILogger<ExplorerRestartService> _logger;

    public ExplorerRestartService(ILogger<ExplorerRestartService> logger)
    {
        _logger = logger;
    }

    // Read-only probes: they only look at the modules mapped into explorer.exe.

    /// <summary>True if a loader-mapped module of any Explorer process of this session is <paramref name="dllPath"/>.</summary>
    public bool IsModuleLoadedByExplorer(string dllPath)
    {
        // GetFullPath turns a relative path into an absolute one and throws on malformed input,
        // which is reported as "not loaded" rather than surfaced.
        string fullPath;
        try { fullPath = Path.GetFullPath(dllPath); }
        catch { return false; }

        return AnyExplorerModule(module => string.Equals(module, fullPath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True if any loader-mapped module of any Explorer process of this session lives under <paramref name="directory"/>.</summary>
    public bool IsDirectoryLoadedByExplorer(string directory)
    {
        string root;
        // Forcing exactly one trailing separator keeps prefixes honest: root "C:\Brand" becomes
        // "C:\Brand\", so "C:\BrandOther\x.dll" no longer matches while "C:\Brand\sub\x.dll" still
        // does.
        try { root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; }
        catch { return false; }

        return AnyExplorerModule(module => module.StartsWith(root, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Upper bound for WaitForExit after each individual Kill, so several stubborn instances add up
    /// to five seconds apiece.
    /// </summary>
    private static readonly TimeSpan KillWait = TimeSpan.FromSeconds(5);

    // Time for the killed instances to go away before the shell is looked for again.
    private static readonly TimeSpan ModuleReleaseWait = TimeSpan.FromSeconds(3);

    // Windows may bring the shell back by itself after the kill; in that case it is only confirmed.
    private static readonly TimeSpan AutoRestartWait = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan AutoRestartReadyWait = TimeSpan.FromSeconds(5);

    // The wait ends the moment the shell window exists.
    private static readonly TimeSpan ShellReadyWait = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Shared by both polling loops; each pass re-enumerates processes, so a shorter interval means
    /// more enumeration work.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    // interactive-session processes whose token is used to start the shell unelevated
    private static readonly string[] InteractiveUserProcessNames = { "sihost", "ctfmon", "taskhostw", "RuntimeBroker" };

    /// <summary>
    /// Terminates every <c>explorer.exe</c> of the current user session and, only if Windows has
    /// not brought the shell back on its own, launches a new one.
    ///
    /// Reports <c>true</c> only when a new Explorer process runs in this session and the shell
    /// window exists.
    /// </summary>
    /// <param name="reason">Why Explorer is restarted; written to the log.</param>
    /// <param name="ct">Cancellation of the enclosing operation; checked before anything is killed.</param>
    public async Task<bool> RestartExplorerAsync(string reason, CancellationToken ct = default)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            _logger.LogInformation("Restarting Windows Explorer: {Reason}", reason);

            // Each Process in this list is owned here and is disposed by the using inside the kill
            // loop.
            var targets = GetSessionExplorers();
            if (targets.Count == 0)
            {
                _logger.LogInformation("No explorer.exe is running in this session; nothing to restart.");
                // With nothing killed there is nothing to bring back, so this counts as success
                // and no shell is launched.
                return true;
            }

            var killed = new HashSet<int>();
            foreach (var p in targets)
            {
                using (p)
                {
                    try
                    {
                        // The pid is recorded before Kill, so even an instance that refused to die
                        // is excluded later and can never be taken for the new shell.
                        killed.Add(p.Id);
                        _logger.LogInformation("Terminating explorer.exe (pid {Pid}).", p.Id);
                        p.Kill();
                        if (!p.WaitForExit((int)KillWait.TotalMilliseconds))
                            _logger.LogWarning("explorer.exe (pid {Pid}) did not exit within {Seconds}s.",
                                p.Id, KillWait.TotalSeconds);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to terminate explorer.exe (pid {Pid}).", p.Id);
                    }
                }
            }

            // Give the killed instances a moment to exit.
            await WaitForExitAsync(killed, ModuleReleaseWait);

            // If Windows already has the shell running again, it is not launched a second time.
            bool ready = false;
            // Passing the killed pids means a survivor of the kill loop cannot satisfy the wait;
            // only a different explorer pid plus an existing shell window counts.
            var autoRestarted = await WaitForShellAsync(killed, AutoRestartWait);
            if (autoRestarted is not null)
            {
                _logger.LogInformation("Windows brought the shell back on its own (pid {Pid}).", autoRestarted);
                // This second wait returns on its first pass if the new shell and its window are
                // still there, so it normally costs nothing; it only runs long if the auto-started
                // shell vanished.
                ready = (await WaitForShellAsync(killed, AutoRestartReadyWait)) is not null;
                if (!ready)
                {
                    _logger.LogWarning("The restarted shell went away again; starting it ourselves.");
                    LaunchShell();
                }
            }
            else
            {
                LaunchShell();
            }

            // ready is already true only when the auto-restarted shell was confirmed; in every
            // launch path the full 15-second wait follows. Worst case after the kills: 3 + 4 + 5 +
            // 15 = 27 seconds.
            if (!ready)
                ready = (await WaitForShellAsync(killed, ShellReadyWait)) is not null;

            if (ready)
                _logger.LogInformation("Windows Explorer is running again.");
            else
                _logger.LogError("Windows Explorer did not come back within {Seconds}s.",
                    ShellReadyWait.TotalSeconds);
            return ready;
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Explorer restart skipped: operation cancelled before the shell was touched.");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Restarting Windows Explorer failed.");
            return false;
        }
    }

    private bool AnyExplorerModule(Func<string, bool> predicate)
    {
        foreach (var p in GetSessionExplorers())
        {
            using (p)
            {
                try
                {
                    // Module enumeration can fail when the process exits mid-walk, access is
                    // denied, or bitness differs; only those three exception types are swallowed,
                    // others escape to the caller.
                    foreach (ProcessModule module in p.Modules)
                        if (predicate(module.FileName))
                            return true;
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                               or InvalidOperationException or NotSupportedException)
                {
                    // The process vanished or we are not allowed to enumerate it; keep looking.
                    _logger.LogDebug(ex, "Could not enumerate the modules of explorer.exe (pid {Pid}).", p.Id);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Null makes every caller back off: no explorers are listed and no tokens are enumerated.
    /// </summary>
    private static int? CurrentSessionId()
    {
        try
        {
            using var current = Process.GetCurrentProcess();
            return current.SessionId;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// All Explorer processes of the current session; foreign sessions are never touched. If the
    /// session cannot be determined, the list is empty.
    /// </summary>
    private List<Process> GetSessionExplorers()
    {
        var result = new List<Process>();

        int sessionId;
        var resolvedSession = CurrentSessionId();
        if (resolvedSession is { } knownSession)
        {
            sessionId = knownSession;
        }
        else
        {
            _logger.LogWarning("Cannot determine the current session; leaving Explorer alone.");
            return result;
        }

        Process[] candidates;
        try
        {
            // GetProcessesByName matches on the executable name, across all sessions; filtering by
            // session happens below.
            candidates = Process.GetProcessesByName("explorer");          // without the .exe suffix
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not enumerate explorer.exe processes.");
            return result;
        }

        foreach (var p in candidates)
        {
            try
            {
                // Reading SessionId can throw for a process that exited or cannot be queried,
                // hence the surrounding try.
                if (p.SessionId == sessionId)
                {
                    result.Add(p);
                    continue;
                }
            }
            catch
            {
                // unreadable session id — treat as foreign
            }

            // Processes that are not returned are disposed here, so callers only own what is in
            // the result list.
            p.Dispose();
        }

        return result;
    }

    /// <summary>
    /// Polls until none of the given pids is alive or the timeout passes; it returns silently
    /// either way, so callers never learn whether every process really exited.
    /// </summary>
    private static async Task WaitForExitAsync(HashSet<int> ids, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            bool anyRunning = false;
            foreach (var id in ids)
            {
                try
                {
                    using var p = Process.GetProcessById(id);
                    if (!p.HasExited) { anyRunning = true; }
                }
                catch (ArgumentException) { /* already gone */ }
                catch { anyRunning = true; }
            }

            if (!anyRunning) return;
            await Task.Delay(PollInterval);
        }
    }

    /// <summary>
    /// Waits for a new shell process (one not in <paramref name="excludedPids"/>) while the shell
    /// window exists. Returns its pid, or <c>null</c> on timeout.
    /// </summary>
    private async Task<int?> WaitForShellAsync(HashSet<int> excludedPids, TimeSpan timeout)
    {
        // The deadline is tested only after a full check, so even a zero timeout performs one
        // pass.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            int? newPid = null;
            foreach (var p in GetSessionExplorers())
            {
                using (p)
                {
                    // The first session Explorer not in the excluded set wins; every enumerated
                    // process is still disposed by the using.
                    if (newPid is null && !excludedPids.Contains(p.Id))
                        newPid = p.Id;
                }
            }

            // The shell window is checked globally, not tied to newPid, so any existing shell
            // window together with any new Explorer pid is accepted.
            if (newPid is not null && GetShellWindow() != IntPtr.Zero)
                return newPid;

            if (DateTime.UtcNow >= deadline)
                return null;

            await Task.Delay(PollInterval);
        }
    }

    private void LaunchShell()
    {
        // Explorer must run with a non-elevated token even when this process is elevated.
        var explorerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        var workingDir = Path.GetDirectoryName(explorerPath) ?? string.Empty;

        // An unelevated caller can simply start Explorer, which inherits its own non-elevated
        // token.
        if (!IsCurrentProcessElevated())
        {
            _logger.LogInformation("Starting the shell with the current (unelevated) token.");
            Process.Start(new ProcessStartInfo(explorerPath) { UseShellExecute = false, WorkingDirectory = workingDir });
            return;
        }

        if (TryLaunchWithInteractiveUserToken(explorerPath, workingDir))
            return;

        _logger.LogWarning("No unelevated token could be obtained; starting the shell from the elevated process. "
                           + "Explorer may run elevated until the next sign-in.");
        // This fallback goes through the shell instead of direct CreateProcess and still runs
        // under this process's elevated token.
        Process.Start(new ProcessStartInfo(explorerPath) { UseShellExecute = true, WorkingDirectory = workingDir });
    }

    /// <summary>
    /// Takes an unelevated token from a process of the interactive user (for example
    /// <c>sihost</c>) and starts Explorer with it.
    /// </summary>
    private bool TryLaunchWithInteractiveUserToken(string explorerPath, string workingDirectory)
    {
        // Tokens are produced lazily, so after the first successful launch no further processes
        // are opened; the finally closes each token whether or not it was used.
        foreach (var (source, pid, token) in EnumerateInteractiveUserTokens())
        {
            try
            {
                if (StartWithToken(token, explorerPath, workingDirectory, $"token of {source} (pid {pid})"))
                    return true;
            }
            finally
            {
                CloseHandle(token);
            }
        }

        return false;
    }

    /// <summary>
    /// Yields open token handles the caller must close; a token is only yielded when it reads as
    /// not elevated and its integrity RID is 0x2000, otherwise it is closed here.
    /// </summary>
    private IEnumerable<(string source, int pid, IntPtr token)> EnumerateInteractiveUserTokens()
    {
        var sessionId = CurrentSessionId();
        if (sessionId is null)
            yield break;

        foreach (var name in InteractiveUserProcessNames)
        {
            Process[] candidates;
            try { candidates = Process.GetProcessesByName(name); }
            catch { continue; }

            foreach (var p in candidates)
            {
                using (p)
                {
                    int pid;
                    try
                    {
                        if (p.SessionId != sessionId.Value)
                            continue;
                        pid = p.Id;
                    }
                    catch
                    {
                        continue;
                    }

                    // PROCESS_QUERY_INFORMATION | PROCESS_QUERY_LIMITED_INFORMATION
                    var handle = OpenProcess(0x1400u, false, pid);
                    if (handle == IntPtr.Zero)
                        continue;

                    bool opened;
                    IntPtr token;
                    // TOKEN_DUPLICATE is needed for DuplicateTokenEx in StartWithToken and
                    // TOKEN_QUERY for the elevation and integrity reads; the process handle can be
                    // closed right away because the token handle stays valid on its own.
                    try { opened = OpenProcessToken(handle, TOKEN_QUERY | TOKEN_DUPLICATE, out token); }
                    finally { CloseHandle(handle); }

                    if (!opened)
                        continue;

                    var keep = false;
                    try
                    {
                        var elevation = ReadStruct<TOKEN_ELEVATION>(token, TOKEN_INFORMATION_CLASS.TokenElevation);
                        var integrity = GetIntegrityRid(token);
                        // medium integrity only
                        keep = elevation is { TokenIsElevated: 0 } && integrity == 0x2000;
                    }
                    catch
                    {
                        // unreadable — fall through and discard
                    }

                    if (!keep)
                    {
                        CloseHandle(token);
                        continue;
                    }

                    yield return (name, pid, token);
                }
            }
        }
    }

    /// <summary>
    /// CreateProcessWithTokenW needs a primary token, so the borrowed token is duplicated into one
    /// first; false means no process was started.
    /// </summary>
    private bool StartWithToken(IntPtr token, string explorerPath, string workingDirectory, string description)
    {
        // MAXIMUM_ALLOWED
        if (!DuplicateTokenEx(token, 0x02000000u,
                              IntPtr.Zero, SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation,
                              TOKEN_TYPE.TokenPrimary, out var primary))
        {
            _logger.LogInformation("Could not duplicate the {Description} ({Error}).", description,
                                   Marshal.GetLastWin32Error());
            return false;
        }

        var environment = IntPtr.Zero;
        try
        {
            // The environment block belongs to the token's user; if it cannot be built, the child
            // is started with a null environment and no Unicode flag.
            if (!CreateEnvironmentBlock(out environment, primary, bInherit: false))
                environment = IntPtr.Zero;

            // Explicitly names the interactive window station and desktop so the new Explorer
            // appears on the user's visible desktop.
            var startupInfo = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };

            var flags = CREATE_UNICODE_ENVIRONMENT;
            if (environment == IntPtr.Zero)
                flags = 0;

            // The path is quoted so spaces in the Windows folder cannot split it; a StringBuilder
            // is passed because this API may write into the command-line buffer.
            var commandLine = new System.Text.StringBuilder("\"" + explorerPath + "\"");

            if (!CreateProcessWithTokenW(primary, 0, explorerPath, commandLine, flags, environment,
                                         workingDirectory, ref startupInfo, out var processInformation))
            {
                _logger.LogInformation("CreateProcessWithTokenW with the {Description} failed ({Error}).",
                                       description, Marshal.GetLastWin32Error());
                return false;
            }

            // Both returned handles are closed immediately; nothing here waits on the started
            // process, readiness is checked later by WaitForShellAsync.
            CloseHandle(processInformation.hThread);
            CloseHandle(processInformation.hProcess);
            _logger.LogInformation("Started the shell unelevated using the {Description} (pid {Pid}).",
                                   description, processInformation.dwProcessId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Starting the shell with the {Description} threw.", description);
            return false;
        }
        finally
        {
            if (environment != IntPtr.Zero)
                DestroyEnvironmentBlock(environment);
            // Reached only after DuplicateTokenEx succeeded, so primary is always a valid handle
            // here.
            CloseHandle(primary);
        }
    }

    private static bool IsCurrentProcessElevated()
    {
        // A token that cannot be opened is treated as not elevated, which sends LaunchShell down
        // the plain-start path.
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY, out var token))
            return false;

        try
        {
            var elevation = ReadStruct<TOKEN_ELEVATION>(token, TOKEN_INFORMATION_CLASS.TokenElevation);
            // A null result from ReadStruct fails the pattern, so an unreadable elevation also
            // counts as not elevated.
            return elevation is { TokenIsElevated: not 0 };
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>Mandatory integrity RID of <paramref name="token"/>, or -1 if it cannot be read.</summary>
    private static int GetIntegrityRid(IntPtr token)
    {
        var data = ReadBuffer(token, TOKEN_INFORMATION_CLASS.TokenIntegrityLevel);
        if (data == IntPtr.Zero)
            return -1;

        try
        {
            var label = Marshal.PtrToStructure<TOKEN_MANDATORY_LABEL>(data);
            // The integrity RID is the SID's last sub-authority; for the label S-1-16-8192 the
            // count is 1, index 0 is read and yields 8192, that is 0x2000.
            byte subAuthorityCount = Marshal.ReadByte(GetSidSubAuthorityCount(label.Label.Sid));
            if (subAuthorityCount == 0)
                return -1;

            return Marshal.ReadInt32(GetSidSubAuthority(label.Label.Sid, subAuthorityCount - 1));
        }
        catch
        {
            return -1;
        }
        finally
        {
            // The label SID points into this buffer, so every read of it must finish before the
            // buffer is freed.
            Marshal.FreeHGlobal(data);
        }
    }

    private static T? ReadStruct<T>(IntPtr token, TOKEN_INFORMATION_CLASS infoClass) where T : struct
    {
        var data = ReadBuffer(token, infoClass);
        if (data == IntPtr.Zero)
            return null;

        try
        {
            return Marshal.PtrToStructure<T>(data);
        }
        finally
        {
            Marshal.FreeHGlobal(data);
        }
    }

    private static IntPtr ReadBuffer(IntPtr token, TOKEN_INFORMATION_CLASS infoClass)
    {
        // The first call passes no buffer only to learn the required size; if it reports none, 64
        // bytes are tried anyway.
        GetTokenInformation(token, infoClass, IntPtr.Zero, 0, out var requiredSize);
        if (requiredSize <= 0)
            requiredSize = 64;

        var buffer = Marshal.AllocHGlobal(requiredSize);
        if (GetTokenInformation(token, infoClass, buffer, requiredSize, out _))
            return buffer;

        int error = Marshal.GetLastWin32Error();
        Marshal.FreeHGlobal(buffer);
        // FreeHGlobal could overwrite the last error, so the code from GetTokenInformation is
        // saved and restored for callers.
        Marshal.SetLastPInvokeError(error);
        return IntPtr.Zero;
    }
}
