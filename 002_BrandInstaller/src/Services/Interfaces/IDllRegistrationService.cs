/*
 * Contract for registering or unregistering a DLL by path, with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrandInstaller.Services.Interfaces;

public interface IDllRegistrationService
{
    Task RegisterAsync(string dllPath, CancellationToken ct = default);
    Task UnregisterAsync(string dllPath, CancellationToken ct = default);
}
