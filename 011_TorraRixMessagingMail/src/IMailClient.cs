using System.Net.Mail;

namespace TorraRix.Messaging.Mail;

/// <summary>
/// Specifies methods for sending mail
/// </summary>
public interface IMailClient : IMessagingBase, IDisposable
{
    /// <summary>
    /// Defines method for sending mail
    /// </summary>
    /// <param name="recipients">array of email addresses</param>
    /// <param name="subject">Email subject</param>
    /// <param name="body">Email body</param>
    Task SendAsync(string[] recipients, string subject, string body);

    /// <summary>
    /// Send a mail message
    /// </summary>
    /// <param name="message">mail message</param>
    Task SendMailAsync(MailMessage message);
}
