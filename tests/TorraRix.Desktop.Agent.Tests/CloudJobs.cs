using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Azure.Storage;
using Azure.Storage.Blobs;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>
/// The agent as Program builds it, pointed at the backend stand-in (TORRARIX_BACKEND_URL) for the
/// cloud jobs. The cloud hosts are read from the variables .ci/start-*.sh export; the defaults fit hosts
/// started by hand.
/// </summary>
public class CloudJobsAgent : WebApplicationFactory<Program>
{
    public static readonly string Backend = CloudJobs.Env("TORRARIX_BACKEND_URL", "http://127.0.0.1:5080/");

    static CloudJobsAgent()
    {
        // AWSSDK reads AWS_ENDPOINT_URL_S3; the agent's S3 accounts have no endpoint of their own.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3")))
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", CloudJobs.Moto);
        // The Google Cloud Storage, Google Drive and OneDrive providers read these (.ci/start-cloudapis.sh).
        foreach (var (name, value) in new[] { ("GOOGLE_STORAGE_URL", CloudJobs.CloudApis + "/storage/v1/"), ("GOOGLE_APIS_URL", CloudJobs.CloudApis), ("MICROSOFT_GRAPH_URL", CloudJobs.CloudApis) })
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
                Environment.SetEnvironmentVariable(name, value);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Settings:ServiceUrl", Backend);
        builder.UseSetting("Settings:LoginUrl", Backend);
    }
}

/// <summary>Sign-in, account and host helpers shared by the cloud job tests.</summary>
public static class CloudJobs
{
    public static readonly string Moto = Env("MOTO_URL", "http://127.0.0.1:5000");
    public static readonly string Azurite = Env("AZURITE_BLOB_URL", "http://127.0.0.1:10000/devstoreaccount1");
    public static readonly string FastrA = Env("FASTR_STUB_URL_A", "http://127.0.0.1:5090");
    public static readonly string FastrB = Env("FASTR_STUB_URL_B", "http://127.0.0.1:5091");
    public static readonly string FastrRootA = Env("FASTR_STUB_ROOT_A", Path.Combine(Path.GetTempPath(), "fastr-a"));
    public static readonly string FastrRootB = Env("FASTR_STUB_ROOT_B", Path.Combine(Path.GetTempPath(), "fastr-b"));
    public static readonly string CloudApis = Env("CLOUDAPIS_URL", "http://127.0.0.1:5082");
    public const string AzuriteAccount = "devstoreaccount1";
    public const string AzuriteKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

    public static string Env(string name, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(value) ? fallback : value;
    }

    public static string NewName(string prefix) => prefix + Guid.NewGuid().ToString("N")[..12];

    /// <summary>Signs a new user up through the agent, confirms it with the mailed token and logs in; returns the bearer token.</summary>
    public static async Task<string> SignInAsync(HttpClient agent, string email = null)
    {
        email ??= NewName("u") + "@example.test";
        const string password = "Pw-1234567890";
        Ok(await agent.PostAsJsonAsync("/Authentication/signup", new { requestToken = "-", name = NewName("n"), email, password }));
        using var backend = new HttpClient { BaseAddress = new Uri(CloudJobsAgent.Backend) };
        var mail = (await backend.GetFromJsonAsync<JsonElement>($"test/outbox?to={Uri.EscapeDataString(email)}"))[0].GetProperty("body").GetString();
        Ok(await agent.PostAsJsonAsync("/Authentication/confirm_signup", new { requestToken = "-", token = mail[(mail.LastIndexOf(' ') + 1)..] }));
        var login = await Json(await agent.PostAsJsonAsync("/Authentication/login", new { requestToken = "-", username = email, password, type = 0 }));
        return login.GetProperty("jwtToken").GetString();
    }

    /// <summary>Stores a cloud account through the agent and answers it as the backend keeps it (with its id).</summary>
    public static async Task<JsonElement> AddAccountAsync(HttpClient agent, string token, object account) =>
        await Json(await agent.PostAsJsonAsync($"/Cloud/insert_account?token={token}", account));

    public static object S3Account(int cloudType = 1) => new { cloudType, name = NewName("s3"), accessKey = "test", secretKey = "test", serviceUrl = Moto, active = true };

    public static object AzureAccount() => new { cloudType = 4, name = NewName("az"), accessKey = AzuriteAccount, secretKey = AzuriteKey, serviceUrl = Azurite, active = true };

    public static object FastrAccount(string url) => new { cloudType = 2048, name = NewName("fastr"), accessKey = "", secretKey = "", serviceUrl = url, active = true };

    /// <summary>
    /// An account on the cloud API stand-in (Google Cloud Storage with a service-account key; Google Drive
    /// and OneDrive with an expired OAuth token, each refresh token its own user; Frame.io by token) or
    /// on the in-process Dropbox and Box stand-ins.
    /// </summary>
    public static object OtherAccount(int cloudType)
    {
        using var rsa = RSA.Create(2048);
        var credentials = cloudType == 16
            ? JsonSerializer.Serialize(new Dictionary<string, string> { ["type"] = "service_account", ["project_id"] = "local-project", ["private_key_id"] = "key1", ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(), ["client_email"] = "tester@local-project.iam.gserviceaccount.com", ["client_id"] = "1", ["token_uri"] = CloudApis + "/token" })
            : JsonSerializer.Serialize(new { AccessToken = "expired", RefreshToken = NewName("user"), ExpiryTime = DateTime.UtcNow.AddHours(-1) });
        return new { cloudType, name = NewName("c"), accessKey = "", secretKey = NewName("token"), serviceUrl = CloudApis + "/frame/v2", credentialsData = credentials, active = true };
    }

    /// <summary>A new bucket (S3 kinds, Azure, Google Cloud Storage) or the provider's one storage for one test.</summary>
    public static async Task<string> NewBucketAsync(int cloudType)
    {
        var name = NewName("t");
        switch (cloudType)
        {
            case 1 or 2 or 8: // AWS, Wasabi, generic S3 on moto
                using (var http = new HttpClient())
                    Ok(await http.PutAsync($"{Moto}/{name}", null)); // moto takes unsigned requests
                return name;
            case 4:
                await new BlobServiceClient(new Uri(Azurite), new StorageSharedKeyCredential(AzuriteAccount, AzuriteKey)).CreateBlobContainerAsync(name);
                return name;
            case 16:
                using (var http = new HttpClient())
                {
                    http.DefaultRequestHeaders.Authorization = new("Bearer", "service-account");
                    Ok(await http.PostAsJsonAsync($"{CloudApis}/storage/v1/b?project=local-project", new { name }));
                }
                return name;
            default:
                return cloudType switch { 1024 => "My Drive", 512 => "OneDrive", 32 => "Project", 128 => "Dropbox", 256 => "Box", _ => "bucket" };
        }
    }

    public static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        var text = await Ok(response).Content.ReadAsStringAsync();
        return string.IsNullOrEmpty(text) ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    public static HttpResponseMessage Ok(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"{(int)response.StatusCode} from {response.RequestMessage?.RequestUri}: {response.Content.ReadAsStringAsync().Result}");
        return response;
    }

    /// <summary>Polls until <paramref name="done"/> answers a value (not default) or the time runs out.</summary>
    public static async Task<T> WaitAsync<T>(Func<Task<T>> done, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var value = await done();
            if (!EqualityComparer<T>.Default.Equals(value, default) || DateTime.UtcNow > until) return value;
            await Task.Delay(200);
        }
    }

    public static byte[] Bytes(int size) => Enumerable.Range(0, size).Select(i => (byte)(i * 31 % 253)).ToArray();
}
