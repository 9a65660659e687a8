using TorraRix.Data;

namespace TorraRix.Entities;

/// <summary>
/// An entity keyed by a Guid; every entity of this library implements it through BaseEntity.
/// </summary>
public interface IBaseEntity : IEntity<Guid>
{
}
