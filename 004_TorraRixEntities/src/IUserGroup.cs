/*
 * Read-only user-group contract: owning account id and navigation, name, description and active
 * flag.
 */
using TorraRix.Data;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Entities;

public interface IUserGroup : IBaseEntity, ILogicalDeleteableEntity
{
    Guid AccountId { get; }
    string Name { get; }
    string Description { get; }
    bool Active { get; }

    Account Account { get; }
}
