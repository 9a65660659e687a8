/*
 * Generic repository bound to MainContext, adding lookup of an entity by its Guid Id.
 */
using TorraRix.Common.Proxy;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security;
using System;
using System.Linq;

namespace TorraRix.DataAccess.Main
{
	[NotInterceptable]
	public class MainRepository<TEntity> : GenericRepository<TEntity>, IMainRepository<TEntity> where TEntity : class, IBaseEntity, new()
	{
		public MainRepository(IContextProvider<MainContext> contextProvider, ISecurityProfile profile)
			: base(contextProvider, profile)
		{
		}

		[NotInterceptable]
		public override MainContext Context => base.Context as MainContext;

		[NotInterceptable]
		public TEntity GetById(Guid id)
		{
			// Returns null when no entity has that Id.
			return Set().FirstOrDefault(t => t.Id == id);
		}
	}

	[NotInterceptable]
	public interface IMainRepository<TEntity> : IGenericRepository<TEntity>, IContextProvider<MainContext>
	where TEntity : class, IBaseEntity, new()
	{
		[NotInterceptable]
		TEntity GetById(Guid id);
	}
}
