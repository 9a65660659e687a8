/*
 * Fills an HTML mail template read from a file and sends it through an IMailClient. Each {{...}}
 * tag is replaced with what a formatter returns for the tag's inner text. The first <title>
 * element then becomes the subject and is removed from the body. The object overload builds its
 * formatter from GetValue, which resolves dotted property paths by reflection.
 */
using System.Text.RegularExpressions;

namespace TorraRix.Messaging.Mail;

public static class MailClientExtensions
{
    static readonly Regex MustacheTag = new Regex(@"{{(?<value>.*?)}}", RegexOptions.Compiled);
    static readonly Regex TitleTag = new Regex(@"<title>(?<title>.*)</title>", RegexOptions.Compiled);

    public static async Task SendFromFileAsync(this IMailClient client, string contentPath, string[] recipients, Func<string, string> formatter)
    {
        // A missing file sends nothing and raises no error.
        if (File.Exists(contentPath))
        {
            string subject = "";
            string contentBody = MustacheTag.Replace(
                await File.ReadAllTextAsync(contentPath), match =>
                {
                    return formatter(match.Groups["value"].Value);
                });

            // The title pattern has no Singleline option, so the title must sit on one line; with
            // no match the subject stays empty.
            var titleMatch = TitleTag.Match(contentBody);
            if (titleMatch.Success)
            {
                subject = titleMatch.Groups["title"].Value;
                contentBody = contentBody.Replace(titleMatch.Value, "");
            }

            await client.SendAsync(recipients, subject, contentBody);
        }
    }

    public static async Task SendFromFileAsync(this IMailClient client, string contentPath, string[] recipients, object data)
        => await SendFromFileAsync(client, contentPath, recipients, prop => GetValue(data, prop));

    /// <summary>
    /// Example: "User.Name" splits into User and Name, reads data.User by case-insensitive lookup,
    /// then recurses with "Name" on that value; a missing property yields an empty string.
    /// </summary>
    static string GetValue(object data, string prop)
    {
        // special data
        if (prop.Equals("CURRENT_YEAR", StringComparison.OrdinalIgnoreCase))
        {
            return DateTime.UtcNow.Year.ToString();
        }

        // data is enumerable
        if (data is Array array)
        {
            foreach (var item in array.OfType<object>())
            {
                string subVal = GetValue(item, prop);
                if (!string.IsNullOrEmpty(subVal))
                {
                    return subVal;
                }
            }
        }

        var tokens = prop.Split('.');
        string val = tokens[0];
        object nextData = data.GetType()
            .GetProperty(val, System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.IgnoreCase |
                            System.Reflection.BindingFlags.FlattenHierarchy)
            ?.GetValue(data) ?? "";

        return tokens.Length <= 1 ?
            nextData?.ToString() ?? "" :
            GetValue(nextData, prop[(val.Length + 1)..]);
    }
}
