/*
 * Declares cancellable asynchronous registration and unregistration of a DLL given its path.
 */
namespace BrandInstaller.Services.Interfaces;
public interface IDllRegistrationService
{
    Task RegisterAsync(string dllPath, CancellationToken ct = default);
    Task UnregisterAsync(string dllPath, CancellationToken ct = default);
}
