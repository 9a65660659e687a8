/*
 * Holds the value type for one copy between two cloud accounts, with each side given by account
 * id, bucket and path, plus the AllowSkip and KeepSourceTree flags. It also holds a
 * NetSparkleUpdater assembly accessor that reports the version and product passed to its
 * constructor.
 */
using TorraRix.Cloud;
using TorraRix.Desktop.Services.Models;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;

namespace TorraRix.Desktop.Services
{
    public struct TransferRequest
    {
        public Guid SourceCloudAccountId { get; set; }
        public string SourceBucket { get; set; }
        public string SourcePath { get; set; }
        public Guid DestinationCloudAccountId { get; set; }
        public string DestinationBucket { get; set; }
        public string DestinationPath { get; set; }
        public bool AllowSkip { get; set; }
        public bool KeepSourceTree { get; set; }
    }

    internal class ConfiguredVersionAssemblyAccessor : IAssemblyAccessor
    {
        public ConfiguredVersionAssemblyAccessor(string appVersion, string productName)
        {
            AssemblyVersion = appVersion;
            AssemblyProduct = productName;
            AssemblyTitle = productName;
        }

        public string AssemblyCompany => "Galdavio";

        public string AssemblyCopyright => string.Empty;

        public string AssemblyDescription => string.Empty;

        public string AssemblyTitle { get; }

        public string AssemblyProduct { get; }

        public string AssemblyVersion { get; }
    }
}
