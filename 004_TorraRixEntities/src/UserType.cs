namespace TorraRix.Entities;

public enum UserType
{
    /// <summary>
    /// -1 sets every bit, so masking it with any role gives nonzero.
    /// </summary>
    SysAdmin = -1,
    ProviderAdmin = 1 << 0,
    ResellerAdmin = 1 << 1,
    AccountAdmin = 1 << 2,
    AccountUser = 1 << 3,
    DesktopAdmin = 1 << 4,
    DesktopCreativeUser = 1 << 5,
    DesktopStandardUser = 1 << 6,

    /// <summary>
    /// All is 127 and leaves out SysAdmin.
    /// </summary>
    All = ProviderAdmin | ResellerAdmin | AccountAdmin | AccountUser | DesktopAdmin | DesktopCreativeUser | DesktopStandardUser,

    // Names the services and authenticators use for the roles above, same values.
    Admin = SysAdmin,
    Owner = AccountAdmin,
    Collaborator = AccountUser,
    Member = AccountUser,
    BasicUser = AccountUser,
    AdminUser = DesktopAdmin,
    CreativeUser = DesktopCreativeUser,
    StandardUser = DesktopStandardUser,
    Standard = DesktopStandardUser,
    // Roles with no counterpart above.
    Editor = 1 << 7,
    Viewer = 1 << 8,
    BillingAdmin = 1 << 9
}
