/*
 * Contract for a repository over one EF Core entity type. It combines the security profile and the
 * context provider, so callers also get SaveChanges and the raw DbContext. Reads go through Set or
 * GetAll, which takes an optional filter and the navigation paths to load.
 */
using TorraRix.Common.Proxy;
using TorraRix.Security;
using System.Linq.Expressions;

namespace TorraRix.Data
{
  /// <summary>
  /// TEntity must be a reference type implementing IEntity with a public parameterless constructor.
  /// </summary>
  public interface IGenericRepository<TEntity> : ISecurityProvider, IContextProvider
    where TEntity : class, IEntity, new()
  {
    [NotInterceptable]
    Microsoft.EntityFrameworkCore.DbSet<TEntity> Set();
    [NotInterceptable]
    IReadOnlyCollection<TEntity> GetAll(Expression<Func<TEntity, bool>>? predicate = null, params Expression<Func<TEntity, object>>[] navigationPropertyPath);
    /// <summary>
    /// Save, Insert, Update and Delete each come as a params array overload and an IEnumerable
    /// overload.
    /// </summary>
    [NotInterceptable]
    void Save(params TEntity[] entities);
    [NotInterceptable]
    void Save(IEnumerable<TEntity> entities);
    [NotInterceptable]
    void Insert(params TEntity[] entities);
    [NotInterceptable]
    void Insert(IEnumerable<TEntity> entities);
    [NotInterceptable]
    void Update(params TEntity[] entities);
    [NotInterceptable]
    void Update(IEnumerable<TEntity> entities);
    [NotInterceptable]
    void Delete(params TEntity[] entities);
    [NotInterceptable]
    void Delete(IEnumerable<TEntity> entities);
    /// <summary>
    /// Bulk delete by predicate or query returns an int, with async variants.
    /// </summary>
    [NotInterceptable]
    int Delete(Expression<Func<TEntity, bool>> predicate);
    [NotInterceptable]
    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
    [NotInterceptable]
    int Delete(IQueryable<TEntity> query);
    [NotInterceptable]
    Task<int> DeleteAsync(IQueryable<TEntity> query);

    /// <summary>
    /// Before events carry cancelable arguments, while the After events below use plain operation
    /// arguments.
    /// </summary>
    event EventHandler<CancelableOperationEventArgs<TEntity>>? BeforeInsert;
    event EventHandler<CancelableOperationEventArgs<TEntity>>? BeforeUpdate;
    event EventHandler<CancelableOperationEventArgs<TEntity>>? BeforeDelete;

    event EventHandler<OperationEventArgs<TEntity>>? AfterInsert;
    event EventHandler<OperationEventArgs<TEntity>>? AfterUpdate;
    event EventHandler<OperationEventArgs<TEntity>>? AfterDelete;
  }
}
