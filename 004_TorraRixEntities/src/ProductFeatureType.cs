/*
 * Feature kinds as single bits from 1<<1 (2) to 1<<18 (262144); each name takes the same bit as
 * the same name in SubscriptionType.
 */
namespace TorraRix.Entities;

public enum ProductFeatureType
{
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
    FreeUser = 1 <<12,
    FreeConnection = 1 <<13,
    Fastr = 1 << 14,
    PerformStorage = 1 << 15,
    GlobalStorage = 1 << 16,
    ScaleStorage = 1 << 17,
    ArchiveStorage = 1 << 18,
}
