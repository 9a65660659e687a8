/*
 * Relays the SharedDriveNotificationRaised events from a FileUploader to a service bus. Before
 * each notification is sent, it is stamped with the username and account id of the UserModel. The
 * subscription is made in the constructor, so notifications raised before construction are not
 * seen.
 */
using Microsoft.Extensions.Logging;
using TorraRix.Desktop.Services.Models;

namespace TorraRix.Desktop.Services.Core;

/// <summary>
/// Publishes shared drive notifications to the event bus <see cref="IServiceBusService{T}"/>.
/// </summary>
public class SharedCloudDriveNotification
{
    readonly FileUploader _fileUploader;
    readonly UserModel _user;
    readonly IServiceBusService<SharedDriveNotification> _serviceBusService;
    readonly ILogger? _logger;

    public SharedCloudDriveNotification(FileUploader fileUploader, UserModel User,
        IServiceBusService<SharedDriveNotification> serviceBusService,
        ILoggerFactory? loggerFactory = null)
    {
        _fileUploader = fileUploader;
        _user = User;
        _serviceBusService = serviceBusService;
        _logger = loggerFactory?.CreateLogger<SharedCloudDriveNotification>();

        // The handler is attached last, after all fields are set, so it never runs against an
        // unset user or bus.
        _fileUploader.SharedDriveNotificationRaised += HandleSharedDriveNotification;
    }

    /// <summary>
    /// The handler is async void, so an exception escaping it would not reach the code that raised
    /// the event. The try/catch keeps every failure inside the handler.
    /// </summary>
    private async void HandleSharedDriveNotification(object? sender, TorraRix.Desktop.Services.Models.SharedDriveNotification e)
    {
        try
        {
            // These assignments mutate the event argument object in place, so anything else
            // holding the same object sees User and AccountId set afterwards.
            e.User = _user.Username;
            e.AccountId = _user.AccountId;

            await _serviceBusService.SendMessageAsync(e, e.SharedCloudDriveId.ToString());
        }
        catch (Exception ex)
        {
            // A failed send is only logged, and nothing is logged at all when no logger factory
            // was supplied.
            _logger?.LogWarning(ex, "Failed to send the shared drive notification for '{ObjectKey}'", e.ObjectKey);
        }
    }
}

public struct UserNotification
{
    public string User { get; set; }
    public string Key { get; set; }
    public SharedDriveOperation Operation { get; set; }
    public string SharedDriveName { get; set; }
}
