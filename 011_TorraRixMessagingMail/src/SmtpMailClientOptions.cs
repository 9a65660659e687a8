/*
 * Holds SMTP settings that can be set directly or read from a named configuration section, and
 * carries the same validation attributes as ISmtpMailClientOptions.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Configuration;
using TorraRix.Common;

namespace TorraRix.Messaging.Mail;

public class SmtpMailClientOptions : OptionBase, ISmtpMailClientOptions
{
    public SmtpMailClientOptions()
    { }


    /// <summary>
    /// Passes the configuration, section name and validate flag to the base constructor; validate
    /// is off by default, but SmtpMailClient checks the properties itself.
    /// </summary>
    public SmtpMailClientOptions(IConfiguration config, string configSectionName, bool validate = false) : base(config, configSectionName, validate, true)
    { }

    /// <inheritdoc />
    [Required]
    public string Host { get; set; }

    /// <inheritdoc />
    [Range(1, int.MaxValue)]
    public int Port { get; set; }

    /// <inheritdoc />
    public bool EnableSsl { get; set; }

    /// <inheritdoc />
    [Required]
    public string Username { get; set; }

    /// <inheritdoc />
    [Required]
    public string Password { get; set; }

    /// <inheritdoc />
    [Required]
    public string Sender { get; set; }
}
