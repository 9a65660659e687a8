using System.Reflection;

namespace TorraRix.Cloud.Providers.LocalHttp;

/// <summary>
/// Helper class to provide access to GlobalClientTransferManager from the desktop agent.
/// Uses reflection to avoid circular dependency between Cloud and Agent projects
/// Provides global transfer state management and cancellation checking
/// </summary>
public static class GlobalTransferHelper
{
    /// <summary>
    /// Wait for pause signal and check for cancellation for global transfers
    /// </summary>
    public static void WaitIfPausedAndCheckCancellation(string transferId, CancellationToken cancellationToken)
    {
        try
        {
            // Checked before any reflection so a cancelled token throws even when the agent
            // assembly is not loaded.
            cancellationToken.ThrowIfCancellationRequested();

            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            
            foreach (var assembly in assemblies)
            {
                // Looked up by full name at run time, so renaming or moving that type in the agent
                // silently disables pause and cancel here.
                var globalManagerType = assembly.GetType("TorraRix.Desktop.Agent.Controllers.GlobalClientTransferManager");
                if (globalManagerType != null)
                {
                    // Get transfer state
                    var getStateMethod = globalManagerType.GetMethod("GetTransferState", 
                        BindingFlags.Public | BindingFlags.Static);
                    // Every lookup failure ends with break, so a missing member turns this call
                    // into a no-op rather than an error.
                    if (getStateMethod == null)
                    {
                        break;
                    }

                    var transferState = getStateMethod.Invoke(null, [transferId]);
                    if (transferState == null)
                    {
                        break; // No transfer state found
                    }

                    // Check if transfer is cancelled or paused
                    var stateType = transferState.GetType();
                    var statusProperty = stateType.GetProperty("Status");
                    var status = statusProperty?.GetValue(transferState)?.ToString();

                    if (status == "cancelled")
                    {
                        // This OperationCanceledException is rethrown by the outer catch; all
                        // other failures are swallowed.
                        throw new OperationCanceledException("Transfer was cancelled via GlobalClientTransferManager");
                    }
                    else if (status == "paused")
                    {
                        // Wait for pause event to be signaled
                        var pauseEventProperty = stateType.GetProperty("PauseEvent");
                        var pauseEvent = pauseEventProperty?.GetValue(transferState);
                        if (pauseEvent == null)
                        {
                            break; // No pause event found
                        }

                        // Use ManualResetEventSlim.Wait with timeout for non-async operation
                        var waitMethod = pauseEvent.GetType().GetMethod("Wait", 
                            [typeof(int), typeof(CancellationToken)]);
                        if (waitMethod == null)
                        {
                            break; // No wait method found
                        }
                        
                        // Wait in a loop with short timeouts to allow cancellation checking
                        while (true)
                        {
                            // Check for cancellation before each wait attempt
                            cancellationToken.ThrowIfCancellationRequested();
                            
                            try
                            {
                                // CancellationToken.None is passed so the wait itself never
                                // throws; cancellation is seen by the check at the top of each
                                // one-second loop.
                                var signalReceived = (bool)waitMethod.Invoke(pauseEvent, [1000, CancellationToken.None])!; // 1 second timeout
                                if (signalReceived)
                                {
                                    // Re-check state after pause is released
                                    var updatedState = getStateMethod.Invoke(null, [transferId]);
                                    // If the state has vanished after the signal, the loop keeps
                                    // waiting until the token is cancelled or the wait throws.
                                    if (updatedState != null)
                                    {
                                        var updatedStatus = statusProperty?.GetValue(updatedState)?.ToString();
                                        // A signal alone is not enough; the state is read again
                                        // and the loop waits again if it still reads "paused".
                                        if (updatedStatus != "paused")
                                        {
                                            break; // Pause was released
                                        }
                                    }
                                }
                                // If not signaled, loop continues to check cancellation and try again
                            }
                            catch (Exception)
                            {
                                // If wait method fails, exit the loop
                                break;
                            }
                        }
                    }

                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation must reach the transfer, so it passes through while every other
            // reflection error is ignored.
            throw; // Re-throw cancellation exceptions
        }
        catch (Exception)
        {
            // Ignore other exceptions to not break transfers
        }
    }

    /// <summary>
    /// Complete a transfer in the global manager
    /// </summary>
    public static void CompleteTransfer(string transferId)
    {
        try
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            
            foreach (var assembly in assemblies)
            {
                var globalManagerType = assembly.GetType("TorraRix.Desktop.Agent.Controllers.GlobalClientTransferManager");
                if (globalManagerType != null)
                {
                    var completeMethod = globalManagerType.GetMethod("CompleteTransfer", 
                        BindingFlags.Public | BindingFlags.Static);
                    if (completeMethod == null)
                    {
                        break;
                    }

                    // Errors from the agent's method arrive wrapped by Invoke and are swallowed
                    // below, so completion is best effort.
                    completeMethod.Invoke(null, [transferId]);
                    break;
                }
            }
        }
        catch (Exception)
        {
            // Ignore errors
        }
    }

    /// <summary>
    /// Cancel a transfer in the global manager
    /// </summary>
    public static void CancelTransfer(string transferId)
    {
        try
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            
            foreach (var assembly in assemblies)
            {
                var globalManagerType = assembly.GetType("TorraRix.Desktop.Agent.Controllers.GlobalClientTransferManager");
                if (globalManagerType != null)
                {
                    var cancelMethod = globalManagerType.GetMethod("CancelTransfer", 
                        BindingFlags.Public | BindingFlags.Static);
                    if (cancelMethod == null)
                    {
                        break;
                    }

                    // Best effort like CompleteTransfer; a failed or missing call leaves the
                    // transfer state unchanged without telling the caller.
                    cancelMethod.Invoke(null, [transferId]);
                    break;
                }
            }
        }
        catch (Exception)
        {
            // Ignore errors
        }
    }
}
