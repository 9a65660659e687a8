/*
 * Read-only project contract: owning account id and navigation, name, description and active flag.
 */
using TorraRix.Data;

namespace TorraRix.Entities;

public interface IProject : IBaseEntity, ILogicalDeleteableEntity
{
    Guid AccountId { get; }
    string Name { get; }
    string Description { get; }
    bool Active { get; }

    Account Account { get; }
}
