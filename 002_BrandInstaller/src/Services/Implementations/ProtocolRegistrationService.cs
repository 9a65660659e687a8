/*
 * Registers and removes a custom URL scheme under HKEY_CLASSES_ROOT so that opening a link with
 * that scheme launches a given executable. Register rebuilds the scheme key from scratch and
 * writes the command line. Unregister deletes the same key tree, so both calls can be repeated
 * safely.
 */
using BrandInstaller.Configuration;
using BrandInstaller.Services.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace BrandInstaller.Services.Implementations;

public class ProtocolRegistrationService : IProtocolRegistrationService
{
    private readonly BrandConfig _config;
    private readonly ILogger<ProtocolRegistrationService> _logger;

    public ProtocolRegistrationService(BrandConfig config, ILogger<ProtocolRegistrationService> logger)
    {
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Any existing key for the scheme is deleted first, so values or subkeys from an earlier
    /// registration never survive. A failed key creation throws InvalidOperationException.
    /// </summary>
    public void Register(string protocolName, string applicationExePath, string description)
    {
        _logger.LogInformation("Registering protocol handler: {Protocol}", protocolName);

        // Traverse HKEY_CLASSES_ROOT
        using var rootKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default);

        // Delete old (no error if it doesn't exist)
        rootKey.DeleteSubKeyTree(protocolName, throwOnMissingSubKey: false);

        // Create HKCR\{Protocol}
        using var protocolKey = rootKey.CreateSubKey(protocolName, writable: true)
            ?? throw new InvalidOperationException($"Failed to create registry key: HKCR\\{protocolName}");

        protocolKey.SetValue("", description);
        // The empty "URL Protocol" value is what marks the key as a URL scheme rather than an
        // ordinary file class.
        protocolKey.SetValue("URL Protocol", "");

        // Create shell\open\command
        using var commandKey = protocolKey.CreateSubKey(@"shell\open\command", writable: true)
            ?? throw new InvalidOperationException($"Failed to create command subkey for protocol: {protocolName}");

        // Both parts are quoted so paths with spaces stay single arguments. With C:\Apps\My
        // App\app.exe the command becomes "C:\Apps\My App\app.exe" "%1", and Windows replaces %1
        // with the opened URL.
        commandKey.SetValue("", $"\"{applicationExePath}\" \"%1\"");

        _logger.LogInformation("Protocol handler registered: {Protocol} -> {ExePath}", protocolName, applicationExePath);
    }

    public void Unregister(string protocolName)
    {
        _logger.LogInformation("Unregistering protocol handler: {Protocol}", protocolName);

        using var rootKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default);
        // A missing key is not an error, so unregistering a scheme that was never registered only
        // logs.
        rootKey.DeleteSubKeyTree(protocolName, throwOnMissingSubKey: false);

        _logger.LogInformation("Protocol handler unregistered: {Protocol}", protocolName);
    }
}
