/*
 * Masks the Username and Password of a FastrServer in place, either for one server or for a
 * sequence that is first copied into a list.
 */
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Services.Services;

namespace TorraRix.Services;

public static class FastrServerServiceExtensions
{
    public static FastrServer ObfuscateData(this FastrServer data)
    {
        if (data != null)
        {
            // A name longer than three characters keeps its first three, so operator becomes
            // ope*****; a null name, or one of three characters or fewer, becomes ***** in full.
            if (data.Username != null && data.Username.Length > 3)
            {
                data.Username = new string(data.Username.ToCharArray().Take(3).ToArray()) + "*****";
            }
            else
            {
                data.Username = "*****";
            }
            data.Password = "**********";
        }

        return data;
    }

    public static IEnumerable<FastrServer> ObfuscateData(this IEnumerable<FastrServer> data)
    {
        // Materialises the sequence first, so the masked objects are the ones returned.
        data = data.ToList();
        data.ForEach(t => t.ObfuscateData());
        return data;
    }
}
