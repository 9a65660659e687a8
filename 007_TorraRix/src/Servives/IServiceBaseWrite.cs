/*
 * Default write operations for a service over one entity type. Each one opens a repository from
 * CreateRepository, applies one kind of change to the given entities, commits with
 * SaveChanges(false) and disposes the repository.
 */
using System.Linq.Expressions;
using TorraRix.Data;

namespace TorraRix.Servives;


public interface IServiceBaseWrite<TEntity> :
    IServiceBase<TEntity> where TEntity : class, IEntity, new()
{
    public void InsertOrUpdate(params TEntity[] entities)
    {
        using (var repository = this.CreateRepository())
        {
            repository.Save(entities);
            repository.SaveChanges(false);
        }
    }

    public void Insert(params TEntity[] entities)
    {
        using (var repository = this.CreateRepository())
        {
            repository.Insert(entities);
            repository.SaveChanges(false);
        }
    }

    public void Update(params TEntity[] entities)
    {
        using (var repository = this.CreateRepository())
        {
            repository.Update(entities);
            repository.SaveChanges(false);
        }
    }

    public void Delete(params TEntity[] entities)
    {
        using (var repository = this.CreateRepository())
        {
            repository.Delete(entities);
            repository.SaveChanges(false);
        }
    }

    /// <summary>
    /// Unlike the other methods, this one returns the repository's result directly and calls no
    /// SaveChanges here.
    /// </summary>
    public int Delete(Expression<Func<TEntity, bool>> predicate)
    {
        using var repository = this.CreateRepository();
        return repository.Delete(predicate);
    }
}
