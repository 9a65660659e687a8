/*
 * Shared fixture for the drive tests. It signs up a new owner directly on the backend's api routes
 * and builds the agent host pointed at that backend. It then starts the agent through
 * Management/command/Start with the owner's JWT. Tests call CreateDriveAsync, which reserves a
 * fresh prefix folder under the Fastr root, creates the drive and moves its cache into Temp. Tests
 * write into that folder to plant cloud objects and read it back to see uploads. DisposeAsync
 * stops the agent, disposes the host and deletes Temp and every recorded prefix folder.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>
/// Drives, backups, file system, reports: the agent as Program builds it, pointed at the
/// backend stand-in (TORRARIX_BACKEND_URL, .ci/start-backend.sh, started with Backend:TestRoutes) and
/// started for a user of its own (signed up and confirmed through the stand-in). Drives and backups
/// use the LocalHttp provider on the Fastr stand-in (FASTR_STUB_URL_A / FASTR_STUB_ROOT_A,
/// .ci/start-fastr.sh), each under a prefix of its own in the bucket "bucket".
/// </summary>
public sealed class DriveAgent : IAsyncLifetime
{
    /// <summary>
    /// The trailing slash matters: relative paths such as "api/..." and "test/outbox" resolve under
    /// a base URI ending in "/", while without it they would replace the base's last path segment.
    /// </summary>
    public static readonly string BackendUrl = Env("TORRARIX_BACKEND_URL", "http://127.0.0.1:5080/").TrimEnd('/') + "/";
    public static readonly string FastrUrl = Env("FASTR_STUB_URL_A", "http://127.0.0.1:5090");
    public static readonly string FastrRoot = Env("FASTR_STUB_ROOT_A", Path.Combine(Path.GetTempPath(), "fastr-a"));
    /// <summary>
    /// Every drive shares this bucket; drives are kept apart only by their prefixes.
    /// </summary>
    public const string Bucket = "bucket";

    /// <summary>
    /// Factory, Client and Token are set in InitializeAsync and are not usable before xUnit has
    /// called it.
    /// </summary>
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;
    public string Token { get; private set; } = "";
    /// <summary>
    /// Created when the fixture is constructed; drive caches are moved here and the whole folder is
    /// removed on dispose.
    /// </summary>
    public string Temp { get; } = Directory.CreateTempSubdirectory("agent-drives-").FullName;
    /// <summary>
    /// Prefixes are recorded so DisposeAsync can delete their folders under FastrRoot.
    /// </summary>
    private readonly List<string> _prefixes = [];

    private static string Env(string name, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(value) ? fallback : value;
    }

    public async Task InitializeAsync()
    {
        // The owner must exist before the agent starts, because the Start command carries the
        // owner's token.
        Token = await SignUpAsync();
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            b.UseSetting("Settings:ServiceUrl", BackendUrl);
            b.UseSetting("Settings:LoginUrl", BackendUrl);
        });
        Client = Factory.CreateClient();
        var start = await Client.PostAsync($"/Management/command/Start?token={Uri.EscapeDataString(Token)}", null);
        // The response body is the assert message, so a refused start shows the agent's reason.
        Assert.True(start.IsSuccessStatusCode, await start.Content.ReadAsStringAsync());
    }

    /// <summary>A new owner on the backend stand-in, confirmed from its outbox; returns the JWT.</summary>
    private static async Task<string> SignUpAsync()
    {
        using var backend = new HttpClient { BaseAddress = new Uri(BackendUrl) };
        var email = $"drives-{Guid.NewGuid():N}@example.test";
        const string password = "Drive-Pass-1";
        // Each backend call below gets its own freshly requested token.
        async Task<string> RequestToken() => await (await backend.PostAsync("api/authentication/request_token", null)).Content.ReadAsStringAsync();

        (await backend.PostAsJsonAsync("api/desktop/signup", new { requestToken = await RequestToken(), name = "drives", email, password })).EnsureSuccessStatusCode();
        var outbox = await backend.GetStringAsync($"test/outbox?to={Uri.EscapeDataString(email)}");
        // The outbox is read as raw JSON text, so the capture stops at a quote or backslash, which
        // ends the token at its JSON string boundary or an escape.
        var code = Regex.Match(outbox, "confirmation token: ([^\"\\\\]+)").Groups[1].Value;
        (await backend.PostAsJsonAsync("api/desktop/confirm_signup", new { requestToken = await RequestToken(), token = code })).EnsureSuccessStatusCode();
        var login = await backend.PostAsJsonAsync("api/authentication/login", new { requestToken = await RequestToken(), username = email, password });
        login.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await login.Content.ReadAsStringAsync()).RootElement.GetProperty("jwtToken").GetString()!;
    }

    /// <summary>A fresh prefix in the bucket; returns the folder the stand-in keeps its objects in.</summary>
    public string NewPrefix(out string prefix)
    {
        // A letter plus the first 12 hex digits of a new Guid, unique per drive.
        prefix = "a" + Guid.NewGuid().ToString("N")[..12];
        _prefixes.Add(prefix);
        // Creates and returns the folder that holds the prefix's objects, for example
        // FastrRoot/bucket/a1b2c3d4e5f6.
        return Directory.CreateDirectory(Path.Combine(FastrRoot, Bucket, prefix)).FullName;
    }

    /// <summary>
    /// Local is the drive's folder after the cache move; Cloud is its prefix folder on the Fastr
    /// side.
    /// </summary>
    public sealed record Drive(string Id, string Name, string Local, string Cloud, string Prefix);

    /// <summary>Adds a drive through Management/clouddrive and moves its cache to a temp folder.</summary>
    public async Task<Drive> CreateDriveAsync(string driveName, int syncType)
    {
        var cloud = NewPrefix(out var prefix);
        // maximumCacheSize 1L << 30 is 1 GiB, and syncIntervalSeconds 2 keeps background syncs
        // frequent enough for the polling waits.
        var created = await Json(await Client.PostAsJsonAsync("/Management/clouddrive", new
        {
            name = "drive-" + prefix, storageName = Bucket, storageId = Bucket, prefix, driveName,
            driveType = 2, syncType, allowDelete = true, maximumCacheSize = 1L << 30, syncIntervalSeconds = 2,
            transferOptions = Options(), account = Account()
        }));
        // The created drive JSON is sent back whole with only localPath replaced, so the other
        // drive settings are kept as the agent returned them.
        var moved = JsonNode.Parse(created.GetRawText())!;
        var cachePath = (string)moved["localPath"]!;
        var local = Directory.CreateDirectory(Path.Combine(Temp, prefix)).FullName;
        moved["localPath"] = local;
        await Json(await Client.PutAsJsonAsync($"/Management/clouddrive_change_cache/{moved["id"]}", moved));
        // The delete is not recursive, so it throws if the old cache folder still holds anything
        // after the move.
        Directory.Delete(cachePath);
        return new Drive((string)moved["id"]!, (string)moved["name"]!, local, cloud, prefix);
    }

    /// <summary>
    /// Ids are new on every call, so each drive gets an account of its own pointing at the Fastr
    /// server.
    /// </summary>
    public static object Account() => new
    {
        id = Guid.NewGuid(), accountId = Guid.NewGuid(), userId = Guid.NewGuid(),
        cloudType = (int)TorraRix.Entities.CloudProvider.LocalHttp, name = "fastr", serviceUrl = FastrUrl, active = true
    };

    /// <summary>
    /// 5 * 1024 * 1024 is 5,242,880 bytes per chunk.
    /// </summary>
    public static object Options() => new { chunkSize = 5 * 1024 * 1024, retryCount = 1, concurrentChunks = 1, concurrentFiles = 2 };

    /// <summary>
    /// Checks the condition before the deadline, so it runs at least once. It then retries every
    /// 200 ms until it holds, or throws TimeoutException naming what was awaited.
    /// </summary>
    public static async Task Until(Func<Task<bool>> condition, string what, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("Timed out waiting until " + what);
            await Task.Delay(200);
        }
    }

    public static Task Until(Func<bool> condition, string what, int seconds = 30) => Until(() => Task.FromResult(condition()), what, seconds);

    /// <summary>
    /// Returns null for a missing file or on IOException, such as a file the agent is still
    /// writing, so polling callers simply retry.
    /// </summary>
    public static string? Read(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (IOException) { return null; }
    }

    public static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        // The body is read before the assert so a failure message carries the agent's answer.
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
        // Clone detaches the element from the parsed document so it can be used after this method
        // returns.
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// Teardown order: stop the agent, then dispose client and host, then delete folders the host
    /// may have held open. Failures at each step are swallowed so the later steps still run.
    /// </summary>
    public async Task DisposeAsync()
    {
        try { await Client.PostAsync("/Management/command/Stop", null); } catch (Exception) { }
        Client?.Dispose();
        if (Factory != null) await Factory.DisposeAsync();
        try { Directory.Delete(Temp, true); } catch (IOException) { }
        foreach (var prefix in _prefixes)
        {
            try { Directory.Delete(Path.Combine(FastrRoot, Bucket, prefix), true); } catch (IOException) { }
        }
    }
}
