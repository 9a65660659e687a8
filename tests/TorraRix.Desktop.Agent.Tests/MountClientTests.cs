/*
 * Exercises the agent's management API for NFS and SMB client mounts and checks the results in the
 * log written by the mount tools put first on PATH. MountAgentFixture is created once for the test
 * class. It prepends the tools folder to PATH and points MOUNT_STUB_LOG at a file under a fresh
 * temp root. It then hosts the agent in-process against the backend URL, creates and confirms a
 * new backend user, and starts the agent with that user's JWT. Each test posts, puts and deletes
 * client models, then counts matching log lines. Mount targets differ per test because every test
 * shares one log.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using TorraRix.Desktop.Services.Models;
using TorraRix.Servives;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>
/// The agent signed in (a new user on the backend stand-in, TORRARIX_BACKEND_URL) and started, with
/// the mount stand-ins of stubs/mount-tools first on PATH, so the NFS and SMB clients' "Unix" OS
/// services run osascript/mount/mount_smbfs/umount; each request lands in the stub log.
/// </summary>
public sealed class MountAgentFixture : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync; the null! initializer only holds until xUnit calls it before
    /// the first test.
    /// </summary>
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so every fixture instance gets its own
    /// root, and with it its own log and mount folders.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "mount-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Computed on each access; the file exists only after a mount tool has written to it, which
    /// LogLines allows for.
    /// </summary>
    public string Log => Path.Combine(Root, "mount.log");

    public async Task InitializeAsync()
    {
        var tools = RepoFolder("stubs/mount-tools");
        // Prepending, rather than appending, makes the tools in this folder win over any system
        // command of the same name that the agent runs by name.
        Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // The root must exist before the log path under it is handed to the tools, or their first
        // write would have no folder.
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("MOUNT_STUB_LOG", Log);

        // Without TORRARIX_BACKEND_URL the backend is expected on local port 5080.
        var backend = Environment.GetEnvironmentVariable("TORRARIX_BACKEND_URL") ?? "http://127.0.0.1:5080/";
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            // Service and login calls of the hosted agent both go to the same backend.
            b.UseSetting("Settings:ServiceUrl", backend);
            b.UseSetting("Settings:LoginUrl", backend);
        });
        // CreateClient builds the in-memory test server, so the agent runs inside this test
        // process and its commands inherit the PATH and log variable set above.
        Client = Factory.CreateClient();

        // A new user: sign up, read the confirmation token from the stand-in's outbox, confirm, log in.
        using var api = new HttpClient { BaseAddress = new Uri(backend) };
        // Each signup, confirm and login call needs its own fresh request token. This posts with
        // no body, throws on a non-success status, and returns the raw response text as the token.
        async Task<string> RequestToken() => await (await api.PostAsync("api/authentication/request_token", null)).EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        var email = $"mount-{Guid.NewGuid():N}@example.test";
        (await api.PostAsJsonAsync("api/desktop/signup", new { requestToken = await RequestToken(), name = "Mount Tests", email, password = "Pass-word-1" })).EnsureSuccessStatusCode();
        // Takes the last mail in the outbox array for this address. The address holds a new GUID,
        // so that mail is the signup confirmation.
        var mail = JsonDocument.Parse(await api.GetStringAsync($"test/outbox?to={Uri.EscapeDataString(email)}")).RootElement.EnumerateArray().Last();
        // The token is whatever follows the last ": " in the mail body, trimmed; a body "Code:
        // abc\n" yields "abc".
        var token = mail.GetProperty("body").GetString()!.Split(": ").Last().Trim();
        (await api.PostAsJsonAsync("api/desktop/confirm_signup", new { requestToken = await RequestToken(), token })).EnsureSuccessStatusCode();
        var login = await (await api.PostAsJsonAsync("api/authentication/login", new { requestToken = await RequestToken(), username = email, password = "Pass-word-1" })).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();

        // The JWT from the login response is escaped so it travels as one query value; a non-200
        // start fails the whole fixture.
        var start = await Client.PostAsync($"/Management/command/Start?token={Uri.EscapeDataString(login.GetProperty("jwtToken").GetString()!)}", null);
        Assert.Equal(HttpStatusCode.OK, start.StatusCode);
    }

    public async Task DisposeAsync()
    {
        // Stops the agent before the host is disposed; the response is not checked.
        await Client.PostAsync("/Management/command/Stop", null);
        Client.Dispose();
        await Factory.DisposeAsync();
        // An IOException while deleting leaves the temp root behind instead of failing teardown.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Returns an empty array when no tool has run yet, so counts start at zero.
    /// </summary>
    public string[] LogLines() => File.Exists(Log) ? File.ReadAllLines(Log) : [];

    /// <summary>
    /// Walks up from the test binary folder through each parent until the relative folder exists,
    /// and throws once past the filesystem root.
    /// </summary>
    private static string RepoFolder(string relative)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, relative);
            if (Directory.Exists(candidate)) return candidate;
        }
        throw new DirectoryNotFoundException(relative);
    }
}

/// <summary>
/// The fixture, and so the agent and the log, is shared by every test here. xUnit runs the tests of
/// one class one after another, so log counts are not raced.
/// </summary>
public class MountClientTests(MountAgentFixture agent) : IClassFixture<MountAgentFixture>
{
    private readonly HttpClient _client = agent.Client;

    /// <summary>
    /// A line matches if it ends with the text or contains it followed by a space. With text
    /// "umount target=/r/a", the line "umount target=/r/a" matches, but "umount target=/r/ab" does
    /// not.
    /// </summary>
    private int Count(string text) => agent.LogLines().Count(l => l.EndsWith(text) || l.Contains(text + " "));

    [Fact]
    public async Task Nfs_client_mounts_lists_updates_and_unmounts()
    {
        var first = Path.Combine(agent.Root, "nfs one");
        // Id is not set here; the test reads model.Id afterwards to find, update and delete this
        // client.
        var model = new NFSClientModel { Name = "nfs-job", NFSShare = "127.0.0.1:/exports/media", Version = "3", LocalPath = first, Active = true };

        await IsOk(_client.PostAsJsonAsync("/Management/nfsclient", model));
        Assert.Equal(1, Count($"mount type=nfs host=127.0.0.1 share=/exports/media target={first} options=vers=3,resvport"));
        Assert.True(Directory.Exists(first));

        var listed = Assert.Single(await _client.GetFromJsonAsync<NFSClientModel[]>("/Management/nfsclient") ?? [], m => m.Id == model.Id);
        Assert.Equal(first, listed.LocalPath);

        var second = Path.Combine(agent.Root, "nfs two");
        model.LocalPath = second;
        model.Version = "4";
        // Changing the path and version by PUT must unmount the old target once, mount the new one
        // once, and remove the old folder.
        await IsOk(_client.PutAsJsonAsync($"/Management/nfsclient/{model.Id}", model));
        Assert.Equal(1, Count($"umount target={first}"));
        Assert.Equal(1, Count($"mount type=nfs host=127.0.0.1 share=/exports/media target={second} options=vers=4,resvport"));
        Assert.False(Directory.Exists(first));
        Assert.Equal(second, Assert.Single(await _client.GetFromJsonAsync<NFSClientModel[]>("/Management/nfsclient") ?? [], m => m.Id == model.Id).LocalPath);

        // Deleting unmounts the current target and removes its folder, and the client leaves the
        // list.
        await IsOk(_client.DeleteAsync($"/Management/nfsclient/{model.Id}"));
        Assert.Equal(1, Count($"umount target={second}"));
        Assert.False(Directory.Exists(second));
        Assert.DoesNotContain(await _client.GetFromJsonAsync<NFSClientModel[]>("/Management/nfsclient") ?? [], m => m.Id == model.Id);
    }

    [Fact]
    public async Task Smb_client_mounts_lists_updates_and_unmounts()
    {
        var first = Path.Combine(agent.Root, "smb one");
        var model = new SMBClientModel { Name = "smb-job", SMBShare = "//127.0.0.1/public", Version = "3", LocalPath = first, Active = true, IsAuthenticated = true, Username = "alice", Password = "s3cret pass" };

        await IsOk(_client.PostAsJsonAsync("/Management/smbclient", model));
        // The expected line ends at "options=", so only Count's EndsWith test can match it.
        Assert.Equal(1, Count($"mount type=smbfs host=127.0.0.1 share=public target={first} user=alice options="));
        Assert.True(Directory.Exists(first));
        Assert.Equal(first, Assert.Single(await _client.GetFromJsonAsync<SMBClientModel[]>("/Management/smbclient") ?? [], m => m.Id == model.Id).LocalPath);

        var second = Path.Combine(agent.Root, "smb two");
        model.LocalPath = second;
        // Only LocalPath changes on this PUT, yet the client is still unmounted and mounted again
        // at the new target.
        await IsOk(_client.PutAsJsonAsync($"/Management/smbclient/{model.Id}", model));
        Assert.Equal(1, Count($"umount target={first}"));
        Assert.Equal(1, Count($"mount type=smbfs host=127.0.0.1 share=public target={second} user=alice options="));
        Assert.Equal(second, Assert.Single(await _client.GetFromJsonAsync<SMBClientModel[]>("/Management/smbclient") ?? [], m => m.Id == model.Id).LocalPath);

        await IsOk(_client.DeleteAsync($"/Management/smbclient/{model.Id}"));
        Assert.Equal(1, Count($"umount target={second}"));
        Assert.False(Directory.Exists(second));
        Assert.DoesNotContain(await _client.GetFromJsonAsync<SMBClientModel[]>("/Management/smbclient") ?? [], m => m.Id == model.Id);
    }

    /// <summary>A client deactivated by PUT is already unmounted, so deleting it must not unmount again.</summary>
    [Theory]
    [InlineData("nfsclient")]
    [InlineData("smbclient")]
    public async Task Deactivated_client_is_deleted_without_a_second_unmount(string kind)
    {
        // The path includes the kind, so the two theory cases never share a mount target in the
        // common log.
        var path = Path.Combine(agent.Root, kind + " off");
        // The Id is fixed up front so the POST, PUT and DELETE all address the same record.
        var id = Guid.NewGuid().ToString();
        // Builds the same client for either kind with only Active varying between the POST and the
        // PUT.
        object Model(bool active) => kind == "nfsclient"
            ? new NFSClientModel { Id = id, Name = "nfs-off", NFSShare = "127.0.0.1:/exports/off", Version = "3", LocalPath = path, Active = active }
            : new SMBClientModel { Id = id, Name = "smb-off", SMBShare = "//127.0.0.1/off", Version = "3", LocalPath = path, Active = active, Username = "u", Password = "p" };

        await IsOk(_client.PostAsJsonAsync($"/Management/{kind}", Model(true)));
        await IsOk(_client.PutAsJsonAsync($"/Management/{kind}/{id}", Model(false)));
        await IsOk(_client.DeleteAsync($"/Management/{kind}/{id}"));
        // The single unmount comes from the PUT that set Active to false; the later DELETE adds
        // none.
        Assert.Equal(1, Count($"umount target={path}"));
        // Checks the raw JSON text of the list, so any field holding the id would fail the test.
        Assert.DoesNotContain(id, await _client.GetStringAsync($"/Management/{kind}"));
    }

    [Fact]
    public async Task Failing_mount_is_refused_and_not_kept()
    {
        // The .invalid top-level domain is reserved and never resolves. The agent is expected to
        // answer 499 with the tool's error text and keep no record.
        var nfs = new NFSClientModel { Name = "nfs-bad", NFSShare = "no-such-host.invalid:/x", Version = "3", LocalPath = Path.Combine(agent.Root, "nfs bad"), Active = true };
        var res = await _client.PostAsJsonAsync("/Management/nfsclient", nfs);
        // Compared as an int because 499 has no named HttpStatusCode member.
        Assert.Equal(499, (int)res.StatusCode);
        Assert.Contains("can't resolve host no-such-host.invalid", await res.Content.ReadAsStringAsync());
        Assert.DoesNotContain(await _client.GetFromJsonAsync<NFSClientModel[]>("/Management/nfsclient") ?? [], m => m.Id == nfs.Id);

        var smb = new SMBClientModel { Name = "smb-bad", SMBShare = "//no-such-host.invalid/x", Version = "3", LocalPath = Path.Combine(agent.Root, "smb bad"), Active = true, Username = "u", Password = "p" };
        res = await _client.PostAsJsonAsync("/Management/smbclient", smb);
        Assert.Equal(499, (int)res.StatusCode);
        Assert.Contains("can't resolve host no-such-host.invalid", await res.Content.ReadAsStringAsync());
        Assert.DoesNotContain(await _client.GetFromJsonAsync<SMBClientModel[]>("/Management/smbclient") ?? [], m => m.Id == smb.Id);
    }

    [Fact]
    public async Task Agent_pauses_and_resumes_with_clients_mounted_once()
    {
        var nfsPath = Path.Combine(agent.Root, "nfs paused");
        var smbPath = Path.Combine(agent.Root, "smb paused");
        var nfs = new NFSClientModel { Name = "nfs-pause", NFSShare = "localhost:/exports/p", Version = "3", LocalPath = nfsPath, Active = true };
        var smb = new SMBClientModel { Name = "smb-pause", SMBShare = "//localhost/p", Version = "3", LocalPath = smbPath, Active = true, Username = "bob", Password = "pw" };
        await IsOk(_client.PostAsJsonAsync("/Management/nfsclient", nfs));
        await IsOk(_client.PostAsJsonAsync("/Management/smbclient", smb));
        // The finally block deletes both clients even when an assertion fails, so no mounts stay
        // active in the shared agent.
        try
        {
            await IsOk(_client.PostAsync("/Management/command/Pause", null));
            // The health endpoint's runState string is compared with the enum member's name.
            Assert.Equal(RunnableServiceStatus.Paused.ToString(), await RunState());

            // Resuming starts the running clients again, which must not mount a second time.
            await IsOk(_client.PostAsync("/Management/command/Resume", null));
            Assert.Equal(RunnableServiceStatus.Running.ToString(), await RunState());
            // "umount target=" lines do not contain "mount type=", so only mounts are counted, and
            // a trailing space after the path excludes longer paths.
            Assert.Equal(1, agent.LogLines().Count(l => l.Contains("mount type=nfs") && l.Contains($"target={nfsPath} ")));
            Assert.Equal(1, agent.LogLines().Count(l => l.Contains("mount type=smbfs") && l.Contains($"target={smbPath} ")));
            // Such a line would appear if Resume tried to mount a target that was still mounted.
            Assert.DoesNotContain(agent.LogLines(), l => l.Contains("already mounted"));
        }
        finally
        {
            await _client.DeleteAsync($"/Management/nfsclient/{nfs.Id}");
            await _client.DeleteAsync($"/Management/smbclient/{smb.Id}");
        }
    }

    /// <summary>
    /// Awaits the request, disposes the response, and on failure puts the status code and body in
    /// the assertion message.
    /// </summary>
    private static async Task IsOk(Task<HttpResponseMessage> request)
    {
        using var res = await request;
        Assert.True(res.IsSuccessStatusCode, $"{(int)res.StatusCode}: {await res.Content.ReadAsStringAsync()}");
    }

    /// <summary>
    /// Reads the runState field of the health JSON, which is null when the field holds JSON null.
    /// </summary>
    private async Task<string?> RunState() =>
        (await _client.GetFromJsonAsync<JsonElement>("/Management/health")).GetProperty("runState").GetString();
}
