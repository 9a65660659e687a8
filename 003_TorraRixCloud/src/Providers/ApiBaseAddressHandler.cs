using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TorraRix.Cloud.Providers
{
    /// <summary>
    /// Sends requests for the given API hosts to the base address named by an environment setting
    /// (for example a local stand-in); without the setting requests go out unchanged.
    /// </summary>
    internal sealed class ApiBaseAddressHandler : DelegatingHandler
    {
        private readonly Uri _baseAddress;
        private readonly string[] _hosts;

        public ApiBaseAddressHandler(string setting, params string[] hosts) : base(new HttpClientHandler())
        {
            var value = Environment.GetEnvironmentVariable(setting);
            _baseAddress = string.IsNullOrEmpty(value) ? null : new Uri(value.TrimEnd('/') + "/");
            _hosts = hosts;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (_baseAddress != null && request.RequestUri is { IsAbsoluteUri: true } uri && _hosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
                request.RequestUri = new Uri(_baseAddress, uri.PathAndQuery.TrimStart('/'));
            return base.SendAsync(request, cancellationToken);
        }
    }
}
