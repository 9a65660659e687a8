/*
 * Contract for one account log setting reached by token: create, read, update and delete it, where
 * create and update return the setting that results.
 */
using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Backend;

public interface IAccountLogSettingService
{
    Task<AccountLogSetting> SetupAccountLogSetting(string token, AccountLogSetting value, CancellationToken cancellationToken = default);
    Task<AccountLogSetting> GetAccountLogSetting(string token, CancellationToken cancellationToken = default);
    Task<AccountLogSetting> UpdateAccountLogSetting(string token, AccountLogSetting value, CancellationToken cancellationToken = default);
    Task DeleteAccountLogSetting(string token, CancellationToken cancellationToken = default);
}
