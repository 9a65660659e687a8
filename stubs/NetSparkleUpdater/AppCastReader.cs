// Stand-in for NetSparkleUpdater (not served here): reads a Sparkle app cast (RSS with the
// sparkle namespace): per <item>, the <enclosure> url, sparkle:version (attribute, or a
// <sparkle:version> element), sparkle:signature / sparkle:dsaSignature and sparkle:os ("windows"
// when absent, as NetSparkle assumes). Items for another operating system are left out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using NetSparkleUpdater;

namespace NetSparkle
{
    internal static class AppCastReader
    {
        private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";

        internal static List<AppCastItem> Read(string xml)
        {
            var items = new List<AppCastItem>();
            foreach (var item in XDocument.Parse(xml).Descendants("item"))
            {
                var enclosure = item.Element("enclosure");
                var version = (string)enclosure?.Attribute(Sparkle + "version") ?? (string)item.Element(Sparkle + "version");
                var os = (string)enclosure?.Attribute(Sparkle + "os") ?? "windows";
                if (enclosure == null || string.IsNullOrWhiteSpace(version) || !ForThisSystem(os))
                    continue;
                items.Add(new AppCastItem
                {
                    Version = version.Trim(),
                    DownloadLink = (string)enclosure.Attribute("url"),
                    DownloadSignature = (string)enclosure.Attribute(Sparkle + "signature") ?? (string)enclosure.Attribute(Sparkle + "dsaSignature"),
                });
            }
            return items;
        }

        private static bool ForThisSystem(string os) => os.Trim().ToLowerInvariant() switch
        {
            "windows" or "win" => RuntimeInformation.IsOSPlatform(OSPlatform.Windows),
            "macos" or "osx" or "mac" => RuntimeInformation.IsOSPlatform(OSPlatform.OSX),
            "linux" => RuntimeInformation.IsOSPlatform(OSPlatform.Linux),
            _ => false,
        };

        /// <summary>"1.2.3", "v1.2.3-beta+5" → 1.2.3; null when it is no version number.</summary>
        internal static Version ParseVersion(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var core = text.Trim().TrimStart('v', 'V').Split('-', '+')[0];
            return Version.TryParse(core.Contains('.') ? core : core + ".0", out var version) ? version : null;
        }
    }
}
