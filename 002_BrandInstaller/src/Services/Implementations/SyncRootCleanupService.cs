/*
 * Finds cloud sync root registrations under the machine-wide SyncRootManager key whose icon
 * executable lies inside a given directory, and deletes them. It also deletes the matching
 * namespace keys in that user's loaded registry hive. RemoveSyncRootsUnder normalizes the
 * directory, and TryReadOwned decides ownership and extracts the namespace CLSID and user SID.
 * RemoveNamespaceEntries then clears the per-user keys before the sync root key itself is deleted.
 * Failures are logged as warnings and not thrown, and the number of removed registrations is
 * returned.
 */
using BrandInstaller.Services.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace BrandInstaller.Services.Implementations;

/// <summary>
/// Removes Explorer sync root registrations whose icon resource lies in the product
/// directory, together with their per-user namespace entries.
/// </summary>
public class SyncRootCleanupService : ISyncRootCleanupService
{
    private const string SyncRootManagerPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager";

    private readonly ILogger<SyncRootCleanupService> _logger;

    public SyncRootCleanupService(ILogger<SyncRootCleanupService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns how many sync root keys were deleted. It returns zero when the directory is invalid,
    /// when the manager key is absent, or when the whole pass fails before any deletion.
    /// </summary>
    public int RemoveSyncRootsUnder(string productDirectory)
    {
        string root;
        try
        {
            // Appending exactly one separator makes the prefix test match only paths inside the
            // directory. For example, C:\App\ matches C:\App\bin\a.exe but not C:\AppData\a.exe.
            root = Path.GetFullPath(productDirectory)
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sync root cleanup skipped: invalid product directory {Directory}.",
                productDirectory);
            return 0;
        }

        var removed = 0;
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var manager = baseKey.OpenSubKey(SyncRootManagerPath, writable: true);
            if (manager == null)
                return 0;

            // GetSubKeyNames returns an array up front, so deleting keys inside the loop does not
            // disturb the enumeration.
            foreach (var syncRootId in manager.GetSubKeyNames())
            {
                try
                {
                    if (!TryReadOwned(manager, syncRootId, root,
                        out var namespaceClsid, out var userSid))
                    {
                        continue;
                    }

                    _logger.LogInformation("Removing sync root registration: {Id}", syncRootId);

                    RemoveNamespaceEntries(userSid, namespaceClsid);

                    manager.DeleteSubKeyTree(syncRootId, throwOnMissingSubKey: false);
                    removed++;
                }
                catch (Exception ex)
                {
                    // A failure on one registration is logged, and the loop moves on to the next.
                    _logger.LogWarning(ex, "Failed to remove sync root {Id}.", syncRootId);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sync root cleanup failed.");
        }

        if (removed > 0)
            _logger.LogInformation("Removed {Count} sync root registration(s).", removed);

        return removed;
    }

    private bool TryReadOwned(
        RegistryKey manager,
        string id,
        string root,
        out string? namespaceClsid,
        out string? userSid)
    {
        namespaceClsid = null;
        userSid = null;
        using var key = manager.OpenSubKey(id);
        if (key == null)
            return false;

        var iconResource = key.GetValue("IconResource") as string;
        if (string.IsNullOrEmpty(iconResource))
            return false;

        // IconResource is "<exe path>,<icon index>".
        var comma = iconResource.LastIndexOf(',');
        // Splitting at the last comma keeps any commas inside the path, so "C:\App\a.exe",0 gives
        // "C:\App\a.exe". With no comma, or a comma at index 0, the whole string is used.
        var exePath = comma > 0 ? iconResource[..comma] : iconResource;

        string full;
        try
        {
            // Quotes are stripped before resolving. A path that cannot be resolved means the entry
            // is not claimed.
            full = Path.GetFullPath(exePath.Trim('"'));
        }
        catch
        {
            return false;
        }

        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            return false;

        namespaceClsid = key.GetValue("NamespaceCLSID") as string;

        // An id such as X!S-1-5-21-1!Y splits into three parts and yields S-1-5-21-1 as the user
        // SID. Fewer parts, or a second part not starting with S-1-, leave the SID null.
        var segments = id.Split('!');
        if (segments.Length >= 3 && segments[1].StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
        {
            userSid = segments[1];
        }

        // Ownership is reported even when the CLSID or SID could not be read. In that case the
        // sync root key is still deleted, and only the per-user cleanup is skipped.
        return true;
    }

    private void RemoveNamespaceEntries(string? userSid, string? namespaceClsid)
    {
        if (string.IsNullOrEmpty(userSid) || string.IsNullOrEmpty(namespaceClsid))
        {
            _logger.LogInformation(
                "Namespace CLSID or user SID unavailable; skipping per-user namespace cleanup.");
            return;
        }

        try
        {
            using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
            // Only user hives that are currently loaded can be reached via HKU.
            using var userHive = users.OpenSubKey(userSid, writable: true);
            if (userHive == null)
            {
                _logger.LogInformation(
                    "User hive {Sid} is not loaded; namespace CLSID {Clsid} left in place.",
                    userSid, namespaceClsid);
                return;
            }

            // The CLSID is removed from the native class tree, the Wow6432Node class tree and the
            // desktop namespace. Each deletion tolerates a missing key.
            DeleteTree(userHive, $@"Software\Classes\CLSID\{namespaceClsid}");
            DeleteTree(userHive, $@"Software\Classes\Wow6432Node\CLSID\{namespaceClsid}");
            DeleteTree(userHive,
                $@"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{namespaceClsid}");
            using var hide = userHive.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel",
                writable: true);
            // The hide-icon value is deleted only if the NewStartPanel key exists, and a missing
            // value is not an error.
            hide?.DeleteValue(namespaceClsid, throwOnMissingValue: false);

            _logger.LogInformation(
                "Removed namespace CLSID {Clsid} from user hive {Sid}.", namespaceClsid, userSid);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to remove namespace CLSID {Clsid} for {Sid}.",
                namespaceClsid, userSid);
        }
    }

    private static void DeleteTree(RegistryKey parent, string subKey)
    {
        parent.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false);
    }
}
