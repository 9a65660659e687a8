/*
 * Holds the settings and tokens for the Box provider. The options class adds a user agent, URL and
 * client id/secret to the shared cloud provider options. BoxCredentials pairs an access token and
 * a refresh token with an expiry time.
 */
using System;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Box.V2.Exceptions;
using TorraRix;
using TorraRix.Cloud;
using TorraRix.Cloud.Providers.Box;
using TorraRix.Cloud.Transfer;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Box.V2;
using Box.V2.Config;
using Box.V2.Models;
using Box.V2.Request;
using TorraRix.Entities;
using TorraRix.Security;
using Microsoft.Extensions.Logging;

namespace TorraRix.Cloud.Providers.Box;

// Options class
public class BoxCloudProviderServiceOptions : CloudProviderServiceOptions
{
    /// <summary>
    /// Leaves every property unset, so callers building options by hand must fill them in.
    /// </summary>
    public BoxCloudProviderServiceOptions()
    {
    }

    /// <summary>
    /// Reading the named configuration section and the optional validation are left entirely to the
    /// base constructor; nothing Box-specific runs here.
    /// </summary>
    public BoxCloudProviderServiceOptions(IConfiguration config, string configSectionName, bool validate = false)
        : base(config, configSectionName, validate)
    {
    }

    public string UserAgent { get; set; }
    public Uri Url { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
}

public class BoxCredentials
{
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }

    public DateTime ExpiryTime { get; set; }
}
