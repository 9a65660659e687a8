/*
 * Holds the agent's configuration as plain settable properties behind IAppSettings, with no
 * validation or defaults; HostUrl is the only property declared nullable.
 */
using TorraRix.Desktop;

using System;
namespace TorraRix.Desktop.Agent;

class AppSettings : IAppSettings
{
    public Uri ServiceUrl { get; set; }
    public Uri LoginUrl { get; set; }
    public Uri? HostUrl { get; set; }
    public bool IsDebug { get; set; }
    public string AppVersion { get; set; }
    public string WindowsUpdateUrl { get; set; }
    public string MacUpdateUrl { get; set; }

    public string MacUpdateUrlArm64 { get; set; }

    public string MacUpdateUrlX64 { get; set; }

    public string[] CORS { get; set; }
}
