namespace TorraRix.Messaging.Mail;

/// <summary>
/// Specifies a mail client that sends over SMTP
/// </summary>
public interface ISmtpMailClient : IMailClient
{
    /// <summary>
    /// Gets the SMTP options the client sends with
    /// </summary>
    ISmtpMailClientOptions Options { get; }
}
