/*
 * Gives the TURN tests the host and ports of a local coturn, read from environment variables with
 * loopback defaults. It builds time-limited REST credentials that coturn checks against its shared
 * secret. It also offers small UDP helpers: a loopback socket on a free port and a receive that
 * gives up after a timeout.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Belnenia.Fastr.Tunnel.Signaling;

namespace Belnenia.Fastr.Tunnel.Tests;

/// <summary>The local coturn started by .ci/start-coturn.sh (TUNNEL_TEST_* variables).</summary>
public static class Coturn
{
    public static string Host => Env("TUNNEL_TEST_HOST", "127.0.0.1");
    public static int TurnPort => int.Parse(Env("TUNNEL_TEST_TURN_PORT", "3478"));
    public static int Stun2Port => int.Parse(Env("TUNNEL_TEST_STUN2_PORT", "3480"));
    /// <summary>A TURN server like <see cref="TurnPort"/> whose nonces go stale after 2 s.</summary>
    public static int StalePort => int.Parse(Env("TUNNEL_TEST_STALE_PORT", "3482"));
    public static string Stun1 => $"{Host}:{TurnPort}";
    public static string Stun2 => $"{Host}:{Stun2Port}";

    /// <summary>REST-API credentials: user "expiry:name", password base64(HMAC-SHA1(secret, user)).</summary>
    public static TurnCredentials Credentials(string? secret = null)
    {
        // The expiry is one hour ahead, matching TtlSeconds 3600. For example, at Unix time 1000
        // the username is "4600:tunnel-test".
        var user = $"{DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()}:tunnel-test";
        using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(secret ?? Env("TUNNEL_TEST_SECRET", "secret")));
        return new TurnCredentials
        {
            Username = user,
            Credential = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(user))),
            TtlSeconds = 3600,
            StunUrls = [Stun1],
            TurnUrls = [$"turn:{Host}:{TurnPort}"],
        };
    }

    /// <summary>
    /// Port 0 lets the OS pick a free port on loopback.
    /// </summary>
    public static UdpClient Socket() => new(new IPEndPoint(IPAddress.Loopback, 0));

    /// <summary>
    /// The socket closes on return, so the port is only free at that moment; another socket may
    /// take it before the caller binds.
    /// </summary>
    public static int FreeUdpPort()
    {
        using var s = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        return ((IPEndPoint)s.Client.LocalEndPoint!).Port;
    }

    public static async Task<UdpReceiveResult> ReceiveAsync(UdpClient socket, int ms = 3000)
    {
        // The token cancels after ms milliseconds, so ReceiveAsync throws
        // OperationCanceledException instead of waiting forever when nothing arrives.
        using var cts = new CancellationTokenSource(ms);
        return await socket.ReceiveAsync(cts.Token);
    }

    /// <summary>
    /// A variable set to an empty string is returned as is, not replaced by the fallback, so an
    /// empty port variable makes int.Parse throw.
    /// </summary>
    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;
}
