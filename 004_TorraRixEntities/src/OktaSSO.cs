using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

/// <summary>
/// Okta single sign-on settings of an account.
/// </summary>
public class OktaSSO : BaseEntity, IOktaSSO
{
    [Required] public Guid AccountId { get; set; }
    [MaxLength(255), Required] public string ClientId { get; set; }
    [MaxLength(1000), Required] public string ClientSecret { get; set; }
    [MaxLength(1024), Required] public string OpenIdURL { get; set; }
    [Required] public bool Active { get; set; }

    [JsonIgnore] public Account Account { get; set; }
}
