/*
 * Sends mail over SMTP using settings from ISmtpMailClientOptions, which are validated once at
 * construction.
 */
using System.Net;
using System.Net.Mail;

namespace TorraRix.Messaging.Mail;

public class SmtpMailClient : ISmtpMailClient
{
    public ISmtpMailClientOptions Options { get; }

    public SmtpMailClient(ISmtpMailClientOptions options)
    {
        Options = options ?? throw new ArgumentNullException(nameof(options));
        Options.ValidateProperties();
    }

    /// <summary>
    /// Exact duplicate addresses are dropped and the rest are joined with commas into one To field;
    /// the body is always sent as HTML.
    /// </summary>
    public async Task SendAsync(string[] recipients, string subject, string body)
    {
        using MailMessage msg = new(Options.Sender, string.Join(',', recipients.Distinct()), subject, body)
        {
            IsBodyHtml = true
        };
        await SendMailAsync(msg);
    }

    /// <summary>
    /// A new SmtpClient is built and disposed for every message, using explicit credentials rather
    /// than default ones.
    /// </summary>
    public async Task SendMailAsync(MailMessage message)
    {
        using SmtpClient client = new(Options.Host, Options.Port)
        {
            Credentials = new NetworkCredential(Options.Username, Options.Password),
            EnableSsl = Options.EnableSsl,
            DeliveryMethod = SmtpDeliveryMethod.Network,
            UseDefaultCredentials = false,
        };

        await client.SendMailAsync(message);
    }

    /// <summary>
    /// Left empty because no client or connection is kept between sends.
    /// </summary>
    void IDisposable.Dispose()
    { }
}
