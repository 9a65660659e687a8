/*
 * Unit tests of shared building blocks: encryption and hashing, secret-hiding ToString, DTO
 * sorting and paging, event listeners, options binding, logging proxies and a WebSocket group.
 * Each class builds small doubles of its own, such as Dispatcher, MailOptions and Calculator with
 * CapturingLogger, so nothing outside the process is needed. Only WebSocketGroupTests starts a
 * real web host, on a port the system picks.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorraRix.Common;
using TorraRix.Common.Proxy;
using TorraRix.Data;
using TorraRix.Log;
using TorraRix.Messaging;
using TorraRix.Security.Cryptography;
using TorraRix.Web;

namespace TorraRix.Tests;

public class CryptographyTests
{
    [Fact]
    public void EncryptsAndDecryptsWithTheSameKeyOnly()
    {
        var crypto = new SymmetricCryptography();
        var cipher = crypto.Encrypt("secret text", "key-1");
        Assert.NotEqual("secret text", cipher.ToString());
        // Decrypting after a trip through Base64 and back checks that the text form of the cipher
        // round-trips.
        Assert.Equal("secret text", crypto.Decrypt(cipher.ToBase64String().FromBase64String(), "key-1"));
        // A different key must end in a CryptographicException or a subtype, not in wrong plain
        // text.
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => crypto.Decrypt(cipher, "key-2"));
    }

    [Fact]
    public void HashesAreStableSha256()
    {
        var hash = new HashCryptography();
        Assert.Equal(hash.Hash("abc").ToBase64String(), hash.Hash("abc").ToBase64String());
        // The expected value is SHA-256 over the UTF-8 bytes, so a change of algorithm or encoding
        // fails here.
        Assert.Equal(Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("abc"))), hash.Hash("abc").ToBase64String());
    }

    [Fact]
    public void KeyAndConnectionStringProvidersDoNotPrintTheSecret()
    {
        // String interpolation calls ToString, whose text must not contain the secret.
        Assert.DoesNotContain("k3y", $"{new EncryptionKeyProvider("k3y")}");
        Assert.DoesNotContain("s3cret", $"{new ConnectionStringProvider("Host=db;Password=s3cret")}");
    }
}

public class DTOCollectionTests
{
    public record Item(string Name, int Size, Item? Parent = null) : IDTO;

    static readonly Item[] Items = [new("c", 1), new("a", 3), new("b", 2), new("d", 3)];

    [Fact]
    public void SortsBeforePagingAndCountsTheWholeSource()
    {
        // Ascending by name, page 1 is a, b and page 2 is c, d. Total still counts all four items.
        var page = Items.ToDTOCollection(new DTOFilterOption(2, 2, new DTOSortOption("Name")));
        Assert.Equal(4, page.Total);
        Assert.Equal(["c", "d"], page.Data.Select(t => t.Name));
    }

    [Fact]
    public void SortsByMoreKeysAndOnQueryables()
    {
        // Size descending, then name descending, gives d, a (size 3), b (2), c (1), and page 1 of
        // size 3 is d, a, b. The lower-case "name" key still matches the Name property.
        var page = Items.AsQueryable().ToDTOCollection(new DTOFilterOption(1, 3, new DTOSortOption("Size", true), new DTOSortOption("name", true)));
        Assert.Equal(["d", "a", "b"], page.Data.Select(t => t.Name));
    }

    [Fact]
    public void PageSizeZeroReturnsEverything()
    {
        // Default options have page size zero, which returns all four items.
        Assert.Equal(4, Items.ToDTOCollection(new DTOFilterOption()).Data.Length);
    }

    [Fact]
    public void DistinctByAKeyThatIsNullForSomeItems()
    {
        Item[] items = [new("x", 1), new("y", 1, Items[0]), new("z", 2)];
        // x and z both have a null Parent and share one key, so z is dropped; y's Parent is
        // distinct and kept.
        Assert.Equal(["x", "y"], items.Distinct(t => t.Parent).Select(t => t.Name));
    }
}

public class EventDispatchTests
{
    class Dispatcher : IEventDispatcher
    {
        public EventName[] EventNames => ["a", "b"];
        public event EventHandler<IEventSource>? EventPool;
        /// <summary>
        /// Raise fires EventPool with only a name. The tests below show which listeners hear it.
        /// </summary>
        public void Raise(string name) => EventPool?.Invoke(this, new EventSource(name));
    }

    [Fact]
    public void NamedListenerHearsItsEventUntilRemoved()
    {
        var dispatcher = new Dispatcher();
        var heard = new List<string>();
        EventHandler<IEventSource> handler = (_, e) => heard.Add(e.Name);
        dispatcher.AddEventListener("a", handler);
        dispatcher.Raise("a");
        dispatcher.Raise("b");
        dispatcher.RemoveEventListener("a", handler);
        dispatcher.Raise("a");
        // The a listener ignored the raised b, and it didn't hear the a raised after its removal.
        Assert.Equal(["a"], heard);
    }

    [Fact]
    public void PlainListenerIsAddedOnceAndRemoved()
    {
        var dispatcher = new Dispatcher();
        var count = 0;
        EventHandler<IEventSource> handler = (_, _) => count++;
        // The same handler added twice is registered once, so one raise gives 1, and after removal
        // nothing more.
        dispatcher.AddEventListener(handler).AddEventListener(handler);
        dispatcher.Raise("x");
        dispatcher.RemoveEventListener(handler);
        dispatcher.Raise("x");
        Assert.Equal(1, count);
    }
}

public class OptionsTests
{
    class MailOptions : OptionBase
    {
        public MailOptions(IConfiguration config, string section, bool validate) : base(config, section, validate, false) { }
        [Required] public string Host { get; set; } = null!;
        [Range(1, 100)] public int Port { get; set; }
    }

    static IConfiguration Config(params (string, string)[] values) =>
        new ConfigurationBuilder().AddInMemoryCollection(values.Select(t => new KeyValuePair<string, string?>(t.Item1, t.Item2))).Build();

    [Fact]
    public void BindsTheSection()
    {
        var options = new MailOptions(Config(("Mail:Host", "localhost"), ("Mail:Port", "25")), "Mail", true);
        Assert.Equal(("localhost", 25), (options.Host, options.Port));
    }

    [Fact]
    public void ValidationRefusesMissingSectionAndBadValues()
    {
        // An empty configuration has no Mail section and gives ArgumentException. A missing
        // required Host, or a Port outside 1 to 100, gives ArgumentNullException.
        Assert.Throws<ArgumentException>(() => new MailOptions(Config(), "Mail", true));
        Assert.Throws<ArgumentNullException>(() => new MailOptions(Config(("Mail:Port", "25")), "Mail", true));
        Assert.Throws<ArgumentNullException>(() => new MailOptions(Config(("Mail:Host", "h"), ("Mail:Port", "500")), "Mail", true));
    }
}

public class MethodLoggingTests
{
    public interface ICalculator : ILoggerProvider
    {
        int Add(int a, int b);
        int Fail();
        /// <summary>
        /// NotInterceptable keeps the logging proxy from logging this method.
        /// </summary>
        [NotInterceptable] Task<int> AddLater(int a, int b);
    }

    class Calculator(CapturingLogger logger) : ICalculator
    {
        public int Add(int a, int b) => a + b;
        public int Fail() => throw new InvalidOperationException("boom");
        public Task<int> AddLater(int a, int b) => Task.FromResult(a + b);
        public ILogger CreateLogger(string categoryName) => logger;
        public void Dispose() { }
    }

    public class CapturingLogger : ILogger
    {
        public List<(LogLevel Level, ILogInfo Info)> Entries { get; } = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => Entries.Add((logLevel, (ILogInfo)state!));
    }

    [Fact]
    public void LogsEachCallOnceWithItsResultOrError()
    {
        var logger = new CapturingLogger();
        // WithLogging is applied twice, yet each call below logs one entry.
        var proxy = ((ICalculator)new Calculator(logger)).WithLogging().WithLogging();
        Assert.Equal(5, proxy.Add(2, 3));
        Assert.Throws<InvalidOperationException>(() => proxy.Fail());
        Assert.Equal(2, logger.Entries.Count);
        Assert.Equal(LogLevel.Debug, logger.Entries[0].Level);
        // A successful call logs at Debug with its result as text under "output". A throwing call
        // logs at Error with the message under "error", and the exception still reaches the
        // caller.
        Assert.Equal("5", logger.Entries[0].Info.Properties["output"]);
        Assert.Equal(LogLevel.Error, logger.Entries[1].Level);
        Assert.Contains("boom", (string)logger.Entries[1].Info.Properties["error"]);
    }

    [Fact]
    public async Task NotInterceptableTaskMethodIsNotLogged()
    {
        var logger = new CapturingLogger();
        var proxy = ((ICalculator)new Calculator(logger)).WithLogging();
        Assert.Equal(5, await proxy.AddLater(2, 3));
        await Task.Delay(200); // a continuation on the task would log by now
        Assert.Empty(logger.Entries);
    }
}

public class WebSocketGroupTests
{
    [Fact]
    public async Task BroadcastsToEveryJoinedSocket()
    {
        var group = new WebSocketGroup<string>();
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the system pick a free port, and app.Urls reports the real one after
        // StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = builder.Build();
        app.UseWebSockets();
        app.Map("/ws", async (HttpContext ctx) =>
        {
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            // Join is awaited, so the socket stays open until Join ends. A TaskCanceledException
            // at shutdown is swallowed so the handler ends without an error.
            try { await group.Join(socket); } catch (TaskCanceledException) { }
        });
        await app.StartAsync();
        var url = app.Urls.First().Replace("http", "ws") + "/ws";

        var clients = new[] { new ClientWebSocket(), new ClientWebSocket() };
        foreach (var client in clients) await client.ConnectAsync(new Uri(url), default);
        // A client's connect can finish before the server has joined its socket, so this waits up
        // to 50 × 50 ms for both sockets to be in the group.
        for (var i = 0; i < 50 && group.WebSockets.Count() < 2; i++) await Task.Delay(50);

        await group.SendAsync("hello");
        foreach (var client in clients)
        {
            var buffer = new byte[100];
            var received = await client.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token);
            // The string arrives in quotes, so SendAsync sends the value as JSON text.
            Assert.Equal("\"hello\"", Encoding.UTF8.GetString(buffer, 0, received.Count));
        }
        // ToList copies the sockets before Disjoin changes the group. Disjoin returns true for
        // each socket that was still joined.
        foreach (var socket in group.WebSockets.ToList()) Assert.True(group.Disjoin(socket));
        await app.StopAsync();
    }
}
