/*
 * Base class for service options; the configuration constructor passes the section name and
 * validate flag to OptionBase, along with a fixed true.
 */
using TorraRix.Common;
using Microsoft.Extensions.Configuration;

namespace TorraRix.Services;
public abstract class ServiceOptions : OptionBase, IServiceOptions
{
    public ServiceOptions() { }

    public ServiceOptions(IConfiguration config, string configSectionName, bool validate = false)
        : base(config, configSectionName, validate, true)
    {
    }
}
