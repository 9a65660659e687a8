/*
 * Contract for stopping the installed application and for waiting until one process id exits.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrandInstaller.Services.Interfaces;

public interface IAppShutdownService
{
    Task StopAsync(string installPath, CancellationToken ct = default);
    Task WaitForProcessExitAsync(int pid, CancellationToken ct = default);
}
