/*
 * Generic message bus client: send messages per shared drive, manage named subscriptions, and
 * listen with an async handler.
 */
namespace TorraRix.Desktop.Services;

public interface IServiceBusService<T>
{
    string LastError { get; }

    Task SendMessageAsync(T obj, string sharedDriveId);

    Task<bool> CreateSubscriptionAsync(string subscriptionName, string sharedDriveId);

    Task DeleteSubscriptionAsync(string subscriptionName);

    Task StartListening(string subscriptionName, Func<T, Task> messageHandler);

    void StopListening();

    /// <summary>
    /// Declared directly instead of through IDisposable, so a using statement does not call it.
    /// </summary>
    void Dispose();
}
