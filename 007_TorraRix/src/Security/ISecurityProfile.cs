/*
 * Principal that also exposes a Guid user id, kept out of JSON.
 */
using System.Security.Principal;
using System.Text.Json.Serialization;

namespace TorraRix.Security
{
  public interface ISecurityProfile : IPrincipal
  {
    [JsonIgnore]
    Guid UserId { get; }
  }
}
