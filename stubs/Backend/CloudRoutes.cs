// Stand-in for the TorraRix backend's cloud-account, OAuth-linking, managed-storage, storage-key,
// Fastr-server and Fastr-settings routes, as called by 006's CloudService, AgentCloudAccountService,
// StorageService, FastrService and DesktopFastrSettingsService. Accounts, buckets and keys are kept in
// the store; bucket usage is summed from the transfer history posted to it. OAuth linking uses this
// app's own /oauth/{provider}/authorize page in place of the provider's, so codes are issued and
// redeemed here. Managed (internal) storage points at Backend:ManagedStorage:ServiceUrl.
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Services;

namespace TorraRix.Backend.Stub;

/// <summary>
/// Map registers the routes on the app over the shared Store. Nearly every route finds the caller
/// with db.Me(context) and reaches cloud accounts only through Visible, which keeps the caller's
/// account's undeleted accounts that the caller owns or that are shared. Deleting a cloud account
/// only marks it Deleted, is allowed only for its owner, and drops its buckets, and Fastr servers
/// are likewise only marked. OAuth linking takes three calls: the generate route stores a grant
/// with a random state, the local authorize page adds a code and redirects, and the callback
/// redeems that state and code once and adds the account. Usage figures are sums of the completed
/// transfers in the store's history.
/// </summary>
public static class CloudRoutes
{
    public static void Map(WebApplication app, Store db)
    {
        // ---- cloud accounts
        app.MapGet("/api/desktop/get_all", (HttpContext context) => new { Data = Visible(db, db.Me(context)).ToList() });

        app.MapGet("/api/desktop/get_cloudaccount", (HttpContext context, Guid id) => Own(db, db.Me(context), id));

        app.MapPost("/api/desktop/insert", (HttpContext context, CloudAccount value) => Add(db, db.Me(context), value));

        app.MapDelete("/api/desktop/delete", (HttpContext context, Guid id) => Remove(db, db.Me(context), id, internalStorage: null));

        app.MapPost("/api/desktop/send_download_url", (HttpContext context, SendDownloadURLRequest request) =>
        {
            var me = db.Me(context);
            var account = Own(db, me, request.CloudAccountId);
            if (string.IsNullOrWhiteSpace(request.Email)) throw new HttpError(400, "An email is required.");
            db.Send(request.Email, $"{me.Username} shared a file with you",
                $"Account: {account.Name}\nBucket: {request.StorageName}\nKey: {request.Key}\nValid for {(request.ExpireHours > 0 ? request.ExpireHours : 24)} hours\n{request.Note}");
            return Results.Ok();
        });

        app.MapPut("/api/cloudaccount/manage_share", (HttpContext context, CloudAccount value) =>
        {
            Own(db, db.Me(context), value.Id).Shared = value.Shared;
            return Results.Ok();
        });

        // Sent by the cloud providers without a user token when they refresh an account's credentials.
        app.MapPost("/api/cloudaccount/update", (CloudAccount value) =>
        {
            var account = Store.Found(db.CloudAccounts.FirstOrDefault(a => a.Id == value.Id && !a.Deleted), "Cloud account");
            account.AccessKey = value.AccessKey;
            account.SecretKey = value.SecretKey;
            account.CredentialsData = value.CredentialsData ?? "";
            if (value.ServiceUrl != null) account.ServiceUrl = value.ServiceUrl;
            return Results.Ok();
        });

        // ---- OAuth linking
        foreach (var (name, provider) in new[] { ("dropbox", CloudProvider.Dropbox), ("box", CloudProvider.Box), ("onedrive", CloudProvider.OneDrive), ("googledrive", CloudProvider.GoogleDrive) })
        {
            app.MapPost($"/api/desktop/generate_{name}_authorization_url", (HttpContext context, OAuthStart request) =>
            {
                var me = db.Me(context);
                if (string.IsNullOrWhiteSpace(request.RedirectURL)) throw new HttpError(400, "A redirect URL is required.");
                var grant = new OAuthGrant { Provider = provider, UserId = me.Id, State = Store.NewSecret(16), CloudName = request.CloudName, Shared = request.Shared, RedirectURL = request.RedirectURL };
                db.OAuthGrants.Add(grant);
                return Results.Text($"{context.Request.Scheme}://{context.Request.Host}/oauth/{name}/authorize?state={grant.State}&redirect_uri={Uri.EscapeDataString(grant.RedirectURL)}");
            });

            app.MapPost($"/api/desktop/{name}_authorization_callback", (HttpContext context, OAuthCallback request) =>
            {
                var me = db.Me(context);
                if (!string.IsNullOrEmpty(request.Error)) throw new HttpError(400, request.ErrorDescription ?? request.Error);
                var grant = db.OAuthGrants.FirstOrDefault(g => g.Provider == provider && g.UserId == me.Id && g.State == request.State && g.Code != null && g.Code == request.Code);
                if (grant == null) throw new HttpError(400, "The authorization code or state is not valid.");
                db.OAuthGrants.Remove(grant);
                var accessToken = Store.NewSecret();
                var credentials = new { AccessToken = accessToken, RefreshToken = Store.NewSecret(), ExpiryTime = DateTime.UtcNow.AddHours(1) };
                return Add(db, me, new CloudAccount
                {
                    CloudType = provider, Name = grant.CloudName ?? name, Shared = grant.Shared, Active = true, AccessKey = accessToken, SecretKey = "",
                    CredentialsData = System.Text.Json.JsonSerializer.Serialize(credentials),
                });
            });

            // Takes the provider's consent page's place: grants at once and sends the browser back with a code.
            app.MapGet($"/oauth/{name}/authorize", (string state) =>
            {
                var grant = Store.Found(db.OAuthGrants.FirstOrDefault(g => g.Provider == provider && g.State == state && g.Code == null), "Authorization request");
                grant.Code = Store.NewSecret(16);
                var separator = grant.RedirectURL.Contains('?') ? '&' : '?';
                return Results.Redirect($"{grant.RedirectURL}{separator}code={grant.Code}&state={grant.State}");
            });
        }

        // ---- managed storage (/api/cloudaccount)
        app.MapPost("/api/cloudaccount/add_storage", (HttpContext context, AddStorageRequest request) =>
        {
            var me = db.Me(context);
            var account = Add(db, me, Managed(app, request.CloudAccountName, request.Shared, StorageTier.Global));
            if (!string.IsNullOrWhiteSpace(request.BucketName)) AddBucket(db, account.Id, request.BucketName);
            return account;
        });
        app.MapDelete("/api/cloudaccount/delete_storage", (HttpContext context, Guid id) => Remove(db, db.Me(context), id, internalStorage: true));
        app.MapPost("/api/cloudaccount/create_bucket", (HttpContext context, string bucketName) =>
        {
            AddBucket(db, ManagedAccount(db, db.Me(context)).Id, bucketName);
            return Results.Ok();
        });
        app.MapDelete("/api/cloudaccount/delete_bucket", (HttpContext context, string bucketName) =>
        {
            db.Buckets.Remove(FindBucket(db, ManagedAccount(db, db.Me(context)).Id, bucketName));
            return Results.Ok();
        });
        app.MapGet("/api/cloudaccount/get_bucket_info", (HttpContext context, string bucketName) =>
            Usage(db, FindBucket(db, ManagedAccount(db, db.Me(context)).Id, bucketName)));
        app.MapGet("/api/cloudaccount/get_cloud_info", (HttpContext context) =>
        {
            var me = db.Me(context);
            var buckets = db.Buckets.Where(b => Visible(db, me).Any(a => a.Id == b.CloudAccountId && a.InternalStorage)).Select(b => Usage(db, b)).ToList();
            return new CloudInfoResponse { BucketsInfo = buckets, TotalUsedSpaceSize = buckets.Sum(b => b.UsedSpaceSize), TotalObjectCount = buckets.Sum(b => b.ObjectCount) };
        });

        app.MapPost("/api/cloudaccount/idrive_add_storage", (HttpContext context, CreateIDriveStorageRequest request) =>
        {
            var me = db.Me(context);
            var account = Add(db, me, Managed(app, request.CloudAccountName, request.Shared, request.StorageTier));
            if (!string.IsNullOrWhiteSpace(request.BucketTitle)) AddBucket(db, account.Id, request.BucketTitle);
            return account;
        });
        app.MapDelete("/api/cloudaccount/idrive_delete_storage", (HttpContext context, Guid id) => Remove(db, db.Me(context), id, internalStorage: true));
        app.MapPost("/api/cloudaccount/idrive_create_bucket", (HttpContext context, string bucketName, Guid cloudAccountId) =>
        {
            AddBucket(db, Own(db, db.Me(context), cloudAccountId).Id, bucketName);
            return Results.Ok();
        });
        app.MapDelete("/api/cloudaccount/idrive_delete_bucket", (HttpContext context, string bucketName, Guid cloudAccountId) =>
        {
            db.Buckets.Remove(FindBucket(db, Own(db, db.Me(context), cloudAccountId).Id, bucketName));
            return Results.Ok();
        });
        app.MapGet("/api/cloudaccount/idrive_regions", (HttpContext context) =>
        {
            db.Me(context);
            return app.Configuration.GetSection("Backend:IDriveRegions").Get<List<IDriveRegion>>() ?? [];
        });
        // Usage in GB of the managed storage of a tier: all of it, or what was uploaded today.
        app.MapGet("/api/cloudaccount/idrive_get_daily_usage", (HttpContext context, StorageTier storageTier) =>
            TierUsage(db, db.Me(context), storageTier, DateTime.UtcNow.Date));
        app.MapGet("/api/cloudaccount/idrive_get_usage", (HttpContext context, StorageTier storageTier) =>
            TierUsage(db, db.Me(context), storageTier, DateTime.MinValue));

        // ---- storage keys and buckets (/api/storage)
        app.MapGet("/api/storage/get_storage_key", (HttpContext context, int page = 1, int pagesize = 50, string sortfield = null, bool descending = false) =>
        {
            var me = db.Me(context);
            var keys = db.StorageKeys.Where(k => k.AccountId == me.AccountId).Select(k => new StorageApiKey
            {
                Id = k.Id, UserId = k.UserId, AccountId = k.AccountId, Name = k.Name, AccessKey = k.AccessKey, SecretKey = "", Description = k.Description,
                Region = k.Region, StorageDn = k.StorageDn, StorageTier = k.StorageTier, CreateDate = k.CreateDate,
            });
            return Store.Page(keys, page, pagesize, sortfield, descending);
        });
        app.MapPost("/api/storage/create_storage_key", (HttpContext context, StorageCreateAccessRequest request) =>
        {
            var me = db.Me(context);
            var account = Own(db, me, request.CloudAccountId);
            var buckets = request.AllBuckets ? "all buckets" : string.Join(", ", request.SelectedBuckets ?? []);
            var key = new StorageApiKey
            {
                UserId = me.Id, AccountId = me.AccountId, Name = request.Name, AccessKey = Store.NewSecret(15).ToUpperInvariant(), SecretKey = Store.NewSecret(30),
                Description = $"{request.Permission} on {buckets}", Region = request.Region ?? "default", StorageDn = request.StorageDn ?? account.ServiceUrl ?? "", StorageTier = account.StorageTier,
            };
            db.StorageKeys.Add(key);
            return new ShowStorageApiKey
            {
                Id = key.Id, Name = key.Name, AccessKey = key.AccessKey, SecretKey = key.SecretKey, Description = key.Description,
                Region = key.Region, StorageDn = key.StorageDn, StorageTier = key.StorageTier, CreateDate = key.CreateDate,
            };
        });
        app.MapDelete("/api/storage/delete_storage_key", (HttpContext context, Guid id) =>
        {
            var me = db.Me(context);
            db.StorageKeys.Remove(Store.Found(db.StorageKeys.FirstOrDefault(k => k.Id == id && k.AccountId == me.AccountId), "Storage key"));
            return Results.Ok();
        });
        app.MapPost("/api/storage/create_bucket", (HttpContext context, StorageCreateBucketRequest request) =>
        {
            var bucket = AddBucket(db, Own(db, db.Me(context), request.CloudAccountId).Id, request.BucketName);
            bucket.Status = new BucketStatus { IsPublic = request.IsPublic, EncryptionEnabled = request.IsEncrypted, VersioningEnabled = request.VersioningEnabled, ObjectLockEnabled = request.ObjectLockEnabled };
            return Results.Ok();
        });
        app.MapPost("/api/storage/bucket_status", (HttpContext context, StorageGetBucketStatusRequest request) =>
            FindBucket(db, Own(db, db.Me(context), request.CloudAccountId).Id, request.BucketName).Status);
        app.MapPut("/api/storage/update_bucket", (HttpContext context, StorageUpdateBucketRequest request) =>
        {
            var status = FindBucket(db, Own(db, db.Me(context), request.CloudAccountId).Id, request.BucketName).Status;
            status.IsPublic = request.IsPublic;
            status.EncryptionEnabled = request.IsEncrypted;
            status.VersioningEnabled = request.VersioningEnabled;
            return Results.Ok();
        });
        app.MapDelete("/api/storage/delete_bucket", (HttpContext context, Guid cloudAccountId, string bucketName) =>
        {
            db.Buckets.Remove(FindBucket(db, Own(db, db.Me(context), cloudAccountId).Id, bucketName));
            return Results.Ok();
        });

        // ---- Fastr servers
        app.MapGet("/api/fastr/get_all", (HttpContext context) =>
        {
            var me = db.Me(context);
            return new { Data = db.FastrServers.Where(f => f.AccountId == me.AccountId && !f.Deleted && (f.UserId == me.Id || f.Shared)).ToList() };
        });
        app.MapPost("/api/fastr/insert", (HttpContext context, FastrServer value) =>
        {
            var me = db.Me(context);
            if (value.Id == Guid.Empty || db.FastrServers.Any(f => f.Id == value.Id)) value.Id = Guid.NewGuid();
            value.AccountId = me.AccountId;
            value.UserId = me.Id;
            value.Deleted = false;
            db.FastrServers.Add(value);
            return value;
        });
        app.MapPut("/api/fastr/manage_share", (HttpContext context, FastrServer value) =>
        {
            OwnFastr(db, db.Me(context), value.Id).Shared = value.Shared;
            return Results.Ok();
        });
        app.MapDelete("/api/fastr/delete", (HttpContext context, Guid id) =>
        {
            OwnFastr(db, db.Me(context), id).Deleted = true;
            return Results.Ok();
        });

        // ---- Fastr settings (one per user and cloud account)
        app.MapGet("/api/fastrsettings/get_all", (HttpContext context) =>
        {
            var me = db.Me(context);
            return Store.Page(db.FastrSettings.Where(s => s.UserId == me.Id), 1, 0, null, false);
        });
        app.MapGet("/api/fastrsettings/get_all/{userId:guid}", (HttpContext context, Guid userId) =>
        {
            var me = db.Me(context);
            return Store.Page(db.FastrSettings.Where(s => s.UserId == userId && s.AccountId == me.AccountId), 1, 0, null, false);
        });
        app.MapGet("/api/fastrsettings/get_by_cloud_account/{cloudAccountId:guid}", (HttpContext context, Guid cloudAccountId) =>
        {
            var me = db.Me(context);
            var settings = db.FastrSettings.FirstOrDefault(s => s.UserId == me.Id && s.CloudAccountId == cloudAccountId);
            return settings == null ? Results.NoContent() : Results.Ok(settings);
        });
        app.MapPost("/api/fastrsettings/insert", (HttpContext context, FastrSettings value) =>
        {
            var me = db.Me(context);
            return AddSettings(db, me, value, me.Id);
        });
        app.MapPost("/api/fastrsettings/insert_for_user", (HttpContext context, FastrSettings value) =>
        {
            var me = db.Me(context);
            return AddSettings(db, me, value, value.UserId);
        });
        app.MapPut("/api/fastrsettings/update", (HttpContext context, FastrSettings value) =>
        {
            var me = db.Me(context);
            return UpdateSettings(Store.Found(db.FastrSettings.FirstOrDefault(s => s.Id == value.Id && s.UserId == me.Id), "Fastr settings"), value);
        });
        app.MapPut("/api/fastrsettings/update_for_user", (HttpContext context, FastrSettings value) =>
        {
            var me = db.Me(context);
            return UpdateSettings(Store.Found(db.FastrSettings.FirstOrDefault(s => s.Id == value.Id && s.AccountId == me.AccountId), "Fastr settings"), value);
        });
        app.MapDelete("/api/fastrsettings/delete", (HttpContext context, Guid id) =>
        {
            var me = db.Me(context);
            db.FastrSettings.Remove(Store.Found(db.FastrSettings.FirstOrDefault(s => s.Id == id && s.UserId == me.Id), "Fastr settings"));
            return Results.Ok();
        });
        app.MapDelete("/api/fastrsettings/delete_for_user", (HttpContext context, Guid id) =>
        {
            var me = db.Me(context);
            db.FastrSettings.Remove(Store.Found(db.FastrSettings.FirstOrDefault(s => s.Id == id && s.AccountId == me.AccountId), "Fastr settings"));
            return Results.Ok();
        });
    }

    /// <summary>The account's cloud accounts the user may use: their own and the shared ones.</summary>
    public static IEnumerable<CloudAccount> Visible(Store db, User me) =>
        db.CloudAccounts.Where(a => a.AccountId == me.AccountId && !a.Deleted && (a.UserId == me.Id || a.Shared));

    public static CloudAccount Own(Store db, User me, Guid id) =>
        Store.Found(Visible(db, me).FirstOrDefault(a => a.Id == id), "Cloud account");

    private static CloudAccount Add(Store db, User me, CloudAccount value)
    {
        if (string.IsNullOrWhiteSpace(value.Name)) throw new HttpError(400, "A name is required.");
        if (value.Id == Guid.Empty || db.CloudAccounts.Any(a => a.Id == value.Id)) value.Id = Guid.NewGuid();
        value.AccountId = me.AccountId;
        value.UserId = me.Id;
        value.Deleted = false;
        value.CredentialsData ??= "";
        db.CloudAccounts.Add(value);
        return value;
    }

    private static bool Remove(Store db, User me, Guid id, bool? internalStorage)
    {
        var account = Visible(db, me).FirstOrDefault(a => a.Id == id && a.UserId == me.Id && (internalStorage == null || a.InternalStorage == internalStorage));
        if (account == null) return false;
        account.Deleted = true;
        db.Buckets.RemoveAll(b => b.CloudAccountId == id);
        return true;
    }

    private static CloudAccount Managed(WebApplication app, string name, bool shared, StorageTier tier) => new()
    {
        Name = name, Shared = shared, Active = true, InternalStorage = true, StorageTier = tier, CloudType = CloudProvider.S3Generic,
        ServiceUrl = app.Configuration["Backend:ManagedStorage:ServiceUrl"], AccessKey = app.Configuration["Backend:ManagedStorage:AccessKey"] ?? "",
        SecretKey = app.Configuration["Backend:ManagedStorage:SecretKey"] ?? "",
    };

    private static CloudAccount ManagedAccount(Store db, User me) =>
        Store.Found(Visible(db, me).FirstOrDefault(a => a.InternalStorage), "Managed storage");

    private static Bucket AddBucket(Store db, Guid cloudAccountId, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new HttpError(400, "A bucket name is required.");
        if (db.Buckets.Any(b => b.CloudAccountId == cloudAccountId && b.Name == name)) throw new HttpError(400, $"Bucket {name} already exists.");
        var bucket = new Bucket { CloudAccountId = cloudAccountId, Name = name };
        db.Buckets.Add(bucket);
        return bucket;
    }

    private static Bucket FindBucket(Store db, Guid cloudAccountId, string name) =>
        Store.Found(db.Buckets.FirstOrDefault(b => b.CloudAccountId == cloudAccountId && b.Name == name), $"Bucket {name}");

    /// <summary>Bytes and objects of the completed uploads into a bucket, from the transfer history.</summary>
    private static BucketInfoResponse Usage(Store db, Bucket bucket)
    {
        var uploads = Uploads(db, bucket.CloudAccountId, DateTime.MinValue).Where(h => h.DestinationBucket == bucket.Name).ToList();
        return new BucketInfoResponse { BucketName = bucket.Name, UsedSpaceSize = uploads.Sum(h => h.TransferredSize), ObjectCount = uploads.Sum(h => h.TransferredObjects) };
    }

    private static double TierUsage(Store db, User me, StorageTier tier, DateTime since) =>
        Visible(db, me).Where(a => a.InternalStorage && (tier == StorageTier.All || a.StorageTier == tier))
            .Sum(a => Uploads(db, a.Id, since).Sum(h => (double)h.TransferredSize)) / (1024d * 1024 * 1024);

    private static IEnumerable<TransferHistory> Uploads(Store db, Guid cloudAccountId, DateTime since) =>
        db.Histories.Where(h => h.DestinationCloudAccountId == cloudAccountId && h.TransferStatus == TransferStatus.Completed && h.StartDate >= since);

    private static FastrServer OwnFastr(Store db, User me, Guid id) =>
        Store.Found(db.FastrServers.FirstOrDefault(f => f.Id == id && f.AccountId == me.AccountId && f.UserId == me.Id && !f.Deleted), "Fastr server");

    private static FastrSettings AddSettings(Store db, User me, FastrSettings value, Guid userId)
    {
        if (!db.Users.Any(u => u.Id == userId && u.AccountId == me.AccountId && !u.Deleted)) throw new HttpError(404, "User not found.");
        Own(db, me, value.CloudAccountId);
        if (db.FastrSettings.Any(s => s.UserId == userId && s.CloudAccountId == value.CloudAccountId)) throw new HttpError(400, "Settings for this user and cloud account exist already.");
        if (value.Id == Guid.Empty || db.FastrSettings.Any(s => s.Id == value.Id)) value.Id = Guid.NewGuid();
        value.UserId = userId;
        value.AccountId = me.AccountId;
        db.FastrSettings.Add(value);
        return value;
    }

    private static FastrSettings UpdateSettings(FastrSettings settings, FastrSettings value)
    {
        settings.MaxUploadBytesPerSecond = value.MaxUploadBytesPerSecond;
        settings.MaxDownloadBytesPerSecond = value.MaxDownloadBytesPerSecond;
        settings.MaxServerToServerBytesPerSecond = value.MaxServerToServerBytesPerSecond;
        settings.FileExistsAction = value.FileExistsAction;
        settings.VerifyChecksum = value.VerifyChecksum;
        settings.Active = value.Active;
        return settings;
    }

    /// <summary>The four providers' "generate URL" requests share these fields.</summary>
    public record OAuthStart(string RedirectURL, string CloudName, bool Shared);

    /// <summary>The four providers' callback requests share these fields (Error only from OneDrive).</summary>
    public record OAuthCallback(string Code, string State, string RedirectURL, string Error, string ErrorDescription);
}
