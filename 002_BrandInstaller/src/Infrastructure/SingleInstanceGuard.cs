/*
 * Prevents a second copy from running by owning a named system mutex. NameFor gives each assembly
 * and mode its own name, so an installer and an updater can run side by side. TryAcquire checks
 * without waiting, and Dispose releases the mutex only if this instance owns it.
 */
using Microsoft.Extensions.Logging;

namespace BrandInstaller.Infrastructure;

public sealed class SingleInstanceGuard : IDisposable
{
    private readonly string _mutexName;
    private Mutex? _mutex;
    private bool _hasHandle;

    public SingleInstanceGuard(string mutexName)
    {
        _mutexName = mutexName;
    }

    public static string NameFor(string assemblyName, string mode)
    {
        return $"{assemblyName}-{mode}";
    }

    /// <returns>true when this is the only running instance.</returns>
    public bool TryAcquire()
    {
        try
        {
            _mutex = new Mutex(initiallyOwned: false, _mutexName);
            // A zero timeout makes this a check that does not block: false means another process
            // already holds the mutex.
            _hasHandle = _mutex.WaitOne(millisecondsTimeout: 0, exitContext: false);
        }
        catch (AbandonedMutexException)
        {
            // The previous owner ended without releasing it; the wait still grants ownership, so
            // this run counts as the only instance.
            _hasHandle = true;
        }
        catch (UnauthorizedAccessException)
        {
            // An existing mutex that this process may not open is treated as another instance
            // running.
            _hasHandle = false;
        }

        return _hasHandle;
    }

    public void Dispose()
    {
        if (_mutex is not null)
        {
            if (_hasHandle) _mutex.ReleaseMutex();
            _mutex.Dispose();
            _mutex = null;
        }
    }
}
