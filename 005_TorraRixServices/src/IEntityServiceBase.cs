/*
 * Joins the read and write service contracts for an entity type and adds a default GetEntity,
 * which filters GetAll by Id and returns the first match, or null when none matches.
 */
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Log;
using TorraRix.Messaging;
using TorraRix.Security;
using TorraRix.Servives;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace TorraRix.Services;

public interface IEntityServiceBase<TEntity> : IServiceBaseRead<TEntity>, IServiceBaseWrite<TEntity>
        where TEntity : class, IBaseEntity, new()
{
    public TEntity GetEntity(Guid id)
    {
        return GetAll(t => t.Id == id, 0, 0).Data.FirstOrDefault();
    }
}
