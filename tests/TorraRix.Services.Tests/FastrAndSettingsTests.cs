using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Security.Cryptography;
using TorraRix.Cloud;
using TorraRix.Services.Management;
using TorraRix.Services.Services;

namespace TorraRix.Services.Tests;

/// <summary>Fastr servers, licences and connection logs; SSO, API tokens and account log settings.</summary>
public class FastrAndSettingsTests(ServiceDatabase db) : IClassFixture<ServiceDatabase>
{
    [Fact]
    public void ServersStartActive()
    {
        IFastrServerService servers = new FastrServerService(db.Connection, db.AdminUser, db.Logs);
        // Active=false and Deleted=true are passed so that the stored values show Insert
        // overriding them.
        var server = new FastrServer { AccountId = db.Account.Id, UserId = db.Admin.Id, Name = "edge", ServiceUrl = "http://127.0.0.1", Port = "8080", Username = "u", Password = "p", Active = false, Deleted = true };
        servers.Insert(server);
        var stored = servers.GetEntity(server.Id);
        Assert.Equal(("edge", true, false), (stored.Name, stored.Active, stored.Deleted));
        Assert.Equal("**********", new[] { stored }.Select(s => new FastrServer { Password = s.Password }).ObfuscateData().Single().Password);
    }

    [Fact]
    public void LicenceIsValidOnlyForItsMachineUntilRevokedOrExpired()
    {
        var cloudAccounts = new CloudAccountService(new CloudProviderFactory(), new EncryptionKeyProvider("k"), db.Connection, db.AdminUser, db.Logs);
        IFastrLicenseService licences = new FastrLicenseService(db.Connection, db.AdminUser, db.Logs, new EncryptionKeyProvider("k"), cloudAccounts);

        // The last argument, 4, comes back below as MaxConnections.
        var licence = licences.GenerateLicense(db.Admin.Id, db.Account.Id, LicenseType.Standard, 30, 4);
        // A key is four groups of four upper-case letters or digits joined by hyphens, for example
        // ABCD-1234-EFGH-5678.
        Assert.Matches("^[A-Z0-9]{4}(-[A-Z0-9]{4}){3}$", licence.LicenseKey);
        Assert.Equal("License is not activated", licences.ValidateLicense(licence.LicenseKey, "machine-1").Error);
        Assert.NotNull(licences.ActivateLicense(licence.LicenseKey, "machine-1", "Studio"));
        // Once bound to machine-1, the licence cannot be activated on another machine, and
        // activation returns null.
        Assert.Null(licences.ActivateLicense(licence.LicenseKey, "machine-2"));

        var ok = licences.ValidateLicense(licence.LicenseKey, "machine-1");
        Assert.True(ok.IsValid);
        Assert.Equal(4, ok.MaxConnections);
        Assert.Equal("License is not valid for this machine", licences.ValidateLicense(licence.LicenseKey, "machine-2").Error);
        // A key that is well formed but unknown reports "License not found".
        Assert.Equal("License not found", licences.ValidateLicense("NOPE-NOPE-NOPE-NOPE", "machine-1").Error);

        Assert.True(licences.RevokeLicense(licence.Id));
        // Revoking by Id makes validation fail.
        Assert.False(licences.ValidateLicense(licence.LicenseKey, "machine-1").IsValid);

        // A second licence is made with only validityDays given.
        var old = licences.GenerateLicense(db.Admin.Id, db.Account.Id, validityDays: 30);
        licences.ActivateLicense(old.LicenseKey, "machine-1");
        var stored = licences.GetByLicenseKey(old.LicenseKey);
        // Expiry is pushed into the past through Update, so validation reports an expired licence
        // at once.
        stored.ExpiredAt = DateTime.UtcNow.AddMinutes(-1);
        licences.Update(stored);
        Assert.Equal("License has expired", licences.ValidateLicense(old.LicenseKey, "machine-1").Error);

        var revoked = licences.GetByLicenseKey(old.LicenseKey);
        // The licence is now both expired and revoked, and the revoked message is the one
        // expected.
        revoked.Status = LicenseStatus.Revoked;
        licences.Update(revoked);
        Assert.Equal("License has been revoked", licences.ValidateLicense(old.LicenseKey, "machine-1").Error);
    }

    [Fact]
    public async Task ConnectionsAreLogged()
    {
        // This account is written straight to the context, without going through
        // CloudAccountService.
        var cloud = new CloudAccount { AccountId = db.Account.Id, UserId = db.Admin.Id, CloudType = CloudProvider.LocalHttp, Name = "fastr" };
        using (var ctx = db.Context()) { ctx.CloudAccounts.Add(cloud); ctx.SaveChanges(); }
        IFastrConnectionLogService logs = new FastrConnectionLogService(db.Connection, db.AdminUser, db.Logs);

        // Called through the concrete class; the technique, success flag and failure reason are
        // read back below.
        var log = await ((FastrConnectionLogService)logs).LogConnectionAsync(cloud.Id, db.Account.Id, db.Admin.Id, ConnectionMode.Direct,
            NatType.FullCone, NatType.Symmetric, "hole-punch", 120, "127.0.0.1:1", "127.0.0.1:2", false, "timeout");

        var stored = logs.GetEntity(log.Id);
        Assert.Equal(("hole-punch", false, "timeout"), (stored.ConnectionTechnique, stored.Success, stored.FailureReason));
        // ConnectedAt is not passed in, so it must be set on logging; the five-minute window
        // allows for delay.
        Assert.True(stored.ConnectedAt > DateTime.UtcNow.AddMinutes(-5));
    }

    [Fact]
    public void OneSsoAndLogSettingPerAccount()
    {
        IOktaSSOService okta = new OktaSSOService(db.Connection, db.AdminUser, db.Logs);
        IEntraIDSSOService entra = new EntraIDSSOService(db.Connection, db.AdminUser, db.Logs);
        ISamlSSOService saml = new SamlSSOService(db.Connection, db.AdminUser, db.Logs);
        IAccountLogSettingService logSettings = new AccountLogSettingService(db.Connection, db.AdminUser, db.Logs);

        okta.Insert(new OktaSSO { AccountId = db.Account.Id, ClientId = "c", ClientSecret = "s", OpenIdURL = "https://127.0.0.1/oauth2", Active = true });
        // A second Okta row for the same account is refused, and the first row keeps its ClientId.
        Assert.Throws<TorraRixValidationException>(() => okta.Insert(new OktaSSO { AccountId = db.Account.Id, ClientId = "c2", ClientSecret = "s", OpenIdURL = "https://127.0.0.1/o", Active = true }));
        Assert.Equal("c", okta.GetAll(t => t.AccountId == db.Account.Id).Data.Single().ClientId);

        entra.Insert(NewEntra());
        // Entra and SAML configurations follow the same one-per-account rule.
        Assert.Throws<TorraRixValidationException>(() => entra.Insert(NewEntra()));
        saml.Insert(NewSaml());
        Assert.Throws<TorraRixValidationException>(() => saml.Insert(NewSaml()));

        logSettings.Insert(new AccountLogSetting { AccountId = db.Account.Id, Token = "t", ServerAddress = "127.0.0.1", ServicePort = "514", Active = true });
        // A second log setting for the account is refused, which leaves a count of one.
        Assert.Throws<TorraRixValidationException>(() => logSettings.Insert(new AccountLogSetting { AccountId = db.Account.Id, Token = "t2", ServerAddress = "127.0.0.1", ServicePort = "514" }));
        Assert.Equal(1, logSettings.Count(t => t.AccountId == db.Account.Id));
    }

    [Fact]
    public void ApiTokensAreStoredAndRemoved()
    {
        IApiTokenService tokens = new ApiTokenService(db.Connection, db.AdminUser, db.Logs);
        var token = new ApiToken { Title = "ci", Token = Guid.NewGuid().ToString("N"), ExpirationDate = new DateTime(2031, 1, 2) };
        tokens.Insert(token);
        Assert.Equal(new DateTime(2031, 1, 2), tokens.GetEntity(token.Id).ExpirationDate);
        // Delete by predicate returns the number of rows removed, and GetEntity then returns null.
        Assert.Equal(1, tokens.Delete(t => t.Id == token.Id));
        Assert.Null(tokens.GetEntity(token.Id));
    }

    /// <summary>
    /// Builds an identical Entra row for the fixture's account on each call, so the second insert
    /// hits the one-per-account rule; NewSaml does the same.
    /// </summary>
    EntraIDSSO NewEntra() => new() { AccountId = db.Account.Id, ClientId = "c", ClientSecret = "s", OpenIdURL = "https://127.0.0.1/entra", Active = true };

    SamlSSO NewSaml() => new() { AccountId = db.Account.Id, Certificate = "cert", SPEntityId = "sp", IdPSSOURL = "https://127.0.0.1/saml", Active = true };
}
