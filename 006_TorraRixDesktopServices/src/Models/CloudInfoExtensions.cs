using TorraRix.Cloud;
using TorraRix.Cloud.Transfer;
using TorraRix.Desktop.Services.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;


namespace TorraRix.Desktop.Services.Models
{
    /// <summary>
    /// Provides helper extensions for <see cref="ICloudBackupModel"/> and <see cref="ICloudDriveModel"/>.
    /// </summary>
    public static class CloudInfoExtensions
    {


        /// <summary>
        /// Converts the specified local path to a Cloud S3 object key based off the LocalPath and Prefix of this drive.
        /// </summary>
        /// <param name="path">The local path to convert</param>
        /// <returns>A string representing the Cloud Storage object key.</returns>
        public static string PathToKey(this ICloudInfo cloudInfo, string path)
        {

            // Backslashes become "/" on every platform. Example: LocalPath C:\Drive and path
            // C:\Drive\a\b.txt give "a/b.txt".
            string relativePath = Path.GetRelativePath(cloudInfo.LocalPath, path).Replace("\\", "/");

            // GetRelativePath returns "." for LocalPath itself, so the root maps to an empty
            // string.
            if (relativePath == ".")
            {
                relativePath = string.Empty;
            }

            // With Prefix "docs", "a/b.txt" becomes "docs/a/b.txt" and the root becomes "docs/".
            if (!string.IsNullOrEmpty(cloudInfo.Prefix))
            {
                // normalize path separatore for cloud
                return cloudInfo.Prefix + "/" + relativePath;
            }
            else
            {
                return relativePath;
            }
        }

        /// <summary>
        /// Converts the specified S3 object key to a local path based off the LocalPath and Prefix of this drive.
        /// </summary>
        /// <param name="key">The Cloud Storage Object Key</param>
        /// <returns>A string representing the local path.</returns>
        public static string KeyToPath(this ICloudInfo cloudInfo, string key)
        {
            // The comparison is ordinal, so it is case-sensitive. Removing "docs" from
            // "docs/a/b.txt" leaves "/a/b.txt".
            if (!string.IsNullOrEmpty(cloudInfo.Prefix) && key.StartsWith(cloudInfo.Prefix, StringComparison.Ordinal))
            {
                // remove prefix from the key which will return a relative path
                key = key.Substring(cloudInfo.Prefix.Length);
            }

            // Drops the slash left by the prefix and any trailing slash, so "docs/a/" maps to
            // folder "a" under LocalPath.
            var relativePath = key.TrimStart('/').TrimEnd('/');

            // get system environment, if windows we need to convert the / to \
            // to be able to properly handle locating the file
            var platform = Environment.OSVersion.Platform;
            // Only Windows platform IDs get backslashes. Other platforms keep the "/" form.
            switch (platform)
            {
                case PlatformID.Win32NT:
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                    relativePath = relativePath.Replace("/", "\\");
                    break;
            }


            // relativePath has no leading slash here, so Path.Combine keeps LocalPath as the base.
            return Path.Combine(cloudInfo.LocalPath, relativePath);
        }

        /// <summary>
        /// A missing folder gives an empty sequence instead of DirectoryNotFoundException. The
        /// result is lazy, so other IO errors appear while enumerating.
        /// </summary>
        public static IEnumerable<string> EnumerateFiles(this ICloudInfo cloudInfo, string path, SearchOption searchOption)
        {
            // A leading "/" would make path rooted, and Path.Combine would then discard LocalPath.
            // Trimming makes "/docs/" resolve to LocalPath/docs.
            var adjustedPath = Path.Combine(cloudInfo.LocalPath, path.Trim('/'));

            // get system environment, if windows we need to convert the / to \
            // to be able to properly handle locating the file
            var platform = Environment.OSVersion.Platform;
            switch (platform)
            {
                case PlatformID.Win32NT:
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                    // Runs after the combine, so separators inside LocalPath are converted too.
                    adjustedPath = adjustedPath.Replace("/", "\\");
                    break;
            };

            if (!Directory.Exists(adjustedPath))
            {
                return [];
            }

            return Directory.EnumerateFiles(adjustedPath, "*", searchOption);
        }

        /// Enumerates all directories within a specific path of a cloud drive.
        /// <param name="cloudInfo">The cloud drive information containing the base path.</param>
        /// <param name="path">The target subdirectory path to search. Leading and trailing slashes are trimmed.</param>
        /// <param name="searchOption">Specifies whether to search only top-level directories or all subdirectories.</param>
        /// <returns>An enumerable collection of fully-qualified directory paths.</returns>
        public static IEnumerable<string> EnumerateDirectories(this ICloudInfo cloudInfo, string path, SearchOption searchOption)
        {
            // Same trimming, separator and missing-folder rules as EnumerateFiles.
            var adjustedPath = Path.Combine(cloudInfo.LocalPath, path.Trim('/'));

            // get system environment, if windows we need to convert the / to \
            // to be able to properly handle locating the file
            var platform = Environment.OSVersion.Platform;
            switch (platform)
            {
                case PlatformID.Win32NT:
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                    adjustedPath = adjustedPath.Replace("/", "\\");
                    break;
            };

            if (!Directory.Exists(adjustedPath))
            {
                return [];
            }

            return Directory.EnumerateDirectories(adjustedPath, "*", searchOption);
        }

    }
}
