/*
 * Wraps the desktop API endpoints for the caller's account log setting. Each method makes a single
 * call through SendAsync, inherited from HttpClientServiceBase, passing along the caller's token
 * and cancellation token. The class holds no state of its own between calls, so the methods can be
 * called in any order.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TorraRix.Entities;
using TorraRix.Servives;

namespace TorraRix.Desktop.Services.Backend
{
    public class AccountLogSettingService : HttpClientServiceBase, IAccountLogSettingService
    {
        public AccountLogSettingService(HttpClient client) : base(client)
        {

        }

        /// <summary>
        /// Setup sends the value with POST to its own endpoint, while Update sends the same kind of
        /// body with PUT to a different one. The nullable return type lets the reply come back
        /// empty.
        /// </summary>
        public async Task<AccountLogSetting?> SetupAccountLogSetting(string token, AccountLogSetting value, CancellationToken cancellationToken = default)
        {
            return await SendAsync<AccountLogSetting?>(HttpMethod.Post, "api/desktop/setup_accountlogsetting", value, token, cancellationToken);
        }

        public async Task<AccountLogSetting?> GetAccountLogSetting(string token, CancellationToken cancellationToken = default)
        {
            // A GET carries no body, so null is passed as the content.
            return await SendAsync<AccountLogSetting?>(HttpMethod.Get, "api/desktop/get_accountlogsetting", null, token, cancellationToken);
        }

        public async Task<AccountLogSetting?> UpdateAccountLogSetting(string token, AccountLogSetting value, CancellationToken cancellationToken = default)
        {
            return await SendAsync<AccountLogSetting?>(HttpMethod.Put, "api/desktop/update_accountlogsetting", value, token, cancellationToken);
        }

        public async Task DeleteAccountLogSetting(string token, CancellationToken cancellationToken = default)
        {
             // The non-generic SendAsync overload is used, so no reply value reaches the caller.
             await SendAsync(HttpMethod.Delete, "api/desktop/delete_accountlogsetting", null, token, cancellationToken);
        }
    }
}
