using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Servives;
using System.Net.Http;
using System.Net.Http.Json;

namespace TorraRix.Desktop.Agent.Services.Backend;

/// <summary>
/// Implementation of <see cref="IAuthenticationService"/>.
/// </summary>
/// <param name="client">The <see cref="HttpClient"/> instance to be used.</param>
public class AuthenticationService(HttpClient client) : HttpClientServiceBase(client), IAuthenticationService
{
    /// <summary>
    /// Logins to the TorraRix service.
    /// </summary>
    /// <param name="request">The request model.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The login response model.</returns>
    public async Task<LoginResponseModel> Login(LoginRequestModel request, CancellationToken cancellationToken = default)
    {
        // A new token is fetched on every call, so each sign-in step costs two round trips, and
        // the token is not cached or reused between steps.
        var token = await RequestToken(cancellationToken);
        // This writes into the caller's request object, so the token must be set before the post
        // below, where it is sent as part of the serialized body. A request object reused later
        // keeps this token until the next call overwrites it.
        request.RequestToken = token;
        return await PostAsync<LoginResponseModel>("/api/authentication/login", request, cancellationToken);
    }

    /// <summary>
    /// Logs out of the torrarix service.
    /// </summary>
    /// <param name="request">The request model.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Aynchronous task.</returns>
    public async Task Logout(LogoutRequestModel request, CancellationToken cancellationToken = default)
    {
        var token = await RequestToken(cancellationToken);
        request.RequestToken = token;
        await SendAsync(HttpMethod.Post, "/api/authentication/logout", request, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Handles the two-factor authentication response and returns the final login token.
    /// </summary>
    /// <param name="request">The request model.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The login response model.</returns>
    public async Task<LoginResponseModel> MfaRespond(MfaRequestModel request, CancellationToken cancellationToken = default)
    {
        // The two-factor answer gets its own fresh token rather than the one used for the login
        // step before it.
        var token = await RequestToken(cancellationToken);
        request.RequestToken = token;
        return await PostAsync<LoginResponseModel>("/api/authentication/mfa_respond", request, cancellationToken);
    }

    /// <summary>
    /// Forgot password endpoint.
    /// </summary>
    /// <param name="request">The request model.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Aynchronous task.</returns>
    public async Task ForgotPassword(ForgotPasswordRequestModel request, CancellationToken cancellationToken = default)
    {
        // Password reset follows the same order: fetch the token first, then send it with the
        // request.
        var token = await RequestToken(cancellationToken);
        request.RequestToken = token;
        await PostAsync("/api/authentication/forgot_password", request, cancellationToken);
    }

    /// <summary>
    /// Requests a request token to be used in the pre-login phase.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The request token.</returns>
    public async Task<string> RequestToken(CancellationToken cancellationToken)
    {
        // The endpoint is posted with no body, and the whole response body is read as plain text
        // and returned unchanged as the token.
        var response = await Client.PostAsync("/api/authentication/request_token", null, cancellationToken);
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }
}
