using System;
using System.Threading.Tasks;
using TorraRix.Desktop.Services.Models;

namespace TorraRix.Desktop.Services
{
    // A permanently-disabled shared-drive mailbox.
    //
    // This service NEVER opens a connection: SendMessageAsync / CreateSubscriptionAsync /
    // StartListening all no-op.
    public sealed class DisabledServiceBusService<T> : IServiceBusService<T>
    {
        /// <summary>
        /// No call ever fails, so there is never an error to report.
        /// </summary>
        public string LastError => null;
        public Task SendMessageAsync(T obj, string sharedDriveId) => Task.CompletedTask;
        /// <summary>
        /// It reports success, so callers go ahead as if the subscription exists.
        /// </summary>
        public Task<bool> CreateSubscriptionAsync(string subscriptionName, string sharedDriveId) => Task.FromResult(true);
        public Task DeleteSubscriptionAsync(string subscriptionName) => Task.CompletedTask;
        public Task StartListening(string subscriptionName, Func<T, Task> messageHandler) => Task.CompletedTask;
        public void StopListening() { }
        public void Dispose() { }
    }
}
