using Amazon.S3;
using Amazon.S3.Model;
using TorraRix.Entities;

namespace TorraRix.Cloud.Tests;

/// <summary>
/// Addresses of the local hosts the provider tests run against (.ci/start-*.sh export them); the
/// defaults fit hosts started by hand on their usual ports. AWSSDK reads AWS_ENDPOINT_URL_S3 and the
/// factory's Wasabi provider reads WASABI_URL (the Google and OneDrive providers GOOGLE_STORAGE_URL,
/// GOOGLE_APIS_URL, MICROSOFT_GRAPH_URL), so these are set here when the scripts did not.
/// </summary>
internal static class LocalHosts
{
    public static readonly string Moto = Env("MOTO_URL", "http://127.0.0.1:5000");
    public static readonly string MotoTls = Env("MOTO_TLS_URL", "https://127.0.0.1:5001");
    /// <summary>moto with its request signature checks on, and the key of a user it allows.</summary>
    public static readonly (string Url, string Key, string Secret) MotoAuth =
        (Env("MOTO_AUTH_URL", "http://127.0.0.1:5002"), Env("MOTO_AUTH_KEY", "test"), Env("MOTO_AUTH_SECRET", "test"));
    public static readonly string Azurite = Env("AZURITE_BLOB_URL", "http://127.0.0.1:10000/devstoreaccount1");
    public static readonly string CloudApis = Env("CLOUDAPIS_URL", "http://127.0.0.1:5082");
    public const string AzuriteAccount = "devstoreaccount1";
    public const string AzuriteKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

    static LocalHosts()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3")))
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", Moto);
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WASABI_URL")))
            Environment.SetEnvironmentVariable("WASABI_URL", Moto);
        // Read by the Google Cloud Storage, Google Drive and OneDrive providers.
        foreach (var (name, value) in new[] { ("GOOGLE_STORAGE_URL", CloudApis + "/storage/v1/"), ("GOOGLE_APIS_URL", CloudApis), ("MICROSOFT_GRAPH_URL", CloudApis) })
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
                Environment.SetEnvironmentVariable(name, value);
    }

    private static string Env(string name, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(value) ? fallback : value;
    }

    public static CloudAccount Account(CloudProvider type, string accessKey = "test", string secretKey = "test", string serviceUrl = null, string credentials = "") => new()
    {
        Id = Guid.NewGuid(),
        AccountId = Guid.NewGuid(),
        UserId = Guid.NewGuid(),
        CloudType = type,
        Name = type.ToString(),
        AccessKey = accessKey,
        SecretKey = secretKey,
        ServiceUrl = serviceUrl,
        CredentialsData = credentials,
        Active = true
    };

    /// <summary>
    /// The access key of a new moto account that holds no buckets yet (an STS AssumeRole into a
    /// random account id; moto does not check signatures).
    /// </summary>
    public static async Task<string> EmptyMotoAccessKeyAsync()
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, Moto)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["Action"] = "AssumeRole", ["Version"] = "2011-06-15", ["RoleSessionName"] = "t",
                ["RoleArn"] = $"arn:aws:iam::{Random.Shared.NextInt64(100000000000, 999999999999)}:role/t"
            })
        };
        request.Headers.TryAddWithoutValidation("Authorization", "AWS4-HMAC-SHA256 Credential=test/20260101/us-east-1/sts/aws4_request, SignedHeaders=host, Signature=0");
        var reply = await (await http.SendAsync(request)).EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        return System.Xml.Linq.XDocument.Parse(reply).Descendants().First(e => e.Name.LocalName == "AccessKeyId").Value;
    }

    /// <summary>
    /// A new bucket on moto (plain or TLS) for one test; the providers list and fill it.
    /// </summary>
    public static async Task<string> NewBucketAsync(string serviceUrl)
    {
        var name = "t" + Guid.NewGuid().ToString("N")[..20];
        using var client = new AmazonS3Client("test", "test", new AmazonS3Config { ServiceURL = serviceUrl, ForcePathStyle = true });
        await client.PutBucketAsync(new PutBucketRequest { BucketName = name });
        return name;
    }
}
