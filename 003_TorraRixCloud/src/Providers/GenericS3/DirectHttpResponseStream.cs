namespace TorraRix.Cloud.Providers.GenericS3;

/// <summary>
/// The body of a direct (signed) HTTP GET; disposing it releases the response and its client.
/// </summary>
internal class DirectHttpResponseStream : ResponseStreamWrapper
{
    public DirectHttpResponseStream(Stream stream, HttpResponseMessage response, HttpClient httpClient)
        : base(stream, response, httpClient)
    {
    }
}
