/*
 * Read-only licence contract matching FastrLicense; AccountId, ActivatedAt and MaxConnections are
 * nullable, so a licence may lack an account, an activation time or a connection-cap value.
 */
using TorraRix.Data;

namespace TorraRix.Entities;

public interface IFastrLicense : IBaseEntity, ILogicalDeleteableEntity
{
    string LicenseKey { get; }
    Guid UserId { get; }
    Guid? AccountId { get; }
    string MachineId { get; }
    string MachineName { get; }
    LicenseStatus Status { get; }
    bool Active { get; }
    DateTime CreatedAt { get; }
    DateTime ExpiredAt { get; }
    DateTime? ActivatedAt { get; }
    LicenseType LicenseType { get; }
    int? MaxConnections { get; }
    string Metadata { get; }
}
