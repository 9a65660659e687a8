/*
 * Handles user events: it sends notifications for an event source using a template path, and reads
 * and sets UserNotifications.
 */
using TorraRix.Services.DTO;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Messaging;
using TorraRix.Security;
using System.Threading.Tasks;

namespace TorraRix.Services
{
    public interface IUserEventService : IEntityServiceBase<UserEvent>, IUserProvider
    {
        Task SendNotificationsAsync(IEventSource eventSource, string templatePath);
        UserNotifications[] GetNotifications();
        void SetNotifications(UserNotifications notification);
    }


}
