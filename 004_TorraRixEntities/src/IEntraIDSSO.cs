/*
 * Settable Entra ID single sign-on settings for one account: client id, secret, OpenID URL and
 * active flag.
 */
using TorraRix.Data;

namespace TorraRix.Entities;

public interface IEntraIDSSO : IBaseEntity
{
    Guid AccountId { get; set; }
    string ClientId { get; set; }
    string ClientSecret { get; set; }
    string OpenIdURL { get; set; }
    bool Active { get; set; }

    Account Account { get; }
}
