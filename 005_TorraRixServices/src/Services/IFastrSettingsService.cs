/*
 * Fastr settings contract: read and write plus two lookups, one by cloud account alone and one by
 * user and cloud account.
 */
using TorraRix.Entities;
using TorraRix.Servives;

namespace TorraRix.Services.Services
{
    public interface IFastrSettingsService : IServiceBaseRead<FastrSettings>, IServiceBaseWrite<FastrSettings>
    {
        FastrSettings GetByCloudAccountId(Guid cloudAccountId);
        FastrSettings GetByUserAndCloudAccount(Guid userId, Guid cloudAccountId);
    }
}
