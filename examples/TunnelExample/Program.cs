// Example for 010 (Belnenia.Fastr.Tunnel): find this machine's endpoint through STUN, then send a
// datagram to a peer through a TURN relay and print what the peer received.
// Usage: dotnet run --project examples/TunnelExample -- <turn-host> <turn-port> <shared-secret> [peer-ip:port]
// Without a peer, the example opens one on 127.0.0.1 (coturn needs --allow-loopback-peers for it).
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Belnenia.Fastr.Tunnel.Signaling;
using Belnenia.Fastr.Tunnel.Stun;
using Belnenia.Fastr.Tunnel.Turn;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: TunnelExample <turn-host> <turn-port> <shared-secret> [peer-ip:port]");
    return 2;
}
var (host, port, secret) = (args[0], int.Parse(args[1]), args[2]);

var stun = await new StunClient([$"{host}:{port}"]).DiscoverEndpointAsync();
Console.WriteLine($"STUN: public endpoint {stun?.PublicEndpoint?.ToString() ?? "not found"}");

// TURN REST-API credentials (coturn --use-auth-secret): user "expiry:name", password HMAC-SHA1.
var user = $"{DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()}:example";
var password = Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(user)));

using var localPeer = args.Length > 3 ? null : new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
var peer = localPeer != null ? (IPEndPoint)localPeer.Client.LocalEndPoint! : IPEndPoint.Parse(args[3]);

await using var turn = new TurnClient();
var allocation = await turn.AllocateAsync(host, port, new TurnCredentials { Username = user, Credential = password });
Console.WriteLine($"TURN: relayed address {allocation.RelayedAddress}");
await turn.CreatePermissionAsync(peer.Address);
await turn.BindChannelAsync(peer);
await turn.SendAsync(Encoding.UTF8.GetBytes("hello through TURN"));
Console.WriteLine($"TURN: sent a datagram to {peer}");

if (localPeer != null)
{
    using var cts = new CancellationTokenSource(3000);
    var got = await localPeer.ReceiveAsync(cts.Token);
    Console.WriteLine($"peer: got \"{Encoding.UTF8.GetString(got.Buffer)}\" from {got.RemoteEndPoint}");
}
return 0;
