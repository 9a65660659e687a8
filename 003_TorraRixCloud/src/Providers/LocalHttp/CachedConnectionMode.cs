/*
 * Internal connection modes; Direct is zero, so it is the default value.
 */
namespace TorraRix.Cloud.Providers.LocalHttp
{
    internal enum CachedConnectionMode
    {
        Direct = 0,
        P2P = 1,
        TurnRelay = 2
    }
}
