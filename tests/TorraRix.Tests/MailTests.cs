/*
 * Integration tests that send mail through SmtpMailClient to a local SMTP sink, then poll the
 * sink's folder for a .eml file naming the recipient. Each test uses a fresh GUID address, so
 * ReceivedFor finds that test's own message among files from other tests or runs.
 */
using TorraRix.Messaging.Mail;

namespace TorraRix.Tests;

/// <summary>
/// Sends through the local SMTP sink that .ci/start-smtp.sh starts (SMTP_TEST_PORT, SMTP_TEST_DIR).
/// </summary>
public class MailTests
{
    static readonly string Folder = Environment.GetEnvironmentVariable("SMTP_TEST_DIR") ?? Path.Combine(Path.GetTempPath(), "smtp");
    static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("SMTP_TEST_PORT") ?? "2525");

    static ISmtpMailClient Client() => new SmtpMailClient(new SmtpMailClientOptions
    { Host = "127.0.0.1", Port = Port, Username = "u", Password = "p", Sender = "agent@example.test" });

    static async Task<string> ReceivedFor(string recipient)
    {
        // Checks up to 100 times, 100 ms apart, so a message has about ten seconds to arrive; a
        // missing folder counts as no mail yet.
        for (var i = 0; i < 100; i++)
        {
            var match = Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.eml").Select(File.ReadAllText).FirstOrDefault(t => t.Contains(recipient)) : null;
            if (match != null) return match;
            await Task.Delay(100);
        }
        throw new TimeoutException("no mail for " + recipient);
    }

    [Fact]
    public async Task SendsAPlainMail()
    {
        var to = $"{Guid.NewGuid():N}@example.test";
        using (var client = Client())
            await client.SendAsync([to, to], "Hello", "<b>body</b>");
        var mail = await ReceivedFor(to);
        Assert.Contains("Subject: Hello", mail);
        Assert.Contains("<b>body</b>", mail);
    }

    [Fact]
    public async Task SendsFromATemplateFile()
    {
        var to = $"{Guid.NewGuid():N}@example.test";
        var template = Path.GetTempFileName();
        await File.WriteAllTextAsync(template, "<html><title>Welcome {{User.Name}}</title><p>Code {{code}} ({{CURRENT_YEAR}})</p></html>");
        using (var client = Client())
            await client.SendFromFileAsync(template, [to], new { User = new { Name = "Ann" }, Code = "X42" });
        var mail = await ReceivedFor(to);
        // The assertions expect the subject to come from the title element, {{code}} to be filled
        // from the Code property, {{CURRENT_YEAR}} to become the UTC year, and the title tag to be
        // absent from the message.
        Assert.Contains("Subject: Welcome Ann", mail);
        Assert.Contains($"Code X42 ({DateTime.UtcNow.Year})", mail);
        Assert.DoesNotContain("<title>", mail);
    }
}
