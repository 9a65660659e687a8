using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

/// <summary>
/// SAML single sign-on settings of an account.
/// </summary>
public class SamlSSO : BaseEntity, ISamlSSO
{
    [Required] public Guid AccountId { get; set; }
    [Required] public string Certificate { get; set; }
    [MaxLength(1024), Required] public string SPEntityId { get; set; }
    [MaxLength(1024), Required] public string IdPSSOURL { get; set; }
    [Required] public bool Active { get; set; }

    [JsonIgnore] public Account Account { get; set; }
}
