using TorraRix.Common.Proxy;
using TorraRix.Data;
using TorraRix.DataAccess.Main;
using TorraRix.Entities;
using TorraRix.Log;
using TorraRix.Messaging;
using TorraRix.Security;
using TorraRix.Servives;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using System;
using System.Security.Principal;
using System.Text.Json.Serialization;

namespace TorraRix.Services;

/// <summary>
/// This class is used to define common methods that are required in all services within the system and simplify the definition of services
/// </summary>
#pragma warning disable S4056 // Overloads with a "CancellationToken" parameter should be used
public abstract partial class ServiceBase :
    IServiceBase, IUserProvider
#pragma warning restore S4056 // Overloads with a "CancellationToken" parameter should be used
{
    private readonly ILoggerFactory? _loggerFactory;
    private readonly string _connectionString;
    private readonly ILogger _logger;
    private readonly IUserBase _currentUser;

    /// <summary>
    /// Creates the service and resolves the connection string, logger and current user
    /// </summary>
    /// <param name="connection">Contains information runtime required to find the current database</param>
    /// <param name="user">Provides the current users data or null if there is no active user</param>
    /// <param name="loggerFactory">Provides the logger factory or setting for logging</param>
    public ServiceBase(IConnectionStringProvider connection,
                       IUserProvider? user = null,
                       ILoggerFactory? loggerFactory = null)
    {
        // Starts as an empty array so that derived services which declare no event names never
        // read null.
        EventNames = new EventName[0];
        // This may be null, in which case every logger created from this service is
        // NullLogger.Instance.
        _loggerFactory = loggerFactory;
        // The connection string is read once here and kept, so a later change in the provider does
        // not reach this instance. A null provider or a null connection string both throw the same
        // ArgumentNullException.
        _connectionString = connection?.ConnectionString ?? throw new ArgumentNullException(nameof(connection));
        // This call has to come after _loggerFactory is assigned; run earlier, it would always
        // return NullLogger. Passing null names the category after the runtime type, so a derived
        // service logs under its own full type name.
        _logger = ((ILoggerProvider)this).CreateLogger(null);
        // A null provider, or a provider whose CurrentUser is null, falls back to the default
        // user, so CurrentUser is never null after construction.
        _currentUser = user?.CurrentUser ?? UserProvider.Default.CurrentUser;
    }

    /// <summary>
    /// This event is executed when the service is notified that an event occured
    /// </summary>
    public event EventHandler<IEventSource>? EventPool;

    /// <inheritdoc />
    public virtual EventName[] EventNames { get; }

    /// <summary>
    /// Dispatches a event to components that where wired to the event pool
    /// </summary>
    /// <param name="eventName">The name of the event to trigger</param>
    /// <param name="data">An object containing all data that is given through to the event handler via <seealso cref="IEventSource"/></param>
    /// <param name="profile">A security profile that is used to validate the current user</param>
    protected virtual void DispatchEvent(string eventName, object? data, ISecurityProfile? profile)
    {
        // Dispatching must never throw, because an exception here could cancel the calling
        // context.
        try
        {
            // The profile falls back to CurrentUser, so listeners always receive a security
            // profile even when the caller passes none. The whole invocation sits inside the try,
            // so an exception thrown by any listener is swallowed and the remaining listeners in
            // the invocation list are not called.
            EventPool?.Invoke(this, new EventSource(eventName, data, profile ?? CurrentUser));
        }
        catch
        {
            //Absolutly important that the event dispatching can never throw an exception otherwise a context cancelation might occure
        }
    }

    /// <summary>
    /// Dispatches a event to components that where wired to the event pool
    /// </summary>
    /// <param name="eventName">The name of the event to trigger</param>
    /// <param name="data">An object containing all data that is given through to the event handler via <seealso cref="IEventSource"/></param>
    /// <param name="profile">A security profile that is used to validate the current user</param>
    protected virtual void DispatchEvent(string eventName, object? data = null, EventIdentity? profile = null) => DispatchEvent(eventName, data, profile as ISecurityProfile);

    /// <inheritdoc />
    public IUserBase CurrentUser
    {
        // These attributes keep the property reads out of logging and interception, so reading the
        // user or logger does not cause further logging.
        [NotLoggable, NotInterceptable]
        get => _currentUser;
    }

    /// <inheritdoc />
    public ILogger Logger
    {
        [NotLoggable, NotInterceptable]
        get => _logger;
    }

    /// <inheritdoc />
    string IConnectionStringProvider.ConnectionString
    {
        // Explicit implementation: the connection string can be read only through the interface
        // and is not part of the service's public surface.
        [NotLoggable, NotInterceptable]
        get => _connectionString;
    }

    /// <inheritdoc />
    [NotLoggable, NotInterceptable]
    ILogger ILoggerProvider.CreateLogger(string? categoryName) => _loggerFactory?.CreateLogger(categoryName ?? GetType().FullName!) ?? NullLogger.Instance;

    /// <inheritdoc />
    [NotLoggable, NotInterceptable]
    void IDisposable.Dispose() { }

#pragma warning disable CS9264 // Non-nullable property must contain a non-null value when exiting constructor. Consider adding the 'required' modifier, or declaring as nullable, or adding a 'required' modifier, or declaring as nullable, or declaring the property as nullable, or adding a 'required' modifier or declaring the property as nullable.

    /// <summary>
    /// Uniquely identifies a user
    /// </summary>
    /// <param name="UserId">The security identifier of the user</param>
    /// <param name="Identity">Stores runtime information about a user</param>
    public record class EventIdentity(Guid UserId, IIdentity? Identity = null) : ISecurityProfile, IPrincipal
#pragma warning restore CS9264 // Non-nullable property must contain a non-null value when exiting constructor. Consider adding the 'required' modifier, or declaring as nullable, or adding a 'required' modifier, or declaring as nullable, or declaring the property as nullable, or adding a 'required' modifier or declaring the property as nullable.
    {
        /// <inheritdoc />
        bool IPrincipal.IsInRole(string role) => false;

        /// <summary>
        /// Automaticly converts a user id to a event identity
        /// </summary>
        /// <param name="id">The users id</param>
        public static implicit operator EventIdentity(Guid id) => new(id);
    }
}

/// <summary>
/// Used to simplfy defining services by providing default methods and enabling stepfunction style calls
/// </summary>
/// <typeparam name="TEntity">The type of entity this service is built for</typeparam>
/// <param name="connection">Contains information runtime required to find the current database</param>
/// <param name="user">Provides the current users data or null if there is no active user</param>
/// <param name="loggerFactory">Provides the logger factory or setting for logging</param>
#pragma warning disable S4056 // Overloads with a "CancellationToken" parameter should be used
public abstract class ServiceBase<TEntity>(IConnectionStringProvider connection,
                                           IUserProvider? user = null,
                                           ILoggerFactory? loggerFactory = null) :
    ServiceBase(connection, user as IUserProvider, loggerFactory), IServiceBase<TEntity>
#pragma warning restore S4056 // Overloads with a "CancellationToken" parameter should be used
    where TEntity : class, IBaseEntity, new()
{
    /// <summary>
    /// Each call builds a new MainContext from the captured connection and the user's security
    /// profile, so every repository gets its own context. A missing user falls back to the default
    /// user, as in the base constructor.
    /// </summary>
    private readonly Func<IContextProvider<MainContext>> _factory = () => new ContextProvider<MainContext>(new MainContext(connection, user?.CurrentUser ?? UserProvider.Default.CurrentUser));

    /// <inheritdoc />
    [NotInterceptable]
    IGenericRepository<TEntity> IServiceBase<TEntity>.CreateRepository() => CreateRepository();

    /// <summary>
    /// Creates a new repository with the given type form the main database by providing the connection string and security profile 
    /// </summary>
    [NotInterceptable]
    protected virtual MainRepository<TEntity> CreateRepository()
    {
        // The hooks below are attached to this new repository only. A repository made any other
        // way gets none of the service's before and after logic.
        var repository = new MainRepository<TEntity>(_factory(), CurrentUser);

        // The before hooks receive cancelable arguments, so an override can stop the database
        // operation. The after hooks get plain arguments and run only once the operation has
        // succeeded.
        repository.BeforeInsert += BeforeInsert;
        repository.BeforeUpdate += BeforeUpdate;
        repository.BeforeDelete += BeforeDelete;

        repository.AfterInsert += AfterInsert;
        repository.AfterUpdate += AfterUpdate;
        repository.AfterDelete += AfterDelete;

        return repository;
    }

    /// <summary>
    /// Default implementation of the insert event to execute code right before the database insert operation takes place
    /// </summary>
    /// <param name="sender">The repository that executed this method as event</param>
    /// <param name="e">The event arguments provide the inserted entity and context handling / operation cancelation after this method finished</param>
    protected virtual void BeforeInsert(object sender, CancelableOperationEventArgs<TEntity> e) { }

    /// <summary>
    /// Default implementation of the update event to execute code right before the database update operation takes place
    /// </summary>
    /// <param name="sender">The repository that executed this method as event</param>
    /// <param name="e">The event arguments provide the updated entity and context handling / operation cancelation after this method finished</param>
    protected virtual void BeforeUpdate(object sender, CancelableOperationEventArgs<TEntity> e) { }

    /// <summary>
    /// Default implementation of the delete event to execute code right before the database delete operation takes place
    /// </summary>
    /// <param name="sender">The repository that executed this method as event</param>
    /// <param name="e">The event arguments provide the deleted entity and context handling / operation cancelation after this method finished</param>
    protected virtual void BeforeDelete(object sender, CancelableOperationEventArgs<TEntity> e) { }

    /// <summary>
    /// Default implementation of the after event to execute code right after the database update operation was successful
    /// </summary>
    /// <param name="sender">The repository that executed this method as event</param>
    /// <param name="e">The event arguments provide the updated entity for final logic to execute</param>
    protected virtual void AfterUpdate(object sender, OperationEventArgs<TEntity> e) { }
    /// <summary>
    /// Default implementation of the after event to execute code right after the database insert operation was successful
    /// </summary>
    /// <param name="sender">The repository that executed this method as event</param>
    /// <param name="e">The event arguments provide the inserted entity for final logic to execute</param>
    protected virtual void AfterInsert(object sender, OperationEventArgs<TEntity> e) { }

    /// <summary>
    /// Default implementation of the after event to execute code right after the database deletion operation was successful
    /// </summary>
    /// <param name="sender">The repository that executed this method as event</param>
    /// <param name="e">The event arguments provide the deleted entity for final logic to execute</param>
    protected virtual void AfterDelete(object sender, OperationEventArgs<TEntity> e) { }

    /// <summary>
    /// A Func that can be used to create a new context
    /// </summary>
    [JsonIgnore, NotInterceptable]
    Func<IContextProvider> IContextFactory.ContextFactory => _factory;
}
