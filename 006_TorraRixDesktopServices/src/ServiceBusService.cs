using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace TorraRix.Desktop.Services
{
    /// <summary>
    /// Azure Service Bus service.  
    /// It sends cloud file events to the Azure service bus queue.  
    /// It receives cloud file events from the service bus queue.
    /// It also creates and deletes subscriptions.
    /// Each user subscribes to the topic with a unique subscription name.   
    /// The subscription is deleted automatically after being idle for 24 hours (1440 minutes).
    /// It also creates a rule to filter messages based on the sharedDriveId be equal to the current user sharedDriveId.
    /// This service is the client side of the service bus.   
    /// 
    /// Its logic is similar to the Server part that sends the file event to the service bus queue.  
    /// </summary>    
    public class ServiceBusService<T> : IServiceBusService<T>
    {

        private ServiceBusClient _client;
        private readonly string _connectionString = "Endpoint=sb://your-namespace.servicebus.windows.net/;SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=YOUR_SHARED_ACCESS_KEY";
        private readonly string _topicName = "accountnotification";
        private CancellationTokenSource _cancellationTokenSource = new();

        public ServiceBusService(ILoggerFactory? loggerFactory = null)
        {
            Logger = loggerFactory?.CreateLogger<ServiceBusService<T>>();
        }

        protected ILogger? Logger { get; }

        public string LastError { get; private set; }

        /// <summary>
        /// The body is the JSON form of obj, and the sharedDriveId property is the value that
        /// subscription correlation filters match on.
        /// </summary>
        public async Task SendMessageAsync(T obj, string sharedDriveId)
        {
            ServiceBusMessage message = new(JsonSerializer.Serialize(obj))
            {
                Subject = "FileUploaded",
                ApplicationProperties = {
                    { "sharedDriveId", sharedDriveId } // Set the custom property
                }
            };

            // Each send uses its own client, which is disposed in the finally block even when the
            // send throws.
            var client = new ServiceBusClient(_connectionString);
            try
            {
                var sender = client.CreateSender(_topicName);
                await sender.SendMessageAsync(message);
            }
            finally
            {
                await client.DisposeAsync();
            }
        }

        /// <summary> 
        /// Creates a subscription and a rule to receive only the messages from the current user.
        /// </summary>
        /// <param name="subscriptionName">The unique subscription name to filter the messages for the current user.</param>
        /// <param name="sharedDriveId">The custom property name to filter the received messages for the current user.</param>
        /// <returns>True if the subscription creation is a success otherwise false.</returns>
        public async Task<bool> CreateSubscriptionAsync(string subscriptionName, string sharedDriveId)
        {
            try
            {                
                    var adminClient = new ServiceBusAdministrationClient(_connectionString);              
                    var subscriptionOptions = new CreateSubscriptionOptions(_topicName, subscriptionName)
                    {
                        AutoDeleteOnIdle = TimeSpan.FromMinutes(1440) // Delete after 24 hours idle
                    };           

                    // An existing subscription is left as it is, including its rule, so a
                    // different sharedDriveId passed later is not applied to it.
                    if (!await adminClient.SubscriptionExistsAsync(_topicName, subscriptionName))
                    {
                        // The default rule accepts every message, so it is removed before the
                        // filter is added; between the two calls the subscription has no rule and
                        // receives nothing.
                        await adminClient.CreateSubscriptionAsync(subscriptionOptions);
                        // Delete default rule
                        await adminClient.DeleteRuleAsync(_topicName, subscriptionName, RuleProperties.DefaultRuleName);
                        // Create a new rule
                        var createRuleOptions = new CreateRuleOptions()
                        {
                            Filter = new CorrelationRuleFilter()
                            {
                                ApplicationProperties = {
                                    { "sharedDriveId", sharedDriveId } // Set the custom property
                                }
                            }
                        };
                        await adminClient.CreateRuleAsync(_topicName, subscriptionName, createRuleOptions);

                    }

                
                
                // True is also returned when the subscription already existed and nothing was
                // created.
                return true;
            }
            catch (Exception ex)
            {
                // Failures are not rethrown; the caller sees only false, and the message is kept
                // in LastError.
                LastError = ex.Message;
                Logger?.LogError(ex, "Failed to create Service Bus subscription '{Subscription}'", subscriptionName);
                return false;
            }
        }

        /// <summary>
        /// Deletes the subscription if exist.
        /// </summary>
        /// <param name="subscriptionName">The subscription name to be deleted.</param>
        public async Task DeleteSubscriptionAsync(string subscriptionName)
        {
            var adminClient = new ServiceBusAdministrationClient(_connectionString);

            if (await adminClient.SubscriptionExistsAsync(_topicName, subscriptionName))
            {
                await adminClient.DeleteSubscriptionAsync(_topicName, subscriptionName);
            }
        }

        /// <summary>
        /// Listens and handles received messages from the messages bus.
        /// The messageHandler is performed when a new message received.
        /// </summary>
        /// <param name="subscriptionName">The subscription name to fecth the received messages.</param>
        /// <param name="messageHandler">Performs after receive a new message.</param>
        public async Task StartListening(string subscriptionName, Func<T, Task> messageHandler)
        {
            // One client is shared by every processor started here until StopListening disposes
            // it.
            _client ??= new ServiceBusClient(_connectionString);
            // Manual completion means a message is completed only after it deserializes and the
            // handler succeeds; otherwise it stays on the subscription for redelivery.
            var options = new ServiceBusProcessorOptions { AutoCompleteMessages = false };           

            var processor = _client.CreateProcessor(_topicName, subscriptionName, options);
            processor.ProcessMessageAsync += async args =>
            {
                // A message that arrives after cancellation is not handled, and the processor is
                // stopped.
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    await processor.StopProcessingAsync();
                    return;
                }

                try
                {
                    #region Handle the received expected object   
                    var obj = JsonSerializer.Deserialize<T>(args.Message.Body.ToString());
                    await messageHandler(obj);
                    #endregion
                    await args.CompleteMessageAsync(args.Message);
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    Logger?.LogWarning(ex, "Failed to process Service Bus message");
                }
            };

            processor.ProcessErrorAsync += ErrorHandler;
            await processor.StartProcessingAsync();
            // The stop is tied to the current token source, so a cancel from StopListening stops
            // this processor.
            _cancellationTokenSource.Token.Register(async () => { await processor.StopProcessingAsync(); });


        }

        /// <summary>
        /// The order matters: cancelling first runs the registered stop callbacks, the new source
        /// gives later listeners a token that is not yet cancelled, and the shared client is
        /// released last.
        /// </summary>
        public void StopListening()
        {
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = new CancellationTokenSource();
            _client?.DisposeAsync().GetAwaiter().GetResult();
            _client = null;
        }

        /// <summary>
        /// Blocks until the shared client has been disposed.
        /// </summary>
        public void Dispose()
        {
            _cancellationTokenSource?.Dispose();
            _client?.DisposeAsync().GetAwaiter().GetResult();
        }

        private Task ErrorHandler(ProcessErrorEventArgs args)
        {
            LastError = args.Exception.Message;
            Logger?.LogWarning(args.Exception, "Service Bus processor error ({ErrorSource})", args.ErrorSource);
            return Task.CompletedTask;
        }

    }
}
