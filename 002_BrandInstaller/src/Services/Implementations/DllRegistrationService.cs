/*
 * Registers and unregisters DLLs by running the system regsvr32.exe silently and then tells the
 * shell that file associations changed. Registration throws when regsvr32 fails to start, returns
 * a nonzero exit code or exceeds 30s. Unregistration only logs those outcomes, except a failure to
 * start, which throws in both cases.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BrandInstaller.Configuration;
using BrandInstaller.Infrastructure;
using BrandInstaller.Services.Interfaces;
using Microsoft.Extensions.Logging;

#nullable disable
namespace BrandInstaller.Services.Implementations
{
    public class DllRegistrationService : IDllRegistrationService
    {
        private readonly BrandConfig _config;
        private readonly ILogger<DllRegistrationService> _logger;

        private const int TimeoutMs = 30000;

        public DllRegistrationService(BrandConfig config, ILogger<DllRegistrationService> logger)
        {
            _config = config;
            _logger = logger;
        }

        public async Task RegisterAsync(string dllPath, CancellationToken ct = default)
        {
            _logger.LogInformation("Registering DLL: {DllPath}", dllPath);
            // /s suppresses regsvr32's dialogs, and the quotes keep paths containing spaces as one
            // argument; the shell is notified only if registration did not throw.
            await RunRegsvr32Async($"/s \"{dllPath}\"", dllPath, throwOnFailure: true, ct);
            NotifyShellOfAssociationChange();
        }

        public async Task UnregisterAsync(string dllPath, CancellationToken ct = default)
        {
            _logger.LogInformation("Unregistering DLL: {DllPath}", dllPath);
            // Passing throwOnFailure false lets an unregister that fails or times out continue,
            // and the shell is still notified.
            await RunRegsvr32Async($"/u /s \"{dllPath}\"", dllPath, throwOnFailure: false, ct);
            NotifyShellOfAssociationChange();
        }

        /// <summary>
        /// Tells the shell that associations changed so registration or unregistration shows up
        /// without a restart; a failure here is only logged at debug level.
        /// </summary>
        private void NotifyShellOfAssociationChange()
        {
            try
            {
                NativeMethods.SHChangeNotify(NativeMethods.SHCNE_ASSOCCHANGED, 0, IntPtr.Zero, IntPtr.Zero);
                _logger.LogDebug("Shell notified of association change.");
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "SHChangeNotify failed.");
            }
        }

        private async Task RunRegsvr32Async(string arguments, string dllPath, bool throwOnFailure, CancellationToken ct)
        {
            // Builds the path from the system folder so this exact regsvr32 runs regardless of
            // PATH.
            string regsvr32Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "regsvr32.exe");

            var psi = new ProcessStartInfo
            {
                FileName = regsvr32Path,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Process.Start returns null when no process was started, which becomes an exception
            // even for unregistration.
            using var process = Process.Start(psi)
                ?? throw new InvalidOperationException($"Failed to start regsvr32 for: {dllPath}");

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeoutMs);
            try
            {
                await process.WaitForExitAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning("regsvr32 timed out after {Timeout}ms for: {DllPath}", TimeoutMs, dllPath);
                // Kill errors are ignored because the process may already have exited in the
                // meantime.
                try { process.Kill(); } catch { }
                if (throwOnFailure)
                    throw new InvalidOperationException($"Registering '{Path.GetFileName(dllPath)}' timed out.");
                return;
            }

            // ExitCode is read only after a completed wait, and zero is the only value treated as
            // success.
            if (process.ExitCode != 0)
            {
                _logger.LogWarning("regsvr32 exited with code {ExitCode} for: {DllPath}", process.ExitCode, dllPath);
                if (throwOnFailure)
                {
                    throw new InvalidOperationException(
                        $"Registering '{Path.GetFileName(dllPath)}' failed (regsvr32 exit code {process.ExitCode}).");
                }
            }
            else
            {
                _logger.LogInformation("regsvr32 completed successfully for: {DllPath}", dllPath);
            }
        }
    }
}
