/*
 * Settings for the local HTTP provider, extending the shared cloud provider options; the
 * configuration constructor hands the section name and optional validation to the base class.
 */
using Microsoft.Extensions.Configuration;

namespace TorraRix.Cloud.Providers.LocalHttp;

public class LocalHttpProviderServiceOptions : CloudProviderServiceOptions
{
    public LocalHttpProviderServiceOptions() { }
    public LocalHttpProviderServiceOptions(IConfiguration config, string configSectionName, bool validate = false) : base(config, configSectionName, validate) { }

    public string? ServerBaseAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? SignalingUrl { get; set; }
    public FileExistsAction FileExistsAction { get; set; }
    /// <summary>
    /// Checksum verification is on unless configuration turns it off.
    /// </summary>
    public bool VerifyChecksum { get; set; } = true;
    /// <summary>
    /// 限速选项（字节/秒），null表示不限速
    /// </summary>
    public long? MaxBytesPerSecond { get; set; } = null;
}
