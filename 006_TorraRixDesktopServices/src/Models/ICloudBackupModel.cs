namespace TorraRix.Desktop.Services.Models;

/// <summary>
/// A folder backup: the cloud info of a local folder copied to the cloud; adds nothing to it.
/// </summary>
public interface ICloudBackupModel : ICloudInfo
{
}
