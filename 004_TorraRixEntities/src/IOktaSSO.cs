/*
 * Okta single sign-on settings per account, with the same members as IEntraIDSSO.
 */
using TorraRix.Data;

namespace TorraRix.Entities;

public interface IOktaSSO : IBaseEntity
{
    Guid AccountId { get; set; }
    string ClientId { get; set; }
    string ClientSecret { get; set; }
    string OpenIdURL { get; set; }
    bool Active { get; set; }

    Account Account { get; }
}
