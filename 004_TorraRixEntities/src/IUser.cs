/*
 * Read-only user contract: type, names, username, email, status, owner and migration flags,
 * creation and optional sign-up dates, and an MFA flag.
 */
using TorraRix.Data;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Entities;

public interface IUser : IBaseEntity, ILogicalDeleteableEntity
{
    UserType UserType { get; }
    string Firstname { get; }
    string Lastname { get; }
    string Username { get; }
    string Email { get; }
    UserStatus Status { get; }
    bool Owner { get; }
    bool Migration { get; }
    DateTime CreateDate { get; }
    DateTime? SignupDate { get; }
    bool MFA { get; }
}
