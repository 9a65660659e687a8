/*
 * Manages stored cloud accounts, supplies encryption keys and exposes the cloud provider factory;
 * it can refresh an account's token by id and apply an update action.
 */
using TorraRix.Cloud;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security;
using TorraRix.Security.Cryptography;
using System;
using System.Threading.Tasks;

namespace TorraRix.Services
{
    public interface ICloudAccountService : IEntityServiceBase<CloudAccount>, IEncryptionKeyProvider
    {

        Task<CloudAccount> RefreshTokenAsync(Guid cloudAccountId);
        Task CloudAccountUpdateAction(CloudAccount cloudAccount);

        ICloudProviderFactory CloudProviderFactory { get; }
    }
}
