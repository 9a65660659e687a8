/*
 * Keeps track of which users are subscribed to which named events, for each subscriber kind, and
 * sends notifications to them. Event names are found by reflection over dispatcher types and
 * cached in a static array. GetNotifications left-joins those names with the stored subscriptions,
 * so events without subscribers still appear. SetNotifications replaces the whole subscriber list
 * for one event and kind. SendNotificationsAsync finds the subscribers of the event's account,
 * plus admins, and mails the ones subscribed by email.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using TorraRix.Data;
using TorraRix.DataAccess.Main;
using TorraRix.Entities;
using TorraRix.Messaging;
using TorraRix.Messaging.Mail;
using TorraRix.Security;
using TorraRix.Services.DTO;
using TorraRix.Services.Management;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;

namespace TorraRix.Services;

public partial class UserEventService : ServiceBase<UserEvent>, IUserEventService
{
    private readonly IUserService _userService;
    private readonly IMailClient _mailClient;

    #region Constructors...
    public UserEventService(IUserService userService, IMailClient mailClient, IConnectionStringProvider connection) :
        this(userService, mailClient, connection, user: null)
    { }

    public UserEventService(IUserService userService, IMailClient mailClient, IConnectionStringProvider connection, IUserProvider user) :
        this(userService, mailClient, connection, user: user, loggerFactory: null)
    { }

    public UserEventService(IUserService userService, IMailClient mailClient, IConnectionStringProvider connection, IUserProvider user, ILoggerFactory loggerFactory) : 
        base(connection, user, loggerFactory)
    {
        _userService = userService;
        _mailClient = mailClient;
    }
    #endregion

    #region IUserEventService members...
    /// <summary>
    /// Each entry pairs an event with one subscriber kind. For example, an event with Email
    /// subscribers A and B and no other kinds gives one entry with Users [A, B]. An event with no
    /// stored subscriptions gives a single entry with the default subscriber and an empty user
    /// list.
    /// </summary>
    public UserNotifications[] GetNotifications()
    {
        using var rep = CreateRepository();

        var allEvents = GetAllEventNames();

        // Groups the stored subscriptions by event name and subscriber kind, and collects the
        // usernames in each group.
        var userNotifications = rep.Set()
            .GroupBy(t => new { t.EventName, t.Subscriber })
            .Select(t => new UserNotifications()
            {
                EventName = t.Key.EventName,
                EventSubscriber = t.Key.Subscriber,
                Users = t.Select(u => u.User.Username).ToArray()
            })
            .ToArray();

        // This is a left join: DefaultIfEmpty keeps discovered events that have no group.
        // Subscriptions whose event name is not among the discovered names are dropped here.
        var withUsers = allEvents
            .GroupJoin(userNotifications, 
                @event => @event.Name, 
                notification => notification.EventName, 
                (@event, grp) => new { @event, grp })
            .SelectMany(d => d.grp.DefaultIfEmpty(), (d, notification) =>
                new UserNotifications()
                {
                    EventName = d.@event.Name,
                    EventDescription = d.@event.Description,
                    EventSubscriber = notification?.EventSubscriber ?? default,
                    Users = notification?.Users ?? []
                });

        return withUsers.ToArray();
    }

    /// <summary>
    /// Replaces the subscribers of one event and subscriber kind with the users named (by
    /// username) in the notification.
    /// </summary>
    public void SetNotifications(UserNotifications notification)
    {
        var usernames = notification.Users ?? [];
        // Usernames that match no user, or only deleted users, are skipped without error, so fewer
        // subscribers can be saved than were requested.
        var users = _userService.GetAll(t => usernames.Contains(t.Username) && !t.Deleted).Data;
        using var rep = CreateRepository();
        // Deleting before inserting makes the call a full replacement, so a null or empty Users
        // list clears the subscribers.
        rep.Delete(t => t.EventName == notification.EventName && t.Subscriber == notification.EventSubscriber);
        rep.Insert(users.Select(u => new UserEvent { UserId = u.Id, EventName = notification.EventName, Subscriber = notification.EventSubscriber }).ToArray());
        rep.SaveChanges(false);
    }

    public async Task SendNotificationsAsync(IEventSource eventSource, string templatePath)
    {
        // The body runs on the thread pool, and failures are logged rather than thrown, so the
        // returned task completes normally even when sending fails.
        await Task.Run(async () =>
        {
            try
            {
                // Uses the account of the user who raised the event. If there is no identity or
                // that user is not found, it falls back to the current user's account.
                Guid? accountId = _userService.GetEntity(eventSource?.Identity?.UserId ?? Guid.Empty)?.AccountId ?? CurrentUser.AccountId;

                using var rep = CreateRepository();
                // Admins are notified whatever their account. Other users are notified only within
                // that account, and only when neither the user nor the account is deleted and the
                // account is active.
                var states = rep.GetAll(t =>
                        t.EventName == eventSource.Name &&
                        (t.User.UserType == UserType.Admin || t.User.AccountId == accountId) &&
                        t.User.Deleted == false &&
                        t.User.Account.Deleted == false &&
                        t.User.Account.Active,
                        t => t.User)
                    .ToList()
                    .GroupBy(t => t.Subscriber)
                    .Select(t =>
                        t.Key == EventSubscriber.Email ?
                            _mailClient.SendFromFileAsync(templatePath, recipients: t.Select(e => e.User.Email).ToArray(), data: eventSource.Data) :
                            Task.CompletedTask);

                await Task.WhenAll(states);
            }
            catch (Exception err)
            {
                Logger.LogError(err, $"Send message error - Event: {eventSource.Name} - {err.Message}");
            }
        });
    }
    #endregion

    #region Helpers...
    static TorraRix.Messaging.EventName[] AllEventNames = [];
    private static TorraRix.Messaging.EventName[] GetAllEventNames()
    {
        // An empty array means the names are not loaded yet. If reflection finds no names, the
        // scan repeats on every call.
        if (AllEventNames.Length == 0)
        {
            // Collects the values of the public static EventName fields on types in this assembly
            // that implement IEventDispatcher.
            AllEventNames = typeof(UserEventService).Assembly.
                GetTypes().
                Where(t => typeof(IEventDispatcher).IsAssignableFrom(t)).
                SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static)).
                Where(t => t.FieldType == typeof(TorraRix.Messaging.EventName)).
                Select(t => t.GetValue(null)).
                OfType<TorraRix.Messaging.EventName>().
                ToArray();
        }

        return AllEventNames;
    }
    #endregion
}
