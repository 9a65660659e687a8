/*
 * Default read operations for a service over one entity type. Each operation opens a repository
 * from CreateRepository and disposes it when done. Page, page size and sort options are packed
 * into a DTOFilterOption and passed to ToDTOCollection, and the overloads default both page and
 * pageSize to 0.
 */
using System.Linq.Expressions;
using TorraRix.Data;

namespace TorraRix.Servives;

public interface IServiceBaseRead<TEntity> :
    IServiceBase<TEntity> where TEntity : class, IEntity, new()
{
    public TEntity GetEntity(object id)
    {
        // Looks up the entity by Id through GetAll with no paging and returns null when nothing
        // matches.
        return this.GetAll(t => t.Id == id).Data!.FirstOrDefault();
    }

    public DTOCollection<TEntity> GetAll(Expression<Func<TEntity, bool>> predicate,
    int page = 0,
    int pageSize = 0,
    params DTOSortOption[] sort)
    {
        return this.GetAll(predicate, new DTOFilterOption(page, pageSize, sort));
    }

    public DTOCollection<TEntity> GetAll(int page = 0,
    int pageSize = 0,
    params DTOSortOption[] sort)
    {
        return this.GetAll(null, new DTOFilterOption(page, pageSize, sort));
    }

    public DTOCollection<TEntity> GetAll(Expression<Func<TEntity, bool>> predicate,
    DTOFilterOption option)
    {
        using (var repository = this.CreateRepository())
        {
            return repository!.GetAll(predicate)!.ToDTOCollection(option);
        }
    }

    public int Count(Expression<Func<TEntity, bool>> predicate = null)
    {
        using (var repository = this.CreateRepository())
        {
            if (predicate != null)
            {
                // The predicate is applied to the repository set before counting; a null predicate
                // counts every row in the set.
                return repository!.Set().Where(predicate).Count();
            }
            return repository!.Set().Count();
        }
    }
}
