/*
 * SAML single sign-on settings per account: certificate, service-provider entity id and
 * identity-provider SSO URL.
 */
using TorraRix.Data;

namespace TorraRix.Entities;

public interface ISamlSSO : IBaseEntity
{
    Guid AccountId { get; set; }
    string Certificate { get; set; }
    string SPEntityId { get; set; }
    string IdPSSOURL { get; set; }
    bool Active { get; set; }

    Account Account { get; }
}
