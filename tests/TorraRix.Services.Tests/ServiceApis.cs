/*
 * Gives the service tests the addresses and credentials of the outside HTTP APIs, and builds the
 * settings objects that the IDrive, Storj, AdSignal and billing services take. Each value is read
 * from an environment variable and falls back to a local default. The settings classes read
 * ServiceApis in their property initializers. So each new settings object gets a fresh NewKey, and
 * reads the URLs and tokens from the environment as it is at that moment.
 */
using TorraRix.Data;
using TorraRix.Services.Management;

namespace TorraRix.Services.Tests;

/// <summary>
/// Where the outside APIs of 005's services answer in tests: the stand-in of stubs/ServiceApis
/// (SERVICE_APIS_URL, see .ci/start-serviceapis.sh) and moto (MOTO_URL, MOTO_TLS_URL, see
/// .ci/start-moto.sh), each with a default for a developer who started them by hand.
/// </summary>
static class ServiceApis
{
    /// <summary>
    /// The pattern matches only a string longer than zero, so an unset variable and one set to an
    /// empty string both give the fallback.
    /// </summary>
    static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;

    /// <summary>
    /// A new Uri is built on every access, so the variable is read again each time. A malformed
    /// value throws UriFormatException here.
    /// </summary>
    public static Uri Url => new(Env("SERVICE_APIS_URL", "http://127.0.0.1:5090"));
    public static string Moto => Env("MOTO_URL", "http://127.0.0.1:5000");
    public static string MotoTls => Env("MOTO_TLS_URL", "https://127.0.0.1:5001");
    /// <summary>
    /// Unset or empty gives 1. Any other value that is not an integer makes int.Parse throw
    /// FormatException.
    /// </summary>
    public static int AdSignalUserId => int.Parse(Env("ADSIGNAL_USER_ID", "1"));
    public static string AdSignalToken => Env("ADSIGNAL_API_TOKEN", "adsignal-test-token");

    /// <summary>The HTTP-only services need a connection string but never open it.</summary>
    public static IConnectionStringProvider NoDatabase => new ConnectionStringProvider("Host=127.0.0.1");

    /// <summary>A key of its own makes a fresh reseller / client / account on the stand-in.</summary>
    public static string NewKey(string prefix = "") => prefix + Guid.NewGuid().ToString("N");
}

public sealed class IDriveSettings : ServiceOptions, IIDriveOptions
{
    /// <summary>
    /// Each settings instance gets its own 32-hex-digit key, so two services built in one test
    /// don't share one.
    /// </summary>
    public string ApiKey { get; init; } = ServiceApis.NewKey();
    public Uri BaseAddress { get; init; } = ServiceApis.Url;
}

public sealed class StorjSettings : ServiceOptions, IStorjOptions
{
    public string ApiKey { get; init; } = ServiceApis.NewKey();
    public Uri BaseAddress { get; init; } = ServiceApis.Url;
}

public sealed class AdSignalSettings : ServiceOptions, IAdSignalOptions
{
    public int UserId { get; init; } = ServiceApis.AdSignalUserId;
    public string ApiToken { get; init; } = ServiceApis.AdSignalToken;
    public Uri BaseAddress { get; init; } = ServiceApis.Url;
}

public sealed class BillingSettings : ServiceOptions, IBillingOptions
{
    /// <summary>
    /// The N format has no hyphens, so the key is sk_test_ followed by 32 hex digits.
    /// </summary>
    public string ApiKey { get; init; } = ServiceApis.NewKey("sk_test_");
    public string ApiBase => ServiceApis.Url.ToString().TrimEnd('/');
    public string WHKey => "whsec_test";
    public string SuccessUrl => "/billing/success";
    public string CancelUrl => "/billing/cancel";
    public string AdminUserMonthlyPlanId => "price_admin_monthly";
    public string AdminUserYearlyPlanId => "price_admin_yearly";
    public string CreativeUserMonthlyPlanId => "price_creative_monthly";
    public string CreativeUserYearlyPlanId => "price_creative_yearly";
    public string StandardUserMonthlyPlanId => "price_standard_monthly";
    public string StandardUserYearlyPlanId => "price_standard_yearly";
    public string PerformStorageMonthlyPlanId => "price_perform_monthly";
    public string PerformStorageYearlyPlanId => "price_perform_yearly";
    public string GlobalStorageMonthlyPlanId => "price_global_monthly";
    public string GlobalStorageYearlyPlanId => "price_global_yearly";
    public string ScaleStorageMonthlyPlanId => "price_scale_monthly";
    public string ScaleStorageYearlyPlanId => "price_scale_yearly";
    public string ArchiveStorageMonthlyPlanId => "price_archive_monthly";
    public string ArchiveStorageYearlyPlanId => "price_archive_yearly";
    public string FreeUserPlanId => "price_free_user";
    /// <summary>
    /// Unlike the plan ids above, these three have setters, so a test can replace them after
    /// construction.
    /// </summary>
    public string ConnectionPlanId { get; set; } = "price_connection";
    public string FreeConnectionPlanId { get; set; } = "price_free_connection";
    public string FastrServerPlanId { get; set; } = "price_fastr";
}
