// Stand-in for NetSparkleUpdater (not served here): enums, interfaces, configuration, event types
// and the app cast item, with the members the callers use.
using System;
using System.Collections.Generic;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater.Enums
{
    /// <summary>Strict: the app cast and every download must carry a valid DSA signature.</summary>
    public enum SecurityMode { Strict }

    /// <summary>DownloadNoInstall: the updater stops once the download is verified; the caller installs.</summary>
    public enum UserInteractionMode { DownloadNoInstall }

    public enum UpdateStatus { UpdateAvailable, UpdateNotAvailable, CouldNotDetermine }

    /// <summary>No install is run in DownloadNoInstall mode, so no failure reason is ever raised.</summary>
    public enum InstallUpdateFailureReason { }

    public enum ValidationResult { Invalid, Valid }
}

namespace NetSparkleUpdater.Interfaces
{
    public interface IAssemblyAccessor
    {
        /// <summary>The installed version that app cast versions are compared with.</summary>
        string AssemblyVersion { get; }
    }

    public interface ISignatureVerifier
    {
        SecurityMode SecurityMode { get; }
        bool HasValidKeyInformation();
        ValidationResult VerifySignature(string signature, byte[] dataToVerify);
    }
}

namespace NetSparkleUpdater.Configurations
{
    public abstract class Configuration
    {
        protected Configuration(IAssemblyAccessor assemblyAccessor) =>
            AssemblyAccessor = assemblyAccessor ?? throw new ArgumentNullException(nameof(assemblyAccessor));

        internal IAssemblyAccessor AssemblyAccessor { get; }
        internal string InstalledVersion => AssemblyAccessor.AssemblyVersion;
    }

    public class DefaultConfiguration(IAssemblyAccessor assemblyAccessor) : Configuration(assemblyAccessor);

    /// <summary>Used when no configuration is set: the version of the running program's assembly.</summary>
    internal sealed class EntryAssemblyAccessor : IAssemblyAccessor
    {
        public string AssemblyVersion =>
            (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0)).ToString();
    }
}

namespace NetSparkleUpdater
{
    public class AppCastItem
    {
        public string Version { get; internal set; }
        internal string DownloadLink { get; set; }
        internal string DownloadSignature { get; set; }
    }

    public class UpdateInfo
    {
        internal UpdateInfo(UpdateStatus status, List<AppCastItem> updates)
        {
            Status = status;
            Updates = updates;
        }

        public UpdateStatus Status { get; }
        /// <summary>Newer items, newest first.</summary>
        public List<AppCastItem> Updates { get; }
    }
}

namespace NetSparkleUpdater.Events
{
    public delegate void DownloadEvent(AppCastItem item, string path);
    public delegate void ItemDownloadProgressEvent(object sender, AppCastItem item, ItemDownloadProgressEventArgs args);
    public delegate void DownloadErrorEvent(AppCastItem item, string path, Exception exception);
    /// <summary>Returns true when the handler dealt with the failure.</summary>
    public delegate bool InstallUpdateFailure(InstallUpdateFailureReason reason, string path);
    public delegate void UpdateCheckFinished(object sender, UpdateStatus status);
    public delegate void UpdateDetected(object sender, UpdateDetectedEventArgs e);
    public delegate void CloseApplication();

    public class ItemDownloadProgressEventArgs : EventArgs
    {
        internal ItemDownloadProgressEventArgs(int progressPercentage, long bytesReceived, long totalBytesToReceive)
        {
            ProgressPercentage = progressPercentage;
            BytesReceived = bytesReceived;
            TotalBytesToReceive = totalBytesToReceive;
        }

        public int ProgressPercentage { get; }
        public long BytesReceived { get; }
        /// <summary>-1 when the server sends no length.</summary>
        public long TotalBytesToReceive { get; }
    }

    public class UpdateDetectedEventArgs : EventArgs
    {
        internal UpdateDetectedEventArgs(AppCastItem latestVersion) => LatestVersion = latestVersion;

        public AppCastItem LatestVersion { get; }
    }
}
