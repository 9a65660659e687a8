/*
 * JSON naming policy that turns property names into snake case.
 */
using System.Linq;
using System.Text.Json;

namespace TorraRix.Services;
public class SnakeCaseNamingPolicy : JsonNamingPolicy
{
    public override string ConvertName(string name)
    {
        return ToSnakeCase(name);
    }

    private static string ToSnakeCase(string str)
    {
        // Puts "_" before every uppercase char except the first, then lowercases everything:
        // "UserEmail" becomes "user_email", and "AccessKeyID" becomes "access_key_i_d".
        return string.Concat(str.Select((x, i) => i > 0 && char.IsUpper(x) ? "_" + x : x.ToString())).ToLower();
    }
}
