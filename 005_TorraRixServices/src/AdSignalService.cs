/*
 * Wraps a remote HTTP API for sessions, materials and material comparisons. Each material
 * operation first calls the private CreateSession, which posts the configured credentials and
 * returns a JWT. That JWT is then sent as a bearer token on the real request. Every call goes
 * through one HttpClient per service instance, rooted at the configured base address. JSON is
 * written and read with the SnakeCaseNamingPolicy naming policy and case-insensitive property
 * matching. Status codes other than each endpoint's success code are turned into a
 * TorraRixValidationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using TorraRix.Error;
using TorraRix.Data;
using TorraRix.Security;
using System.Threading.Tasks;
using System.Net;
using System.Text.Encodings.Web;


namespace TorraRix.Services;

public partial class AdSignalService : ServiceBase, IAdSignalService
{
    /// <summary>
    /// Supplies the base address for the client and the UserId and ApiToken that the private
    /// CreateSession posts on every material call.
    /// </summary>
    private readonly IAdSignalOptions _options;
    /// <summary>
    /// Created once in the constructor with BaseAddress set, so the relative paths such as
    /// "/api/v1/sessions" used by every method resolve against options.BaseAddress.
    /// </summary>
    private readonly HttpClient _client;

    public AdSignalService(IConnectionStringProvider connection, IAdSignalOptions options, IUserProvider user, ILoggerFactory loggerFactory) : base(connection, user, loggerFactory)
    {
        _options = options;
        _client = new HttpClient
        {
            BaseAddress = options.BaseAddress,
        };
    }

    /// <summary>
    /// Sends any supplied credentials as "user_id" and "api_token" request headers and sends no
    /// body, unlike the private overload, which puts them in a JSON body. A null userId or apiToken
    /// simply omits that header. A 400 response and any status other than 201 Created both throw;
    /// only 201 is deserialized.
    /// </summary>
    public async Task<CreateSessionResponse> CreateSession(int? userId, string apiToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/sessions");
        if(userId.HasValue)
        {
            request.Headers.Add("user_id", userId.Value.ToString());
        }

        if(apiToken != null)
        {
            request.Headers.Add("api_token", apiToken);
        }

        var response = await _client.SendAsync(request);

        if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            throw new TorraRixValidationException("Bad request. Your user_id and api_token combo were incorrect or deactivated");
        }

        if (response.StatusCode == System.Net.HttpStatusCode.Created)
        {
            // The naming policy and case-insensitive options here match those built in the private
            // CreateSession, so both overloads map the same response fields.
            return JsonSerializer.Deserialize<CreateSessionResponse>(await response.Content.ReadAsStringAsync(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = new SnakeCaseNamingPolicy() });
        }

        throw new TorraRixValidationException($"Unexpected response code {response.StatusCode}");
    }

    /// <summary>
    /// Opens a fresh session on every call, so each material creation costs two HTTP round trips.
    /// Success is 201 Created; 401 and 422 get their own messages before being rewrapped by the
    /// catch below.
    /// </summary>
    public async Task<CreateMaterialResponse> CreateMaterial(CreateMaterialRequest materialRequest)
    {
        try
        {
            var session = await CreateSession();

    // UnsafeRelaxedJsonEscaping leaves characters such as non-ASCII letters and HTML-sensitive
    // symbols unescaped in the serialized body. The same options are reused to read the response.
    var jsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = new SnakeCaseNamingPolicy(),
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

            var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/materials");
            request.Headers.Add("Authorization", $"Bearer {session.Jwt}");
            request.Headers.Add("Accept", "application/json");

            // Wrapping the caller's request in SendMaterialRequest nests the material fields under
            // a single Material property, whose JSON name comes from the naming policy.
            string requestContent = JsonSerializer.Serialize(new SendMaterialRequest{ Material = materialRequest}, jsonOptions);
            request.Content = new StringContent(requestContent,
                                                Encoding.UTF8,
                                                "application/json");

            var response = await _client.SendAsync(request);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new TorraRixValidationException("Unauthorized. Do you have a valid JWT from the sessions API?");
            }

            if(response.StatusCode == HttpStatusCode.UnprocessableEntity)
            {
                string content = await response.Content.ReadAsStringAsync();
                // The raw 422 response body is appended so callers can see the server's validation
                // failures.
                throw new TorraRixValidationException("Unprocessable Entity. Validation failures. " + content);
            }
            if (response.StatusCode == HttpStatusCode.Created)
            {
                return JsonSerializer.Deserialize<CreateMaterialResponse>(await response.Content.ReadAsStringAsync(), jsonOptions);
            }

            throw new TorraRixValidationException($"Unexpected response code {response.StatusCode}");
        }
        catch(Exception ex)
        {
            // Every exception raised in the try block, including the validation exceptions thrown
            // above and network or JSON failures, reaches callers as an TorraRixValidationException
            // whose message is "Unexpected response code " followed by the inner message.
            throw new TorraRixValidationException("Unexpected response code " + ex.Message);
        }

    }

    /// <summary>
    /// Builds the path from the id, so a missing material surfaces as a 404 whose exception message
    /// includes the requested path. Only 200 OK is deserialized.
    /// </summary>
    public async Task<Material> GetMaterialById(int id)
    {
        var session = await CreateSession();

        string url = $"/api/v1/materials/{id}";
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("Authorization", $"Bearer {session.Jwt}");
        request.Headers.Add("Accept", "application/json");
        var response = await _client.SendAsync(request);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new TorraRixValidationException("Unauthorized. Do you have a valid JWT from the sessions API?");
        }

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new TorraRixValidationException($"Resource not found: {url}");
        }

        if (response.StatusCode == HttpStatusCode.OK)
        {

            string content = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<Material>(content,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = new SnakeCaseNamingPolicy() });
        }

        throw new TorraRixValidationException($"Unexpected response code {response.StatusCode}");
    }

    /// <summary>
    /// Appends an optional page number and the dictionary entries as query parameters. For example,
    /// page 2 with query {"q": "a b"} yields "/api/v1/materials?page=2&amp;q=a%20b".
    /// </summary>
    public async Task<List<Material>> GetMaterials(int? page, Dictionary<string, string> query)
    {
        var session = await CreateSession();


    string url = $"/api/v1/materials";

    var jsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = new SnakeCaseNamingPolicy()
    };

        if (page.HasValue || query != null)
        {
            var queryParts = new List<string>();
            if (page.HasValue)
            {
                queryParts.Add($"page={page.Value}");
            }
            if (query != null)
            {
                foreach (var kvp in query)
                {
                    // Only values are escaped; keys go into the URL as given. An empty, non-null
                    // dictionary with no page still appends a bare "?".
                    queryParts.Add($"{kvp.Key}={Uri.EscapeDataString(kvp.Value)}");
                }
            }
            url += "?" + string.Join("&", queryParts);
        }
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("Authorization", $"Bearer {session.Jwt}");
        request.Headers.Add("Accept", "application/json");
        var response = await _client.SendAsync(request);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new TorraRixValidationException("Unauthorized. Do you have a valid JWT from the sessions API?");
        }

        if (response.StatusCode == HttpStatusCode.OK)
        {

            string content = await response.Content.ReadAsStringAsync();
            // The response is a wrapper object, and only its Materials list is returned to the
            // caller.
            var getMaterialsResponse = JsonSerializer.Deserialize<GetMaterialsResponse>(content, jsonOptions);
            return getMaterialsResponse.Materials;
        }

        throw new TorraRixValidationException($"Unexpected response code {response.StatusCode}");
    }

    /// <summary>
    /// Posts the ids and treats 201 Created as success. A 422 error includes the server's
    /// validation message text.
    /// </summary>
    public async Task<CompareMaterialsResponse> CompareMaterials(List<int> materialIds)
    {
        var session = await CreateSession();


    string url = $"/api/v1/compare_materials";

    var jsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = new SnakeCaseNamingPolicy()
    };

        // This serialization passes no jsonOptions, so the anonymous property name is written
        // exactly as spelled, giving a body like {"material_ids":[1,2]}.
        string requestContent = JsonSerializer.Serialize(new { material_ids = materialIds });
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(requestContent, Encoding.UTF8, "application/json")
        };
        request.Headers.Add("Authorization", $"Bearer {session.Jwt}");
        request.Headers.Add("Accept", "application/json");
        var response = await _client.SendAsync(request);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new TorraRixValidationException("Unauthorized. Do you have a valid JWT from the sessions API?");
        }

        if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
        {
            string content = await response.Content.ReadAsStringAsync();
            throw new TorraRixValidationException("Unprocessable Entity. Validation failures listed. " + content);
        }

        if (response.StatusCode == HttpStatusCode.Created)
        {
            string content = await response.Content.ReadAsStringAsync();
            var comparisonResult = JsonSerializer.Deserialize<ComparisonResult>(content, jsonOptions);
            // The deserialized wrapper is unpacked, and only its ComparisonResults property is
            // returned.
            return comparisonResult.ComparisonResults;
        }

        throw new TorraRixValidationException($"Unexpected response code {response.StatusCode}");
    }

    /// <summary>
    /// Posts the configured UserId and ApiToken as a JSON body and returns the session whose Jwt
    /// the material methods put in their Authorization header. 400 means the credential pair was
    /// rejected. Any non-201 status throws, so callers never get a null session from a failed
    /// status.
    /// </summary>
    private async Task<CreateSessionResponse> CreateSession()
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/sessions");

    var jsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = new SnakeCaseNamingPolicy()
    };

        var payload = new SessionPayload();
        payload.UserId = _options.UserId;
        payload.ApiToken = _options.ApiToken;
        // The naming policy decides the JSON field names for UserId and ApiToken in the posted
        // body.
        string jsonString = JsonSerializer.Serialize(payload, jsonOptions);
        request.Content = new StringContent(jsonString,
                                            Encoding.UTF8,
                                            "application/json");

        var response = await _client.SendAsync(request);

        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            throw new TorraRixValidationException("Bad request. Your user_id and api_token combo were incorrect or deactivated");
        }

        if (response.StatusCode == HttpStatusCode.Created)
        {
            return JsonSerializer.Deserialize<CreateSessionResponse>(await response.Content.ReadAsStringAsync(), jsonOptions);
        }

        throw new TorraRixValidationException($"Unexpected response code {response.StatusCode}");
    }

}
