/*
 * Exposes the current security profile, excluded from JSON and marked not interceptable.
 */
using System.Text.Json.Serialization;

using TorraRix.Common.Proxy;

namespace TorraRix.Security
{
  public interface ISecurityProvider
  {
    [JsonIgnore, NotInterceptable]
    ISecurityProfile SecurityProfile { get; }
  }
}
