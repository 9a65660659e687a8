/*
 * Read-only contract for a server endpoint, matching FastrServer: owner ids, name, URL, port,
 * credentials, and active, shared and dedicated flags.
 */
using TorraRix.Data;

namespace TorraRix.Entities;

public interface IFastrServer : IBaseEntity, ILogicalDeleteableEntity
{
    Guid AccountId { get; }
    Guid UserId { get; }
    string Name { get; }
    string ServiceUrl { get; }
    string Port { get; }
    string Username { get; }
    string Password { get; }
    bool Active { get; }
    bool Shared { get; }
    bool Dedicated { get; }
}
