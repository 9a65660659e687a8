// Stand-in for NetSparkleUpdater (not served here): fetches the app cast from the given URL with
// HttpClient, checks its signature (<url>.signature) with the verifier, reports the items newer
// than the installed version (Configuration's assembly accessor, else the running program's
// assembly), and downloads an item to <temp>/NetSparkle, checking the download's signature.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using NetSparkle;
using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater
{
    public class SparkleUpdater
    {
        private static readonly HttpClient Http = new();
        private readonly string _appcastUrl;
        private readonly ISignatureVerifier _verifier;

        public SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier)
        {
            _appcastUrl = appcastUrl ?? throw new ArgumentNullException(nameof(appcastUrl));
            _verifier = signatureVerifier ?? throw new ArgumentNullException(nameof(signatureVerifier));
        }

        /// <summary>Kept for the install step, which DownloadNoInstall leaves to the caller.</summary>
        public bool RelaunchAfterUpdate { get; set; }
        public UserInteractionMode UserInteractionMode { get; set; }
        public Configuration Configuration { get; set; }

        public event DownloadEvent DownloadStarted;
        public event DownloadEvent DownloadFinished;
        public event ItemDownloadProgressEvent DownloadMadeProgress;
        public event DownloadErrorEvent DownloadHadError;
        /// <summary>Raised by no path here: downloads are not cancelled.</summary>
        public event DownloadEvent DownloadCanceled;
        public event DownloadEvent DownloadedFileIsCorrupt;
        /// <summary>Raised by no path here: DownloadNoInstall runs no installer.</summary>
        public event InstallUpdateFailure InstallUpdateFailed;
        /// <summary>Raised by no path here: DownloadNoInstall does not exit the program.</summary>
        public event CancelEventHandler PreparingToExit;
        public event UpdateCheckFinished UpdateCheckFinished;
        public event UpdateDetected UpdateDetected;
        /// <summary>Raised by no path here: DownloadNoInstall does not close the program.</summary>
        public event CloseApplication CloseApplication;

        /// <summary>Reads the app cast and answers whether it offers a version newer than the installed one.</summary>
        public async Task<UpdateInfo> CheckForUpdatesAtUserRequest(bool ignoreSkippedVersions = false)
        {
            UpdateInfo info;
            try
            {
                var xml = await Http.GetByteArrayAsync(_appcastUrl);
                var signature = await TryGetString(_appcastUrl + ".signature");
                if (_verifier.VerifySignature(signature, xml) != ValidationResult.Valid)
                    info = new UpdateInfo(UpdateStatus.CouldNotDetermine, new());
                else
                {
                    var installed = AppCastReader.ParseVersion((Configuration ?? new DefaultConfiguration(new EntryAssemblyAccessor())).InstalledVersion)
                        ?? new Version(0, 0);
                    var newer = AppCastReader.Read(Encoding.UTF8.GetString(xml))
                        .Select(item => (item, version: AppCastReader.ParseVersion(item.Version)))
                        .Where(p => p.version != null && p.version > installed)
                        .OrderByDescending(p => p.version)
                        .Select(p => p.item)
                        .ToList();
                    info = new UpdateInfo(newer.Count > 0 ? UpdateStatus.UpdateAvailable : UpdateStatus.UpdateNotAvailable, newer);
                    if (newer.Count > 0)
                        UpdateDetected?.Invoke(this, new UpdateDetectedEventArgs(newer[0]));
                }
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Xml.XmlException)
            {
                info = new UpdateInfo(UpdateStatus.CouldNotDetermine, new());
            }
            UpdateCheckFinished?.Invoke(this, info.Status);
            return info;
        }

        private static async Task<string> TryGetString(string url)
        {
            try
            {
                return await Http.GetStringAsync(url);
            }
            catch (HttpRequestException)
            {
                return null;
            }
        }

        /// <summary>Downloads the item's file, reporting progress, and keeps it only when its signature is valid.</summary>
        public async Task InitAndBeginDownload(AppCastItem item)
        {
            var folder = Path.Combine(Path.GetTempPath(), "NetSparkle");
            Directory.CreateDirectory(folder);
            var name = Path.GetFileName(new Uri(item.DownloadLink).LocalPath);
            var path = Path.Combine(folder, string.IsNullOrEmpty(name) ? "update-" + item.Version : name);
            DownloadStarted?.Invoke(item, path);
            try
            {
                using (var response = await Http.GetAsync(item.DownloadLink, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    long total = response.Content.Headers.ContentLength ?? -1, received = 0;
                    await using var source = await response.Content.ReadAsStreamAsync();
                    await using var target = File.Create(path);
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await source.ReadAsync(buffer)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read));
                        received += read;
                        var percent = total > 0 ? (int)(received * 100 / total) : 0;
                        DownloadMadeProgress?.Invoke(this, item, new ItemDownloadProgressEventArgs(percent, received, total));
                    }
                }
            }
            catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
            {
                DownloadHadError?.Invoke(item, path, e);
                return;
            }

            if (_verifier.VerifySignature(item.DownloadSignature, await File.ReadAllBytesAsync(path)) != ValidationResult.Valid)
            {
                File.Delete(path);
                DownloadedFileIsCorrupt?.Invoke(item, path);
                return;
            }
            DownloadFinished?.Invoke(item, path);
        }
    }
}
