/*
 * Exercises AdSignalService without a database. It creates materials, lists them by identifier,
 * reads one back by id, compares several, and opens a session with the ServiceApis credentials.
 * Failures from the remote API surface as TorraRixValidationException, whose message carries the
 * HTTP reason and, for invalid input, the name of the offending field.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TorraRix.Error;

namespace TorraRix.Services.Tests;

/// <summary>AdSignal: sessions, materials and comparisons on the ServiceApis stand-in.</summary>
public class AdSignalTests
{
    /// <summary>
    /// With no settings the defaults are used; the tests that succeed rely on them to authenticate.
    /// </summary>
    static IAdSignalService Service(AdSignalSettings settings = null) =>
        new AdSignalService(ServiceApis.NoDatabase, settings ?? new AdSignalSettings(), null, NullLoggerFactory.Instance);

    static CreateMaterialRequest Spot(string identifier, float seconds, string url) => new()
    {
        Identifier = identifier, Title = "Spot " + identifier, CountryCode = "GB", ExpectedDuration = seconds, MediaUrl = url
    };

    [Fact]
    public async Task MaterialsAreAddedListedAndCompared()
    {
        var service = Service();
        // An eight-character random tag keeps identifiers unique, so the identifier filter below
        // finds only this test's material.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var a = await service.CreateMaterial(Spot(tag + "-a", 30, "https://media.example.test/a.mp4"));
        var b = await service.CreateMaterial(Spot(tag + "-b", 20, "https://media.example.test/b.mp4"));
        // Material c reuses a's media URL, which is why a and c are expected to compare as
        // identical.
        var c = await service.CreateMaterial(Spot(tag + "-c", 30, "https://media.example.test/a.mp4"));
        Assert.Equal(("Spot " + tag + "-a", 30f), (a.Material.Title, a.Material.ExpectedDuration));

        var listed = await service.GetMaterials(1, new Dictionary<string, string> { ["identifier"] = tag + "-b" });
        Assert.Equal([b.Material.Id], listed.Select(m => m.Id));
        Assert.Equal(("GB", "https://media.example.test/b.mp4"), (listed[0].CountryCode, listed[0].Url));
        var byId = await service.GetMaterialById(b.Material.Id);
        Assert.Equal(("Spot " + tag + "-b", "GB", 20f), (byId.Title, byId.CountryCode, byId.ExpectedDuration));

        var same = await service.CompareMaterials([a.Material.Id, c.Material.Id]);
        // Materials with identical media give a maximum frame distance of zero.
        Assert.Equal(0f, same.MaxFrameDistance);
        var different = await service.CompareMaterials([a.Material.Id, b.Material.Id, c.Material.Id]);
        Assert.Equal(3, different.Materials.Count);
        // The float result is compared within a tolerance of 0.001.
        Assert.Equal(1f / 3, different.MaxFrameDistance, 0.001f);
    }

    [Fact]
    public async Task WrongCredentialsAndInvalidMaterialsAreRefused()
    {
        var session = await Service().CreateSession(ServiceApis.AdSignalUserId, ServiceApis.AdSignalToken);
        Assert.False(string.IsNullOrEmpty(session.Jwt));
        Assert.True(session.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var wrong = Service(new AdSignalSettings { ApiToken = "not-the-token" });
        // A wrong API token surfaces as a validation error whose message contains "Bad request".
        var ex = await Assert.ThrowsAsync<TorraRixValidationException>(() => wrong.CreateMaterial(Spot("x", 10, "https://media.example.test/x.mp4")));
        Assert.Contains("Bad request", ex.Message);

        // A zero duration and a malformed URL are sent together. The error is Unprocessable
        // Entity, and its message names media_url.
        var invalid = await Assert.ThrowsAsync<TorraRixValidationException>(() => Service().CreateMaterial(Spot("y", 0, "not a url")));
        Assert.Contains("Unprocessable Entity", invalid.Message);
        Assert.Contains("media_url", invalid.Message);
    }
}
