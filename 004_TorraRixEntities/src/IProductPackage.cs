/*
 * Settable contract for a priced plan: name, description, price and billing period, nine integer
 * caps for users, storage, connections, projects, teams, drives and syncs, and Logs and SSO
 * switches.
 */
using TorraRix.Data;

namespace TorraRix.Entities;

public interface IProductPackage : IBaseEntity, ILogicalDeleteableEntity
{
    string Name { get; set; }
    string Description { get; set; }
    decimal Price { get; set; }
    SubscriptionDuration Duration { get; set; }
    int MaxAdminUsers { get; set; }
    int MaxCreativeUsers { get; set; }
    int MaxStandardUsers { get; set; }
    int MaxStorage { get; set; }
    int MaxConnections { get; set; }
    int MaxProjects { get; set; }
    int MaxTeams { get; set; }
    int MaxDrives { get; set; }
    int MaxSyncs { get; set; }
    bool Logs { get; set; }
    bool SSO { get; set; }
}
