/*
 * Subscribes one of two new users to the account.create event by email and sends that event
 * through UserEventService with a template file. It then reads the mail the SMTP sink wrote to
 * disk to check its subject, body and recipient. The service learns each subscriber's address
 * through UserService and sends through SmtpMailClient. ReceivedFor polls the sink's folder, since
 * the file can appear after SendNotificationsAsync returns.
 */
using TorraRix.Entities;
using TorraRix.Messaging;
using TorraRix.Messaging.Mail;
using TorraRix.Security.Authentication;
using TorraRix.Services.DTO;
using TorraRix.Services.Management;

namespace TorraRix.Services.Tests;

/// <summary>
/// User events: subscriptions and their mail, sent to the local SMTP sink (.ci/start-smtp.sh:
/// SMTP_TEST_PORT, SMTP_TEST_DIR; each received mail is a file there).
/// </summary>
public class UserEventTests(ServiceDatabase db) : IClassFixture<ServiceDatabase>
{
    /// <summary>
    /// ?? only covers an unset variable. An empty SMTP_TEST_PORT reaches int.Parse and throws
    /// FormatException.
    /// </summary>
    static readonly string Folder = Environment.GetEnvironmentVariable("SMTP_TEST_DIR") ?? Path.Combine(Path.GetTempPath(), "smtp");
    static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("SMTP_TEST_PORT") ?? "2525");

    [Fact]
    public async Task SubscribersGetTheEventMail()
    {
        var authenticator = new CustomAuthenticator(new AuthenticatorOptions { ConnectionString = db.ConnectionString });
        IUserService users = new UserService(authenticator, null, db.AdminUser, db.Logs);
        using var mail = new SmtpMailClient(new SmtpMailClientOptions { Host = "127.0.0.1", Port = Port, Username = "u", Password = "p", Sender = "events@example.test" });
        IUserEventService events = new UserEventService(users, mail, db.Connection, db.AdminUser, db.Logs);
        var ann = db.AddUser($"ann{Guid.NewGuid():N}@example.test");
        var bob = db.AddUser($"bob{Guid.NewGuid():N}@example.test");

        var known = events.GetNotifications();
        // Before any subscription the event is already listed, with no users.
        Assert.Contains(known, n => n.EventName == "account.create" && n.Users.Length == 0);
        events.SetNotifications(new UserNotifications { EventName = "account.create", EventSubscriber = EventSubscriber.Email, Users = [ann.Username] });
        Assert.Equal([ann.Username], events.GetNotifications().Single(n => n.EventName == "account.create").Users);

        var template = Path.GetTempFileName();
        // {{Name}} appears in both the title and the body. The received mail carries the title
        // text as its Subject line.
        await File.WriteAllTextAsync(template, "<html><title>New account {{Name}}</title><p>{{Name}} was created</p></html>");
        // The random suffix keeps the expected subject and body unique to this run.
        var name = "Gamma" + Guid.NewGuid().ToString("N")[..6];
        await events.SendNotificationsAsync(new EventSource("account.create", new Account { Name = name }, db.AdminUser.CurrentUser), template);

        var received = await ReceivedFor(ann.Email);
        Assert.Contains($"Subject: New account {name}", received);
        Assert.Contains($"{name} was created", received);
        // bob is not subscribed, so his address must not appear in the mail ann got.
        Assert.DoesNotContain(bob.Email, received);
    }

    static async Task<string> ReceivedFor(string recipient)
    {
        // At most 100 tries, 100 ms apart, which is about ten seconds before the TimeoutException.
        for (var i = 0; i < 100; i++)
        {
            // The first .eml file whose text contains the recipient wins. A folder that doesn't
            // exist yet counts as no mail.
            var match = Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.eml").Select(File.ReadAllText).FirstOrDefault(t => t.Contains(recipient)) : null;
            if (match != null) return match;
            await Task.Delay(100);
        }
        throw new TimeoutException("no mail for " + recipient);
    }
}
