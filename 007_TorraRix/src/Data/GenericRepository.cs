/*
 * Provides typed data access for one entity type over a wrapped context provider. Reads query that
 * provider's DbSet directly, and Save splits entities into inserts and updates by checking which
 * Ids are already stored. Insert, Update and Delete raise cancelable Before events synchronously
 * and stage their changes in the context. Their After events wait until the provider next raises
 * AfterSave. Query-based deletes instead run at once, either flagging soft-deletable rows or
 * issuing a raw SQL DELETE by Id, and they fire AfterDelete immediately.
 */
using System.Linq.Expressions;
using TorraRix.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace TorraRix.Data;
using TorraRix.Common.Proxy;

/// <summary>
/// Provides operations for managing entities of a specified type, including querying, inserting, updating, and deleting entities in a data context.
/// </summary>
/// <remarks>Exposes strongly typed data access methods that wrap an underlying <see cref="IContextProvider"/> instance,
/// together with a security profile.</remarks>
/// <typeparam name="TEntity">The type of entity managed by the repository. Must be a reference type that implements IEntity and has a public
/// parameterless constructor.</typeparam>
[NotInterceptable]
public class GenericRepository<TEntity> : ContextProvider, IGenericRepository<TEntity>
	where TEntity : class, IEntity, new()
{
	private readonly IContextProvider _contextProvider;
	private readonly ISecurityProfile _securityProfile;
	public GenericRepository(IContextProvider provider, ISecurityProfile profile) : base(provider.Context)
	{
		// The base is built on the same context, but every operation below goes through this
		// wrapped provider.
		_contextProvider = provider;
		_securityProfile = profile;
	}

	[NotInterceptable]
	public IContextProvider ContextProvider
	{
		[TorraRix.Log.NotLoggable, NotInterceptable]
		get { return _contextProvider; }
	}

	[NotInterceptable]
	public ISecurityProfile SecurityProfile
	{
		[TorraRix.Log.NotLoggable, NotInterceptable]
		get { return _securityProfile; }
	}

	#region Get Methods

	[NotInterceptable]
	public virtual DbSet<TEntity> Set()
	{
		return ContextProvider.Context.Set<TEntity>();
	}

	[NotInterceptable]
	public virtual IReadOnlyCollection<TEntity> GetAll(
		Expression<Func<TEntity, bool>>? predicate = null,
		params Expression<Func<TEntity, object>>[] navigationPropertyPath)
	{
		// The filter is optional; each navigation path adds an eager load, and ToList runs the
		// query at once.
		IQueryable<TEntity> query = (predicate is not null) ? Set().Where(predicate) : Set();
		foreach (Expression<Func<TEntity, object>> path in navigationPropertyPath)
			query = query.Include(path);
		return query.ToList();
	}

	#endregion

	#region Database Action Methods

	// Save

	[NotInterceptable]
	public virtual void Save(params TEntity[] entities) => Save(entities.AsEnumerable());

	[NotInterceptable]
	public virtual void Save(IEnumerable<TEntity> entities)
	{
		// Don't save anything
		if (!entities.Any())
			return;

		// Entities sharing an Id are reduced by Id first, so a duplicate is not both inserted and
		// updated.
		var distinctEntities = entities.Distinct(t => t.Id);
		var IDs = distinctEntities.Select(t => t.Id).ToHashSet();
		// One query finds which of the given Ids already exist. For example, with Ids 1, 2 and 3
		// given and only 2 stored, entities 1 and 3 are inserted and entity 2 is updated.
		var existingIds = Set().AsQueryable().Select(t => t.Id).Where(t => IDs.Contains(t)).ToHashSet();
		var toInsert = distinctEntities.Where(t => !existingIds.Contains(t.Id));
		var toUpdate = distinctEntities.Where(t => existingIds.Contains(t.Id));

		Insert(toInsert);
		Update(toUpdate);
	}

	// Insert

	public event EventHandler<CancelableOperationEventArgs<TEntity>>? BeforeInsert;
	public event EventHandler<CancelableOperationEventArgs<TEntity>>? BeforeUpdate;
	public event EventHandler<CancelableOperationEventArgs<TEntity>>? BeforeDelete;
	public event EventHandler<OperationEventArgs<TEntity>>? AfterInsert;
	public event EventHandler<OperationEventArgs<TEntity>>? AfterUpdate;
	public event EventHandler<OperationEventArgs<TEntity>>? AfterDelete;

	private bool DispatchBeforeOperation(EventHandler<CancelableOperationEventArgs<TEntity>>? @event, IEnumerable<TEntity> entities)
		=> DispatchBeforeOperation(@event, entities, out _);

	private bool DispatchBeforeOperation(EventHandler<CancelableOperationEventArgs<TEntity>>? @event, IEnumerable<TEntity> entities, out IEnumerable<TEntity> handled)
	{
		// Returns true when a handler set Cancel, telling the caller to skip the operation
		// entirely; handled is the list as the handlers left it.
		handled = entities;
		if (@event is not null)
		{
			var e = new CancelableOperationEventArgs<TEntity>(entities);
			@event(this, e);
			handled = e.Entities;
			return e.Cancel;
		}

		return false;
	}

	private void DispatchAfterSave(EventHandler<OperationEventArgs<TEntity>>? @event, IEnumerable<TEntity> entities)
	{
		// With no subscribers at call time nothing is registered, so a handler added later does
		// not receive this batch.
		if (@event is not null)
		{
			EventHandler? handler = null;
			// The handler removes itself after its first run, so the After event fires once, on
			// the next AfterSave, with this batch.
			handler = (s, e) =>
			{
				@event(this, new OperationEventArgs<TEntity>(entities));
				ContextProvider.AfterSave -= handler;
			};

			ContextProvider.AfterSave += handler;
		}
	}

	[NotInterceptable]
	public virtual void Insert(params TEntity[] entities) => Insert(entities.AsEnumerable());

	[NotInterceptable]
	public virtual void Insert(IEnumerable<TEntity> entities)
	{
		// A handler may narrow the list (for example drop rows already stored); the narrowed list is added.
		if (DispatchBeforeOperation(BeforeInsert, entities, out entities))
			return;

		// AddRange only marks the entities as Added; nothing is written until a save runs.
		ContextProvider.Context.AddRange(entities);
		DispatchAfterSave(AfterInsert, entities);
	}

	// Update

	[NotInterceptable]
	public virtual void Update(params TEntity[] entities) => Update(entities.AsEnumerable());

	[NotInterceptable]
	public virtual void Update(IEnumerable<TEntity> entities)
	{
		// This overload discards the handlers' list, so here only Cancel has an effect.
		if (DispatchBeforeOperation(BeforeUpdate, entities))
			return;

		ContextProvider.Context.UpdateRange(entities);
		DispatchAfterSave(AfterUpdate, entities);
	}

	// Delete

	[NotInterceptable]
	public virtual void Delete(params TEntity[] entities) => Delete(entities.AsEnumerable());

	[NotInterceptable]
	public virtual void Delete(IEnumerable<TEntity> entities)
	{
		if (DispatchBeforeOperation(BeforeDelete, entities))
			return;

		// Covariance makes this test true when TEntity implements ILogicalDeleteableEntity; such
		// rows are flagged Deleted and updated rather than removed.
		if (entities is IEnumerable<ILogicalDeleteableEntity> lEntities)
		{
			lEntities.ForEach(t => t.Deleted = true);
			ContextProvider.Context.UpdateRange(lEntities);
		}
		else
			ContextProvider.Context.RemoveRange(entities);

		DispatchAfterSave(AfterDelete, entities);
	}

	[NotInterceptable]
	public virtual int Delete(Expression<Func<TEntity, bool>> predicate)
	{
		// Set().Where yields an IQueryable, so this binds to the query overload, which deletes
		// immediately instead of waiting for a save.
		return Delete(Set().Where(predicate));
	}

	[NotInterceptable]
	public virtual async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
	{
		return await DeleteAsync(Set().Where(predicate));
	}

	[NotInterceptable]
	public virtual int Delete(IQueryable<TEntity> query)
	{
		// Blocks the caller until the asynchronous delete completes.
		return DeleteAsync(query).GetAwaiter().GetResult();
	}

	[NotInterceptable]
	public virtual async Task<int> DeleteAsync(IQueryable<TEntity> query)
	{
		// Before handlers receive the unexecuted query; cancelling returns 0 and touches no rows.
		if (DispatchBeforeOperation(BeforeDelete, query))
			return 0;

		int retVal = 0;
		List<TEntity>? deleted = null;
		try
		{
			// Read before deleting so AfterDelete handlers receive the rows that were removed.
			if (AfterDelete is not null)
				deleted = query.ToList();

			// The soft-delete path loads the rows, flags them, saves at once, and reports how many
			// rows were loaded.
			if (query is IEnumerable<ILogicalDeleteableEntity> lEntities)
			{
				var l = lEntities.ToList();
				l.ForEach(t => t.Deleted = true);
				ContextProvider.Context.UpdateRange(l);
				ContextProvider.SaveChanges();
				retVal = l.Count;
			}
			else
			{
				// The hard-delete path bypasses the change tracker: it lists the Ids and runs one
				// SQL DELETE against the mapped table.
				var entityType = ContextProvider.Context.Model.FindEntityType(typeof(TEntity));

				var tableName = entityType.GetTableName();
				var schema = entityType.GetSchema() is null ? "" : $"{entityType.GetSchema()}.";
				// Each Id becomes a quoted literal with single quotes doubled; Ids 5 and 7 give
				// '5','7'. The schema prefix is added only when the model defines a schema.
				var entityIDs = string.Join(",", query.Select(t => t.Id).ToList().Select(t => $"'{Convert.ToString(t)?.Replace("'", "''")}'"));
				// An empty query yields an empty string, so no SQL runs and 0 is returned.
				if (entityIDs.Any())
				{
					var sqlString = $"DELETE FROM {schema}{tableName} WHERE {nameof(IEntity.Id)} IN ({entityIDs})";
					retVal = await ContextProvider.Context.Database.ExecuteSqlRawAsync(sqlString);
				}
			}
		}
		catch (Exception ex) { TorraRix.Data.ContextProvider.HandleError(ex); }
		// HandleError rethrows, so this runs only once the delete has run; AfterDelete fires at
		// once instead of on a later save.
		if (deleted is not null)
			AfterDelete?.Invoke(this, new OperationEventArgs<TEntity>(deleted));

		// Holds either the row count reported by the database or the number of soft-deleted rows.
		return retVal;
	}

	#endregion

	#region Base Methods
	[NotInterceptable]
	public override void SaveChanges(bool commitOpenTransaction = false)
	{
		// Forwards to the wrapped provider, the same object whose AfterSave event the deferred
		// After handlers are attached to.
		ContextProvider.SaveChanges(commitOpenTransaction);
	}

	[NotInterceptable]
	public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default, bool commitOpenTransaction = false)
	{
		// Forwards to the wrapped provider as well, passing the transaction flag and cancellation
		// token through unchanged.
		return await ContextProvider.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken, commitOpenTransaction);
	}
	#endregion
}

/// <summary>
/// Entities is settable, so a Before handler can replace the list, and Insert then stages the
/// replaced list.
/// </summary>
public class OperationEventArgs<TEntity> : EventArgs
	where TEntity : IEntity
{
	public OperationEventArgs(IEnumerable<TEntity> entities)
	{
		Entities = entities;
	}

	public IEnumerable<TEntity> Entities { get; set; }
}

public class CancelableOperationEventArgs<TEntity> : OperationEventArgs<TEntity>
	where TEntity : IEntity
{
	public CancelableOperationEventArgs(IEnumerable<TEntity> entities) : base(entities)
	{
	}

	/// <summary>
	/// Starts false; if any handler sets it to true, the operation is skipped.
	/// </summary>
	public bool Cancel { get; set; } = false;
}
