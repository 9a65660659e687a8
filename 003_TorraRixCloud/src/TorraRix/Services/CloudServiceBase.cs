/*
 * Base for services that expose a current user and a logger and raise named events through
 * DispatchEvent.
 */
using TorraRix.Common.Proxy;
using TorraRix.Log;
using TorraRix.Messaging;
using TorraRix.Security;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;

namespace TorraRix.Services
{
    public abstract class CloudServiceBase : ICloudServiceBase
    {


        private readonly ILoggerFactory _loggerFactory;



        private readonly IUserBase _currentUser;

        private readonly ILogger _logger;

        /// <summary>
        /// The default is empty, so DispatchEvent rejects every name until a derived class
        /// overrides this list.
        /// </summary>
        public virtual EventName[] EventNames { get; } = [];




        #region Constructors
        public CloudServiceBase(IUserProvider user = null, ILoggerFactory loggerFactory = null)
        {
            _loggerFactory = loggerFactory;
            // This must come after _loggerFactory is set. Without a factory it yields NullLogger,
            // and the category is the runtime type's full name, meaning the derived class.
            _logger = ((ILoggerProvider)this).CreateLogger(null);

            // Falls back to the default provider's user when no provider is passed or the provider
            // has no current user.
            _currentUser = user?.CurrentUser ?? UserProvider.Default.CurrentUser;


        }

        #endregion

        public event EventHandler<IEventSource> EventPool;

        protected virtual void DispatchEvent(string eventName, object data = null, ISecurityProfile profile = null)
        {


            bool Validator()
            {
                // Rejects only when EventNames is non-null and has no match; with a null list,
                // null == false is false, so the check is skipped.
                return EventNames?.Any(t => t.Name == eventName) == false;
            }

            if (Validator()) throw new ArgumentException("Invalid event name: " + eventName, nameof(eventName));

            this.EventPool?.Invoke(this, new EventSource(eventName, data, profile));
        }

        #region Services
        public IUserBase CurrentUser
        {
            [NotLoggable]
            [NotInterceptable]
            get { return _currentUser; }
        }

        public ILogger Logger
        {
            [NotLoggable]
            [NotInterceptable]
            get { return _logger; }
        }


        #endregion

        [NotLoggable]
        [NotInterceptable]
        ILogger ILoggerProvider.CreateLogger(string categoryName)
        {
            return _loggerFactory?.CreateLogger(categoryName ?? GetType().FullName) ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

        }

        [NotLoggable]
        [NotInterceptable]
        void IDisposable.Dispose()
        {
        }


    }
}
