/*
 * Holds an access key and secret key read from a configuration section, and exposes them through
 * IAccessKeySecretKeyProvider, which CloudAccount also implements.
 */
using System.ComponentModel.DataAnnotations;
using TorraRix.Common;
using Microsoft.Extensions.Configuration;

namespace TorraRix.Entities;

public class AccessKeySecretKeyOptions : OptionBase, IAccessKeySecretKeyProvider {
    public AccessKeySecretKeyOptions() { }
    public AccessKeySecretKeyOptions(IConfiguration config, string configSectionName, bool validate = false) : base(config, configSectionName, validate, true) { }
    /// <summary>
    /// Required makes DataAnnotations validation reject a null, empty or whitespace-only key.
    /// </summary>
    [Required]
    public string AccessKey { get; set; }
    [Required]
    public string SecretKey { get; set; }
}
