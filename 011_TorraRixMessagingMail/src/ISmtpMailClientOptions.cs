using System.ComponentModel.DataAnnotations;
using TorraRix.Common;

namespace TorraRix.Messaging.Mail;

/// <summary>
/// Specifies properties for SMTP mail client options
/// </summary>
public interface ISmtpMailClientOptions : IOptionBase
{
    /// <summary>
    /// Gets SMTP host
    /// </summary>
    [Required]
    string Host { get; }

    /// <summary>
    /// Gets SMTP port
    /// </summary>
    [Range(1, int.MaxValue)]
    int Port { get; }

    /// <summary>
    /// Gets value that indicates to use SSL
    /// </summary>
    bool EnableSsl { get; }

    /// <summary>
    /// Gets SMTP username
    /// </summary>
    [Required]
    string Username { get; }

    /// <summary>
    /// Gets SMTP password
    /// </summary>
    [Required]
    string Password { get; }

    /// <summary>
    /// Gets Email address of sender
    /// </summary>
    [Required]
    string Sender { get; }
}
