/*
 * Wraps an injected HttpClient so that derived services can send JSON bodies and read typed
 * replies. Each public call builds its request and sends it through Client. It then passes the
 * response to ValidateMessage, which throws for any status other than 200 or 204. Only after that
 * does Convert read the body. ValidateMessage and Convert are both virtual, so a derived service
 * can change error mapping or body parsing in one place.
 */
using TorraRix.Error;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TorraRix.Servives
{
    public abstract class HttpClientServiceBase
    {
        /// <summary>
        /// The client is stored as given and is not disposed by this class, so its base address and
        /// lifetime belong to whoever supplies it.
        /// </summary>
        public HttpClientServiceBase(HttpClient client)
        {
            Client = client;
        }

        public HttpClient Client { get; }

        /// <summary>
        /// Posts the request and waits only for the status check; the reply body is never read.
        /// </summary>
        public async Task PostAsync(string path, object request, CancellationToken cancellationToken = default)
        {
            var content = JsonContent.Create(request);
            var message = await Client.PostAsync(path, content, cancellationToken);
            await ValidateMessage(message);
        }

        public async Task<TResponse> PostAsync<TResponse>(string path, object request, CancellationToken cancellationToken = default)
        {
            // A null request sends the post with no body instead of serialising null into JSON.
            var content = request == null ? default : JsonContent.Create(request);
            var message = await Client.PostAsync(path, content, cancellationToken);
            await ValidateMessage(message);            
            // Convert runs only after validation, so a failed status never reaches the
            // deserialiser.
            return await Convert<TResponse>(message);
        }

        /// <summary>
        /// Builds its own request message so a per-call bearer token can be attached without
        /// touching the shared client's default headers.
        /// </summary>
        public async Task<TResponse> SendAsync<TResponse>(HttpMethod httpMethod, string url, object value, string token = null, CancellationToken cancellationToken = default)
        {
            var httpMessage = new HttpRequestMessage(httpMethod, url);
            // The Authorization header is set even when token is null.
            httpMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token); // with bearer JWT token included              
            httpMessage.Content = value == null ? default : JsonContent.Create(value);
            var message = await Client.SendAsync(httpMessage, cancellationToken);
            await ValidateMessage(message);
            // A 204 reply returns default(TResponse), which is null for a class type, without
            // reading an empty body.
            if (message.StatusCode == HttpStatusCode.NoContent) return default;
            return await Convert<TResponse>(message);
        }

        /// <summary>
        /// Same request building as the generic overload, but the reply body is ignored after the
        /// status check.
        /// </summary>
        public async Task SendAsync(HttpMethod httpMethod, string url, object value, string token = null, CancellationToken cancellationToken = default)
        {
            var httpMessage = new HttpRequestMessage(httpMethod, url);
            httpMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token); // with bearer JWT token included              
            httpMessage.Content = value == null ? default : JsonContent.Create(value);
            var message = await Client.SendAsync(httpMessage, cancellationToken);
            await ValidateMessage(message);
        }
        protected virtual async Task<TResponse> Convert<TResponse>(HttpResponseMessage message)
        {
            // A string result is the raw body, cast through object because the compiler cannot
            // convert string to TResponse directly. Anything else is parsed as JSON with
            // case-insensitive names, so a body {"userId":5} fills a property named UserId.
            return typeof(TResponse) == typeof(string) ? (TResponse)(object)(await message.Content.ReadAsStringAsync())
                  : await message.Content.ReadFromJsonAsync<TResponse>(new JsonSerializerOptions() { PropertyNameCaseInsensitive = true });

        }
        /// <summary>
        /// Only 200 and 204 pass; every other status becomes an TorraRixValidationException with a
        /// code such as "AUTH" or "INTERNAL_ERROR".
        /// </summary>
        protected virtual async Task ValidateMessage(HttpResponseMessage message)
        {
            string errorMessage = null;
            ValidationProblemDetails problem = null;
            // Each error case throws, so nothing after the switch runs unless the status was 200
            // or 204.
            switch (message.StatusCode)
            {
                // For 401 the body is ignored and a fixed credentials message is used with code
                // AUTH.
                case HttpStatusCode.Unauthorized: throw new TorraRixValidationException("Your credentials are not correct. Please try again or reset password.", "AUTH");
                case HttpStatusCode.BadRequest:
                    // The raw 400 body text becomes the exception message unchanged.
                    errorMessage = await message.Content.ReadAsStringAsync();
                    throw new TorraRixValidationException(errorMessage, "INTERNAL_ERROR");
                case (HttpStatusCode)StatusCodes.Status499ClientClosedRequest:
                    problem = await message.Content.ReadFromJsonAsync<ValidationProblemDetails>(new JsonSerializerOptions() { PropertyNameCaseInsensitive = true });
                    // Flattens the errors of every field and keeps the first message. With no
                    // problem body or no errors, the fallback text and INTERNAL_ERROR are used;
                    // the problem Type, when present, replaces the code.
                    errorMessage = problem?.Errors?.SelectMany(t => t.Value).FirstOrDefault();
                    throw new TorraRixValidationException(errorMessage ?? "Unknown error!", problem?.Type ?? "INTERNAL_ERROR");
                case HttpStatusCode.InternalServerError: throw new TorraRixValidationException("Server error!", "INTERNAL_ERROR");
                case HttpStatusCode.OK:
                case HttpStatusCode.NoContent: break;
                default: throw new TorraRixValidationException($"Unexpected response {(int)message.StatusCode} {message.ReasonPhrase} from {message.RequestMessage?.RequestUri?.GetLeftPart(UriPartial.Path)}", "INTERNAL_ERROR");
            }
        }

    }
}
