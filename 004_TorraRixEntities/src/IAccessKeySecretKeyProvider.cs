/*
 * Exposes an access key and a secret key, both marked NotLoggable.
 */
using TorraRix.Log;

namespace TorraRix.Entities;

public interface IAccessKeySecretKeyProvider
{
    [NotLoggable] string AccessKey { get; }
    [NotLoggable] string SecretKey { get; }
}
