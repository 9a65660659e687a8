/*
 * Wraps a remote storage HTTP API for creating and deleting per-user storages and buckets, listing
 * a user's buckets and reading bucket usage. Each public method builds a request on a relative
 * path, adds the configured API key as the Authorization header, and sends it through one client
 * whose base address comes from the options. On a 422 reply the server's JSON message becomes the
 * exception text, and any other non-success status gives a fixed message. Every exception raised
 * inside a method, including those, is rethrown as a TorraRixValidationException wrapping the
 * original. The account summary is built by calling the list method, then the info method once per
 * bucket.
 */
using TorraRix.Cloud;
using TorraRix.Data;
using TorraRix.Error;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TorraRix.Services
{
	public class StorjService : ServiceBase, IStorjService
    {
        private static readonly Regex BucketNameRegex = new Regex("^(?!^(\\d{1,3}\\.){3}\\d{1,3}$)(^[a-z0-9]([a-z0-9\\-]*[a-z0-9])?(?:\\.[a-z0-9]([a-z0-9\\-]*[a-z0-9])?)*$)", RegexOptions.Compiled);

        private readonly IStorjOptions _options;
        /// <summary>
        /// Created once per service instance and reused by every request, so all paths resolve
        /// against the same base address.
        /// </summary>
        private readonly HttpClient _client;

        public StorjService(IConnectionStringProvider connection, IStorjOptions options, TorraRix.Security.IUserProvider user, ILoggerFactory loggerFactory) : base(connection, user, loggerFactory)
		{
            _options = options;
            _client = new HttpClient()
            {
                BaseAddress = options.BaseAddress
            };
        }

        public async Task<CreateStorageResponse> CreateStorageAsync(CreateStorageRequest request)
        {
            try
            {
                if (!IsValidBucketName(request.BucketTitle))
                {
                    // Thrown inside the try, so the catch below rewraps it and callers receive the
                    // generic message with this one as the inner exception.
                    throw new TorraRixValidationException("Invalid bucket name", "DEFAULT");
                }

                var requestMessage = new HttpRequestMessage(HttpMethod.Post, "/api/v1/Storages");
                // The key is sent as the raw header value, with no scheme prefix added.
                requestMessage.Headers.Add("Authorization", _options.ApiKey);

                // Omits null properties from the request body, so optional fields left unset are
                // not sent as JSON nulls.
                var options = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                };
                var jsonRequest = JsonSerializer.Serialize(request, options);
                requestMessage.Content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

                var response = await _client.SendAsync(requestMessage);

                // A 422 is checked before the general success test because only this status
                // carries a JSON body whose message is passed on to the caller.
                if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
                {
                    var answerContent = await response.Content.ReadAsStringAsync();

                    // Case-insensitive matching lets a lowercase "message" field in the reply fill
                    // the Message property.
                    var answer = JsonSerializer.Deserialize<ApiResponse>(answerContent,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        }
                    );

                    string errorMessage = "Failed to create storage";
                    // If the body deserializes to null, as with a literal null, the fixed fallback
                    // text is kept.
                    if (answer != null)
                    {
                        errorMessage = answer.Message;
                    }

                    throw new TorraRixValidationException(errorMessage, "DEFAULT");
                }

                // Any other non-2xx status, such as 401 or 500, ends here without reading the
                // body.
                if (!response.IsSuccessStatusCode)
                {
                    throw new TorraRixValidationException("Failed to create storage", "DEFAULT");
                }

                var jsonContent = await response.Content.ReadAsStringAsync();
                // Deserializing reuses the serializer options, which only affect writing, so
                // response property names must match the model's names in case.
                return JsonSerializer.Deserialize<CreateStorageResponse>(jsonContent, options);
            }
            catch (Exception ex)
            {
                // Catches everything, including network failures, JSON errors and the validation
                // exceptions thrown above, so callers always see this message at the top level.
                throw new TorraRixValidationException("Failed to create storage", ex, "DEFAULT");
            }
        }

        /// <summary>
        /// Removes the whole storage for a user, identified only by email in the query string; no
        /// body is sent.
        /// </summary>
        public async Task DeleteStorageAsync(string userEmail)
        {
            try
            {
                var encodedEmail = WebUtility.UrlEncode(userEmail);
                var requestMessage = new HttpRequestMessage(HttpMethod.Delete, $"/api/v1/Storages?userEmail={encodedEmail}");
                requestMessage.Headers.Add("Authorization", _options.ApiKey);

                var response = await _client.SendAsync(requestMessage);

                if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
                {
                    var answerContent = await response.Content.ReadAsStringAsync();

                    var answer = JsonSerializer.Deserialize<ApiResponse>(answerContent,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        }
                    );

                    string errorMessage = "Failed to delete storage";
                    if (answer != null)
                    {
                        errorMessage = answer.Message;
                    }

                    throw new TorraRixValidationException(errorMessage, "DEFAULT");
                }

                if (!response.IsSuccessStatusCode)
                {
                    throw new TorraRixValidationException("Failed to delete storage", "DEFAULT");
                }
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException("Failed to delete storage", ex, "DEFAULT");
            }
        }

        /// <summary>
        /// Same flow as storage creation but against the buckets path, and a success reply's body
        /// is ignored.
        /// </summary>
        public async Task CreateBucketAsync(CreateBucketRequest request)
        {
            try
            {
                // The name is checked locally so an invalid title fails before any network call is
                // made.
                if (!IsValidBucketName(request.BucketTitle))
                {
                    throw new TorraRixValidationException("Invalid bucket name", "DEFAULT");
                }

                var requestMessage = new HttpRequestMessage(HttpMethod.Post, "/api/v1/Buckets");
                requestMessage.Headers.Add("Authorization", _options.ApiKey);

                var options = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                };
                var jsonRequest = JsonSerializer.Serialize(request, options);
                requestMessage.Content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

                var response = await _client.SendAsync(requestMessage);

                if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
                {
                    var answerContent = await response.Content.ReadAsStringAsync();

                    var answer = JsonSerializer.Deserialize<ApiResponse>(answerContent,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        }
                    );

                    string errorMessage = "Failed to create bucket";
                    if (answer != null)
                    {
                        errorMessage = answer.Message;
                    }

                    throw new TorraRixValidationException(errorMessage, "DEFAULT");
                }

                if (!response.IsSuccessStatusCode)
                {
                    throw new TorraRixValidationException("Failed to create bucket", "DEFAULT");
                }
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException("Failed to create bucket", ex, "DEFAULT");
            }
        }

        public async Task DeleteBucketAsync(string userEmail, string bucketTitle)
        {
            try
            {
                var encodedEmail = WebUtility.UrlEncode(userEmail);
                // Both values are URL-encoded separately so a character in either one cannot split
                // or add query parameters.
                var requestMessage = new HttpRequestMessage(HttpMethod.Delete, $"/api/v1/Buckets?userEmail={encodedEmail}&bucketTitle={WebUtility.UrlEncode(bucketTitle)}");
                requestMessage.Headers.Add("Authorization", _options.ApiKey);

                var response = await _client.SendAsync(requestMessage);

                if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
                {
                    var answerContent = await response.Content.ReadAsStringAsync();

                    var answer = JsonSerializer.Deserialize<ApiResponse>(answerContent,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        }
                    );

                    string errorMessage = "Failed to delete bucket";
                    if (answer != null)
                    {
                        errorMessage = answer.Message;
                    }

                    throw new TorraRixValidationException(errorMessage, "DEFAULT");
                }

                if (!response.IsSuccessStatusCode)
                {
                    throw new TorraRixValidationException("Failed to delete bucket", "DEFAULT");
                }
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException("Failed to delete bucket", ex, "DEFAULT");
            }
        }

        /// <summary>
        /// Unlike the create and delete methods, a 422 gets no special handling here and yields the
        /// generic failure message.
        /// </summary>
        public async Task<List<ListBucketsResponse>> ListBucketsAsync(string userEmail)
        {
            try
            {
                var encodedEmail = WebUtility.UrlEncode(userEmail);
                var requestMessage = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/Buckets?userEmail={encodedEmail}");
                requestMessage.Headers.Add("Authorization", _options.ApiKey);

                var response = await _client.SendAsync(requestMessage);

                if (!response.IsSuccessStatusCode)
                {
                    throw new TorraRixValidationException("Failed to list buckets", "DEFAULT");
                }

                var jsonContent = await response.Content.ReadAsStringAsync();
                var options = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                };
                // Returns whatever list the JSON holds; an empty array gives an empty list.
                return JsonSerializer.Deserialize<List<ListBucketsResponse>>(jsonContent, options);
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException("Failed to list buckets", ex, "DEFAULT");
            }
        }

        /// <summary>
        /// Null and empty are rejected first so the length check and regex never see a null string.
        /// </summary>
        private static bool IsValidBucketName(string bucketName)
        {
            if (string.IsNullOrEmpty(bucketName))
            {
                return false;
            }

            // Bounds are inclusive: "abc" (3 characters) passes this check, "ab" does not, and 64
            // characters fail.
            if (bucketName.Length < 3 || bucketName.Length > 63)
            {
                return false;
            }

            return BucketNameRegex.IsMatch(bucketName);
        }

        /// <summary>
        /// Looks up one bucket's usage; the query parameter here is named bucketName, while
        /// deletion uses bucketTitle.
        /// </summary>
        public async Task<BucketInfoResponse> GetBucketInfoAsync(string userEmail, string bucketName)
        {
            try
            {
                var encodedEmail = WebUtility.UrlEncode(userEmail);
                var requestMessage = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/Buckets/Info?userEmail={encodedEmail}&bucketName={WebUtility.UrlEncode(bucketName)}");
                requestMessage.Headers.Add("Authorization", _options.ApiKey);

                var response = await _client.SendAsync(requestMessage);

                if (!response.IsSuccessStatusCode)
                {
                    throw new TorraRixValidationException("Failed to get bucket info", "DEFAULT");
                }

                var jsonContent = await response.Content.ReadAsStringAsync();
                var options = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                };
                return JsonSerializer.Deserialize<BucketInfoResponse>(jsonContent, options);
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException("Failed to get bucket info", ex, "DEFAULT");
            }
        }

        /// <summary>
        /// Aggregates usage across all of a user's buckets, making one list call plus one info call
        /// per bucket, sent one after another.
        /// </summary>
        public async Task<CloudInfoResponse> GetCloudAccountInfoAsync(string userEmail)
        {
            try
            {
                var bucketInfoList = new List<BucketInfoResponse>();
                decimal totalUsage = 0;
                long totalObjects = 0;

                // A failure here or in any per-bucket call arrives already wrapped, and is wrapped
                // once more by this method's catch.
                var buckets = await ListBucketsAsync(userEmail);
                foreach (var bucket in buckets)
                {
                    var bucketInfo = await GetBucketInfoAsync(userEmail, bucket.BucketTitle);
                    bucketInfoList.Add(bucketInfo);
                    // Running totals: buckets using 100 and 50 with 3 and 2 objects give a total
                    // used space of 150 and 5 objects; with no buckets both stay 0 and the list is
                    // empty.
                    totalUsage += bucketInfo.UsedSpaceSize;
                    totalObjects += bucketInfo.ObjectCount;
                }

                var cloudInfo = new CloudInfoResponse
                {
                    BucketsInfo = bucketInfoList,
                    TotalUsedSpaceSize = totalUsage,
                    TotalObjectCount = totalObjects
                };

                return cloudInfo;
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException("Failed to get cloud account info", ex, "DEFAULT");
            }
        }
	}
}
