/*
 * Gives every entity a Guid key, set to a new random Guid when the entity is constructed.
 */
using System;
using TorraRix.Data;

namespace TorraRix.Entities;

[Serializable]
public abstract class BaseEntity : Entity<Guid>, IBaseEntity
{
    public BaseEntity() { Id = Guid.NewGuid(); }
}
