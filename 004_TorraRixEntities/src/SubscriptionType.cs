/*
 * Subscription kinds as single bits, with App at 1<<0 and the rest at 1<<1 to 1<<18, in the same
 * positions ProductFeatureType uses for the matching names.
 */
namespace TorraRix.Entities;

public enum SubscriptionType
{
    App = 1 << 0,
    Storage = 1 << 1,
    AdminUser = 1 << 2,
    CreativeUser = 1 << 3,
    StandardUser = 1 << 4,
    Connection = 1 << 5,
    Project = 1 << 6,
    Team = 1 << 7,
    Drive = 1 << 8,
    Sync = 1 << 9,
    SSO = 1 << 10,
    Logs = 1 << 11,
    FreeUser = 1 << 12,
    FreeConnection = 1 << 13,
    Fastr = 1 << 14,
    PerformStorage = 1 << 15,
    GlobalStorage = 1 << 16,
    ScaleStorage = 1 << 17,
    ArchiveStorage = 1 << 18,
    // The free user plan, under the name the billing service uses.
    InvitedUser = FreeUser,
}
