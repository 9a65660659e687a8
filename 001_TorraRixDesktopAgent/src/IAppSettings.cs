/*
 * Read-only application settings: service, login and host URIs, debug flag, version string,
 * per-platform update URLs, and a CORS string array.
 */
namespace TorraRix.Desktop.Agent
{
    public interface IAppSettings
    {
        Uri ServiceUrl { get; }
        Uri LoginUrl { get; }
        Uri HostUrl { get; }
        bool IsDebug { get; }
        string AppVersion { get; }
        string WindowsUpdateUrl { get; }
        string MacUpdateUrl { get; }
        string MacUpdateUrlArm64 { get; }
        string MacUpdateUrlX64 { get; }
        string[] CORS { get; }
    }
}
