/*
 * Gives every entity service a default way to build a repository for its entity type.
 */
using TorraRix.Common.Proxy;
using TorraRix.Data;
using TorraRix.Log;

namespace TorraRix.Servives
{
    public interface IServiceBase<TEntity>: IServiceBase, IContextFactory where TEntity: class, IEntity, new()
    {
        [NotLoggable]
        [NotInterceptable]
        protected internal IGenericRepository<TEntity> CreateRepository()
        {
            // Each call creates a new repository from ContextFactory() and the current
            // SecurityProfile.
            return new GenericRepository<TEntity>(this.ContextFactory(), this.SecurityProfile);
        }
    }
}
