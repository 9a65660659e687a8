/*
 * Supplies the AWS SDK with HTTP clients that all wrap the one handler given at construction, so
 * its settings apply to every request.
 */
using Amazon.Runtime;

namespace TorraRix.Cloud.Providers.GenericS3;

public class CustomHttpClientFactory : HttpClientFactory
{
    private readonly HttpClientHandler _httpClientHandler;

    public CustomHttpClientFactory(HttpClientHandler httpClientHandler)
    {
        _httpClientHandler = httpClientHandler;
    }

    public override HttpClient CreateHttpClient(IClientConfig clientConfig)
    {
        // The clientConfig argument is not consulted.
        return new HttpClient(_httpClientHandler);
    }
}
