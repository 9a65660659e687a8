/*
 * Checks the agent's Start and Stop commands on a fixture of their own. The test signs in, writes
 * an encrypted data file for that user where Start reads it, starts the agent and confirms that
 * the saved SMB client was loaded from the file. agent_status is compared as an integer against
 * the Started and Stopped constants, while health's runState is compared as a string.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TorraRix.Security.Cryptography;
using static TorraRix.Desktop.Agent.Tests.CloudJobs;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>
/// Management/command/Start: the user from the backend, the shared drives, and the user's encrypted
/// local data file (./data/&lt;userId&gt;/data); then Stop. Own agent, since Start changes its state.
/// </summary>
public class AgentStartJobsTests : IClassFixture<CloudJobsAgent>
{
    /// <summary>
    /// These are the integer values agent_status returns for the two run states.
    /// </summary>
    private const int Started = 1, Stopped = 2;
    private readonly CloudJobsAgent _agent;

    public AgentStartJobsTests(CloudJobsAgent agent) => _agent = agent;

    [Fact]
    public async Task Start_reads_the_users_data_file_and_stop_ends_the_work()
    {
        using var client = _agent.CreateClient();
        var token = await SignInAsync(client);
        // The backend's user id names the data folder and is part of the encryption key, so it is
        // read before the file is written.
        var userId = (await Json(await client.GetAsync($"/Authentication/user?token={token}"))).GetProperty("userId").GetString();
        Assert.Equal(Stopped, (await Json(await client.GetAsync("/Management/agent_status"))).GetInt32());
        // Start with a wrong token is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("/Management/command/Start?token=wrong", null)).StatusCode);

        // What an earlier session saved: an inactive SMB client, encrypted with the user's key.
        var plain = JsonSerializer.Serialize(new
        {
            CloudDrives = Array.Empty<object>(), CloudBackups = Array.Empty<object>(), NFSClients = Array.Empty<object>(),
            SMBClients = new[] { new { Id = "smb-1", Name = "saved share", SMBShare = "//127.0.0.1/share", Version = "3.0", LocalPath = Path.GetTempPath(), Active = false } },
        });
        // The file goes under data/<userId> relative to the process's current directory, where
        // Start reads it.
        var dataDir = Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "data", userId)).FullName;
        // The agent's own registered ISymmetricCryptography encrypts the JSON with a key built
        // from the user id, and the result is stored as Base64 text, the same form Start decrypts.
        var cipher = _agent.Services.GetRequiredService<ISymmetricCryptography>().Encrypt(plain, "belnenia" + userId + "+", Encoding.UTF8).ToBase64String();
        await File.WriteAllTextAsync(Path.Combine(dataDir, "data"), cipher);

        // Start needs the user's token; Stop further down is sent without one.
        Ok(await client.PostAsync($"/Management/command/Start?token={token}", null));
        Assert.Equal(Started, (await Json(await client.GetAsync("/Management/agent_status"))).GetInt32());
        Assert.Equal("Started", (await Json(await client.GetAsync("/Management/health"))).GetProperty("runState").GetString());
        var started = DateTime.UtcNow;
        var smb = await Json(await client.GetAsync("/Management/smbclient"));
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10)); // loaded: no wait for the load gate
        Assert.Equal("saved share", Assert.Single(smb.EnumerateArray()).GetProperty("name").GetString());
        // The user has no shared cloud drives, so the drive list stays empty even though the saved
        // file lists none either.
        Assert.Empty((await Json(await client.GetAsync("/Management/clouddrive"))).EnumerateArray()); // no shared drives granted

        Ok(await client.PostAsync("/Management/command/Stop", null));
        Assert.Equal(Stopped, (await Json(await client.GetAsync("/Management/agent_status"))).GetInt32());
        Assert.Equal("Stopped", (await Json(await client.GetAsync("/Management/health"))).GetProperty("runState").GetString());
    }
}
