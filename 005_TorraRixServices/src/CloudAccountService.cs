/*
 * Manages cloud account records: it decrypts credentials on reads, checks and encrypts them before
 * inserts and updates, blocks deletes while transfers or active sync jobs use the account, and
 * raises a creation event after insert. Before an insert, credentials are checked by asking the
 * provider for its storages, though some account types skip this. UpdateAction, which defaults to
 * CloudAccountUpdateAction, is handed to providers so they can save changed account data in their
 * own transaction. RefreshTokenAsync allows one refresh per account at a time, exercises the
 * provider for OAuth-style types, and then rereads the account to pick up whatever the provider
 * saved.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Text.Json;
using TorraRix.Cloud;
using TorraRix.Cloud.Storage;
using TorraRix.Common;
using TorraRix.Common.Proxy;
using TorraRix.DataAccess.Main;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Security;
using TorraRix.Security.Cryptography;
using TorraRix.Data;
using TorraRix.DataAccess;
using TorraRix.Messaging;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;
namespace TorraRix.Services
{
    public class CloudAccountService : ServiceBase<CloudAccount>, ICloudAccountService
    {
        /// <summary>
        /// Encrypts credentials in BeforeInsert and BeforeUpdate, and decrypts them in GetAll.
        /// </summary>
        private readonly IEncryptionKeyProvider _keyProvider;
        /// <summary>
        /// Kept only to pass to the providers created in BeforeInsert and RefreshTokenAsync.
        /// </summary>
        private readonly ILoggerFactory? _loggerFactory;

        public ICloudProviderFactory CloudProviderFactory { get; }

        /// <summary>
        /// Handed to providers to persist changed account data, such as refreshed tokens.
        /// </summary>
        public Func<CloudAccount, Task> UpdateAction { get; }

        public static readonly EventName EVENT_CLOUD_ACCOUNT_CREATE = (EventName)("cloudaccount.create", "Add new cloud account");

        /// <summary>
        /// Chains to the main constructor with no user and no logger factory.
        /// </summary>
        public CloudAccountService([NotNull()] ICloudProviderFactory cloudProviderFactory,[NotNull()] IEncryptionKeyProvider keyProvider, [NotNull()] IConnectionStringProvider connection, Func<CloudAccount, Task>? updateAction) : this(cloudProviderFactory, keyProvider, connection, null, updateAction)
        {

        }

        /// <summary>
        /// Chains to the main constructor with no logger factory.
        /// </summary>
        public CloudAccountService([NotNull()] ICloudProviderFactory cloudProviderFactory, [NotNull()] IEncryptionKeyProvider keyProvider, [NotNull()] IConnectionStringProvider connection, IUserProvider? user, Func<CloudAccount, Task>? updateAction) : this(cloudProviderFactory, keyProvider, connection, user, null, updateAction)
        {

        }

        public CloudAccountService([NotNull()]ICloudProviderFactory cloudProviderFactory,[NotNull()] IEncryptionKeyProvider keyProvider, [NotNull()] IConnectionStringProvider connection, IUserProvider? user = null, ILoggerFactory? loggerFactory = null,Func<CloudAccount, Task>? updateAction = null) : base(connection, user, loggerFactory)
        {
            _keyProvider = keyProvider;
            _loggerFactory = loggerFactory;
            CloudProviderFactory = cloudProviderFactory;
            // With no callback supplied, provider updates go through this service's own repository
            // via CloudAccountUpdateAction.
            UpdateAction = updateAction ?? CloudAccountUpdateAction;
        }

        public override EventName[] EventNames => [EVENT_CLOUD_ACCOUNT_CREATE];

        /// <summary>
        /// Reads through this interface come back with decrypted keys, which is why the other
        /// methods cast this to IServiceBaseRead before calling GetAll.
        /// </summary>
        DTOCollection<CloudAccount> IServiceBaseRead<CloudAccount>.GetAll(Expression<Func<CloudAccount, bool>>? predicate, DTOFilterOption option)
        {
            using (MainRepository<CloudAccount> repository = CreateRepository())
            {
                var result = repository.GetAll(predicate).ToDTOCollection(option);
                // Decrypts every returned entity in place after the collection is built.
                result.Data.ForEach(t => t.DecryptKeys(_keyProvider));
                return result;
            }
        }

       
        [NotLoggable]
        [NotInterceptable]
        public string EncryptionKey => _keyProvider.EncryptionKey;

        /// <summary>
        /// Stops at the first entity still in use, so none of the batch is deleted if any one is
        /// blocked.
        /// </summary>
        protected override void BeforeDelete(object? sender, CancelableOperationEventArgs<CloudAccount> e)
        {
            using (var repository = CreateRepository())
            {
                foreach (var entity in e.Entities)
                {
                    // A transfer blocks the delete only while it is Scanning, Executing,
                    // Finalizing or Creating, whether this account is its source or its
                    // destination; any other status does not block it.
                    if (repository.Context.Transfers.Any(t => (t.SourceCloudAccountId == entity.Id || t.DestinationCloudAccountId == entity.Id) &&
                    (t.TransferStatus == TransferStatus.Scanning ||
                    t.TransferStatus == TransferStatus.Executing ||
                    t.TransferStatus == TransferStatus.Finalizing ||
                    t.TransferStatus == TransferStatus.Creating)))
                    {
                        throw new TorraRixValidationException("Cannot delete cloud account: There's an ongoing transfer");
                    }
                    // A sync definition blocks only when it is active and not deleted.
                    if (repository.Context.SyncInfos.Any(t=>t.Active && !t.Deleted && (t.SourceCloudAccountId == entity.Id || t.DestinationCloudAccountId == entity.Id)))
                    {
                        throw new TorraRixValidationException("Cannot delete cloud account: There's an active replication job defined for this account.");
                    }
                }
            }

        }

        protected override void BeforeInsert(object? sender, CancelableOperationEventArgs<CloudAccount> e)
        {
            using (var repository = CreateRepository())
            {
                foreach (var entity in e.Entities)
                {
                    // Names are compared case-insensitively, and only among the same user's
                    // non-deleted accounts, so "Backup" and "BACKUP" collide for one user but not
                    // across users.
                    if (repository.Set().Any(t => t.Name.ToUpper() == entity.Name.ToUpper() && t.Deleted == false && t.UserId == entity.UserId))
                    {
                        throw new TorraRixValidationException("The cloud account's name is duplicated.");
                    }
                    // Stored keys are read back decrypted so they can be compared with the
                    // incoming plaintext; incoming nulls compare as empty strings, and only
                    // accounts of the same user and cloud type count.
                    if (((IServiceBaseRead<CloudAccount>)this).GetAll(t => t.UserId == entity.UserId && t.Deleted == false && t.CloudType == entity.CloudType).Data.Any(t => t.AccessKey == (entity.AccessKey ?? "") && t.SecretKey == (entity.SecretKey ?? "") && t.CredentialsData == (entity.CredentialsData ?? "")))
                    {
                        throw new TorraRixValidationException("Cloud account with the provided credentials exists.");
                    }


                    try
                    {

                        // Despite the name, true means the storage check below runs.
                        var ignoreVerify = true;
                        if (entity.CloudType == CloudProvider.S3Compatible)
                        {
                            S3GenericOptions options;
                            // Options are parsed only for external storage with non-empty
                            // credentials data; otherwise the defaults in the else branch apply.
                            if (!string.IsNullOrEmpty(entity.CredentialsData) && !entity.InternalStorage)
                            {
                                var jsonOptions = new JsonSerializerOptions
                                {
                                    PropertyNameCaseInsensitive = true,
                                    PropertyNamingPolicy = null
                                };
                                try
                                {
                                    // Property names match case-insensitively; JSON that fails to
                                    // parse falls back to the same defaults as the else branch.
                                    options = JsonSerializer.Deserialize<S3GenericOptions>(entity.CredentialsData, jsonOptions);
                                }
                                catch
                                {
                                    options = new S3GenericOptions
                                    {
                                        AddressingModel = AddressingModel.PathStyle,
                                        SignatureVersion = SignatureVersion.V4,
                                        Ssl = true,
                                        LocalNetwork = false,
                                    };
                                }
                            }
                            else
                            {
                                options = new S3GenericOptions
                                {
                                    AddressingModel = AddressingModel.PathStyle,
                                    SignatureVersion = SignatureVersion.V4,
                                    Ssl = true,
                                    LocalNetwork = false,
                                };
                            }
                            // Endpoints on a local network skip the check: LocalNetwork = true
                            // gives ignoreVerify = false.
                            ignoreVerify = !options.LocalNetwork;
                        }
                        // Google and MyCloud accounts always skip the check, whatever was set
                        // above.
                        if (entity.CloudType == CloudProvider.Google|| entity.CloudType == CloudProvider.MyCloud)
                        {
                            ignoreVerify = false;
                        }
                        if (ignoreVerify)
                        {
                            // verifies the cloud account’s credentials by attempting to retrieve the list of storages from the cloud provider
                            var task = CloudProviderFactory.CreateProvider(entity.CloudType, this.UpdateAction, this._loggerFactory).GetStorages(entity, false, true, null);
                            // Blocks on the async call because this hook is synchronous.
                            task.ConfigureAwait(false).GetAwaiter().GetResult();
                        }
                    }
                    catch(Exception ex)
                    {
                        // Any failure here, including the provider call, becomes a validation
                        // error that keeps the cause as its inner exception.
                        throw new TorraRixValidationException("Invalid cloud account credentials or access denied.", ex);
                    }
                    // Blank or whitespace-only credentials data is stored as "", which matches the
                    // empty-string comparison in the duplicate check.
                    if (string.IsNullOrWhiteSpace(entity.CredentialsData))
                    {
                        entity.CredentialsData = "";
                    }
                    // Encryption runs only after the check, so the provider is given plaintext
                    // keys.
                    entity.EncryptKeys(_keyProvider);
                    // New accounts are always stored as active and not deleted, whatever the
                    // caller set.
                    entity.Active = true;
                    entity.Deleted = false;
                }

            }
        }

        /// <summary>
        /// Every updated entity is passed through EncryptKeys; keys read through GetAll come back
        /// decrypted, so they are re-encrypted here.
        /// </summary>
        protected override void BeforeUpdate(object? sender, CancelableOperationEventArgs<CloudAccount> e)
        {
            foreach (var entity in e.Entities)
            {
                entity.EncryptKeys(_keyProvider);
            }
        }
        

        /// <summary>
        /// One creation event is raised for each inserted entity.
        /// </summary>
        protected override void AfterInsert(object? sender, OperationEventArgs<CloudAccount> e)
        {
            foreach (var t in e.Entities)
            {
                DispatchEvent(EVENT_CLOUD_ACCOUNT_CREATE, t);
            }
        }

        /// <summary>
        /// Uses a fresh repository and transaction; if Update or SaveChanges throws, the
        /// transaction is rolled back and the exception is rethrown.
        /// </summary>
        public async Task CloudAccountUpdateAction(CloudAccount account)
        {

            using (var repository = CreateRepository())
            {

                repository.Context.BeginTransaction();
                try
                {
                    repository.Update(account);
                    repository.SaveChanges(true);
                }
                catch
                {
                    repository.Context.RollbackTransaction();
                    throw;
                }
                // Task.Delay(0) is already complete, so the whole method runs synchronously.
                await Task.Delay(0);
            }

        }

        // Cache per-cloudAccount refresh lock objects to serialize concurrent refreshes.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, SemaphoreSlim> _refreshSemaphores = new();

        /// <summary>
        /// Throws TorraRixValidationException for every failure, either as is or wrapping the
        /// original exception.
        /// </summary>
        public async Task<CloudAccount> RefreshTokenAsync(Guid cloudAccountId)
        {
           
            // Serialize refreshes per cloud account to avoid repeatedly acquiring/invalidating access tokens from
            // multiple parallel requests (e.g. list providing multiple operations).
            var sem = _refreshSemaphores.GetOrAdd(cloudAccountId, _ => new SemaphoreSlim(1, 1));
            // Only one caller per account id proceeds at a time, while different accounts refresh
            // in parallel; the semaphores are shared across all service instances and are never
            // removed from the dictionary.
            await sem.WaitAsync();
            try
            {

                // Only active, non-deleted accounts are found; a miss throws a validation error,
                // which the catch below rethrows unchanged.
                var account = ((IServiceBaseRead<CloudAccount>)this).GetAll(t => t.Id == cloudAccountId && t.Active && !t.Deleted).Data.FirstOrDefault() ?? throw new TorraRixValidationException("Cloud account not found.");
                // Only GoogleOAuth, OneDrive and Dropbox accounts contact the provider; every
                // other type is returned as read.
                if (account.CloudType == CloudProvider.GoogleOAuth || account.CloudType == CloudProvider.OneDrive || account.CloudType == CloudProvider.Dropbox)
                {
                    var provider = CloudProviderFactory.CreateProvider(account.CloudType, this.UpdateAction, this._loggerFactory);
                    try
                    {
                        // Real provider calls make it use the account's token, and any changed
                        // account data is saved through UpdateAction.
                        var task = provider.GetStorages(account);
                        var storages = await task.ConfigureAwait(false);
                        var storage = storages.FirstOrDefault();
                        if (storage is null)
                        {
                            throw new TorraRixValidationException("No storage found for the cloud account.");
                        }
                        // Lists objects in the first storage returned as a further live call with
                        // the account.
                        var objectsTask = provider.GetStorageObjects(account, storage.Name, string.Empty, false, null, 1, storage.Id);
                        var objects = (await objectsTask.ConfigureAwait(false)).Data.Take(10).Select(obj => obj.Name);
                    }
                    catch (Exception ex)
                    {
                        // Wraps provider failures, including the no-storage case, so the cause
                        // stays as the inner exception.
                        throw new TorraRixValidationException("Failed to refresh token or validate credentials.", ex);
                    }
                    // Rereads the account to return what the provider saved, falling back to the
                    // copy in memory if the reread finds nothing.
                    return ((IServiceBaseRead<CloudAccount>)this).GetAll(t => t.Id == cloudAccountId && t.Active && !t.Deleted).Data.FirstOrDefault() ?? account;
                }
                else
                {
                    return account;
                }

            }
            catch(TorraRixValidationException) {
                // Validation errors pass through unchanged; the catch below wraps every other
                // exception.
                throw;
            }
            catch (System.Exception ex)
            {
                throw new TorraRixValidationException("Error refreshing token.", ex);
            }
            finally
            {
                // Released in finally so a failed refresh does not leave the account locked for
                // later callers.
                sem.Release();
            }
        }
    }
}
