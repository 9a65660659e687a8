namespace BrandInstaller.Services.Interfaces;

/// <summary>
/// Adds or removes URI protocol handlers that point at the application executable.
/// </summary>
public interface IProtocolRegistrationService
{
    /// <summary>
    /// Registers a URI protocol handler.
    /// </summary>
    void Register(string protocolName, string applicationExePath, string description);

    /// <summary>
    /// Removes a URI protocol handler.
    /// </summary>
    void Unregister(string protocolName);
}
