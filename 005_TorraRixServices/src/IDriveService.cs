using Amazon.S3;
using Amazon.S3.Model;
using TorraRix.Data;
using TorraRix.Error;
using TorraRix.Security;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorraRix.Services
{
    public partial class IDriveService : ServiceBase, IIDriveService
    {
        /// <summary>
        /// Supplies BaseAddress, read once in the constructor, and ApiKey, which every reseller
        /// request sends as its "token" header.
        /// </summary>
        private readonly IIDriveOptions _options;
        /// <summary>
        /// Shared by all reseller calls, which pass relative paths such as
        /// "/api/reseller/v1/regions" that resolve against BaseAddress. The S3 methods do not use
        /// it.
        /// </summary>
        private readonly HttpClient _client;

        /// <summary>
        /// Connection, user and logger factory go only to ServiceBase; this class keeps just the
        /// options and an HttpClient built from their BaseAddress.
        /// </summary>
        public IDriveService(IConnectionStringProvider connection,
            IIDriveOptions options, IUserProvider user, ILoggerFactory loggerFactory)
            : base(connection, user, loggerFactory)
        {
            _options = options;
            _client = new HttpClient
            {
                BaseAddress = options.BaseAddress
            };
        }

        // Static regex for bucket name validation (performance optimization)
        private static readonly Regex BucketNameRegex = new(
            @"^(?!^(\d{1,3}\.){3}\d{1,3}$)(^[a-z0-9]([a-z0-9\-]*[a-z0-9])?(?:\.[a-z0-9]([a-z0-9\-]*[a-z0-9])?)*$)",
            RegexOptions.Compiled
        );

        private static bool IsValidBucketName(string bucketName)
        {
            // Null or empty returns false before any length or regex work, so the Length check
            // below never sees null.
            if (string.IsNullOrEmpty(bucketName))
            {
                return false;
            }

            // The regex sets no length limit, so length is checked here. "ab" (2 characters) and a
            // 64-character name both stop here.
            if (bucketName.Length < 3 || bucketName.Length > 63)
            {
                return false;
            }

            // The negative lookahead in the pattern rejects four dot-separated groups of 1 to 3
            // digits. The rest of the pattern enforces the label shape described above.
            return BucketNameRegex.IsMatch(bucketName);
        }

        /// <summary>
        /// Lists the regions the reseller API offers. Any failure, including a non-success status
        /// or bad JSON, is rethrown as TorraRixValidationException carrying the original message.
        /// </summary>
        public async Task<List<IDriveRegionRes>> GetRegionsAsync()
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "/api/reseller/v1/regions");
                // Each reseller request carries its own token header rather than a default header
                // on the shared client.
                request.Headers.Add("token", _options.ApiKey);

                var response = await _client.SendAsync(request);
                // A non-success status throws HttpRequestException here. The catch below turns it
                // into the validation exception.
                response.EnsureSuccessStatusCode();

                var jsonString = await response.Content.ReadAsStringAsync();

                // WhenWritingNull only affects serialization. For this read-only deserialize it
                // changes nothing about how the body is parsed.
                var options = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };

                var result = JsonSerializer.Deserialize<IDriveRegions>(jsonString, options);
                // A body of JSON null leaves result null, so this line throws
                // NullReferenceException, which the catch rewraps like any other failure.
                return result.Regions;
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException(ex.Message ?? "", ex);
            }
        }

        /// <summary>
        /// Provisions a bucket for a user in one region and returns the access key, secret and
        /// endpoint needed to use it. CreateStorageAsync is the only caller here of
        /// CreateUserAsync, ListUserRegions, EnableUserRegions and AddAccessKeyAsync. Order
        /// matters: a storage domain must exist before a key can be created for it, and the key
        /// must exist before the bucket can be created with it.
        /// </summary>
        public async Task<CreateStorageResponse> CreateStorageAsync(CreateIDriveStorageRequest request)
        {
            try
            {
                // Filled by exactly one of two paths: the UserDomain of a region the user already
                // has, or the StorageDomain returned when the region is newly enabled.
                string storageDomain = "";

                // This throw sits inside the try, so callers see "Failed to create storage" with
                // "Invalid bucket name" as the inner exception.
                if (!IsValidBucketName(request.BucketTitle))
                {
                    throw new TorraRixValidationException("Invalid bucket name");
                }

                // CreateUserAsync either returns a created user, returns UserCreated=false with
                // code "email_already_in_use", or throws. Any throw here ends the whole operation.
                CreateIDriveUserResponse userResponse = await CreateUserAsync(request);

                bool isRegionExist = false;
                // Only the existing-email case looks for a region to reuse. A newly created user
                // goes straight to enabling the region.
                if (!userResponse.UserCreated && userResponse.Error.Code == "email_already_in_use")
                {
                    var existingRegions = await ListUserRegions(request.UserEmail);
                    var regions = await GetRegionsAsync();
                    // The caller's RegionName is matched against each region's RegionKey. The
                    // account's own regions are then compared by RegionName, so this lookup
                    // converts the key into that name. An unmatched key leaves requestedRegion
                    // null, which throws on the next line and surfaces as the wrapped "Failed to
                    // create storage".
                    var requestedRegion = regions.FirstOrDefault(r => r.RegionKey == request.RegionName);

                    if (existingRegions.Regions.Any(r => r.Region == requestedRegion.RegionName))
                    {
                        // Reuses the domain of the region the user already has, so no region is
                        // enabled and no pause is taken.
                        storageDomain = existingRegions.Regions.FirstOrDefault(r => r.Region == requestedRegion.RegionName).UserDomain;
                        isRegionExist = true;
                    }
                }

                if (!isRegionExist)
                {
                    // EnableUserRegions sends request.RegionName unchanged as the Region field,
                    // without the RegionKey lookup used above.
                    IDriveEnableUserRegionResponse enableUserResponse = await EnableUserRegions(request);
                    // IsStorageAdded is nullable. False throws the message below. Null makes
                    // .Value throw InvalidOperationException. Both end in the outer wrapper.
                    if (!enableUserResponse.IsStorageAdded.Value)
                    {
                        throw new TorraRixValidationException("Unable to assign region to user");
                    }
                    storageDomain = enableUserResponse.StorageDomain;
                    // A fixed 5000 ms pause taken only after a region is newly enabled. The reuse
                    // path skips it.
                    await Task.Delay(5000);
                }

                // Tracing failures through the loop: attempt 1 fails, then waits 2000 ms
                // (retryCount 1); attempt 2 fails, then waits 4000 ms (retryCount 2); attempt 3
                // fails, then waits 8000 ms (retryCount 3) and throws. At most three attempts run,
                // and success on any attempt leaves the loop through break.
                CreateIDriveAddAccessKeyResponse addAccessKeyResponse = null;
                int retryCount = 0;
                int waitTime = 2000;

                for (int i = 0; i < 4; i++)
                {
                    try
                    {
                        addAccessKeyResponse = await AddAccessKeyAsync(request, storageDomain);
                        break;
                    }
                    catch (Exception ex)
                    {
                        await Task.Delay(waitTime);
                        waitTime *= 2;
                        retryCount++;
                        if (retryCount == 3)
                        {
                            throw new TorraRixValidationException("Failed to add access key", ex);
                        }
                    }
                }

                // The endpoint is always https plus the bare storage domain. It becomes both the
                // S3 ServiceUrl for bucket creation and the Endpoint returned to the caller.
                string serviceUrl = $"https://{storageDomain}";

                // The bucket is created with the freshly issued access key and secret, not the
                // reseller token. ObjectLockEnabled is not set here, so CreateBucketAsync receives
                // whatever the type defaults to.
                CreateIDriveBucketRequest driveRequest = new CreateIDriveBucketRequest
                {
                    BucketName = request.BucketTitle,
                    AccessKeyID = addAccessKeyResponse.Data.AccessKey,
                    ServiceUrl = serviceUrl,
                    SecretKey = addAccessKeyResponse.Data.SecretKey
                };

                await CreateBucketAsync(driveRequest);

                // The same key pair used to create the bucket is handed back, so the caller can
                // reach the new bucket at Endpoint.
                return new CreateStorageResponse
                {
                    AccessKey = addAccessKeyResponse.Data.AccessKey,
                    Endpoint = serviceUrl,
                    SecretKey = addAccessKeyResponse.Data.SecretKey
                };
            }
            catch (Exception ex)
            {
                // Every failure, including validation and retry exhaustion, is reported as this
                // one message. The specific cause survives only as the inner exception.
                throw new TorraRixValidationException("Failed to create storage", ex);
            }
        }

        /// <summary>
        /// Sends the caller's request as JSON, with null properties omitted, to the usage_stats
        /// endpoint and returns the parsed body. Any failure, including a non-success status,
        /// becomes "Failed to get storage usage".
        /// </summary>
        public async Task<IDriveUsage> GetStorageUsage(IDriveStorageUsageRequest request)
        {
            try
            {
                var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/reseller/v1/usage_stats");
                httpRequest.Headers.Add("token", _options.ApiKey);

                var options = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };
                var jsonRequest = JsonSerializer.Serialize(request, options);
                httpRequest.Content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

                var response = await _client.SendAsync(httpRequest);
                response.EnsureSuccessStatusCode();

                var jsonString = await response.Content.ReadAsStringAsync();

                return JsonSerializer.Deserialize<IDriveUsage>(jsonString, options);
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException("Failed to get storage usage", ex);
            }
        }

        /// <summary>
        /// Registers the user through the reseller API. "email_already_in_use" is the one error
        /// converted into a normal return value, so CreateStorageAsync can continue with the
        /// existing account.
        /// </summary>
        private async Task<CreateIDriveUserResponse> CreateUserAsync(CreateIDriveStorageRequest request)
        {
            try
            {
                // Every new user is sent this fixed Quota value. Nothing from the caller's request
                // changes it.
                long quota = 1024;
                // The password is sent as Base64 of its UTF-8 bytes; for example, "abc" becomes
                // "YWJj". A null DefaultPassword throws inside GetBytes and is rewrapped by the
                // catch.
                string encodedPassword = Convert.ToBase64String(Encoding.UTF8.GetBytes(request.DefaultPassword));
                // The first name is reduced to ASCII letters and digits and capped at 64
                // characters before sending (see CleanFirstName).
                string firstName = CleanFirstName(request.FirstName);
                var createUserRequest = new CreateIDriveUserRequesst
                {
                    Email = request.UserEmail,
                    Password = encodedPassword,
                    FirstName = firstName,
                    Quota = quota,
                    EmailNotification = false,
                };

                var httpRequest = new HttpRequestMessage(HttpMethod.Put, "/api/reseller/v1/create_user");
                httpRequest.Headers.Add("token", _options.ApiKey);

                var options = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };
                var jsonRequest = JsonSerializer.Serialize(createUserRequest, options);


                httpRequest.Content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

                var response = await _client.SendAsync(httpRequest);

                // A 403 body is inspected for the error code before the status check. Other codes
                // on a 403 fall through to EnsureSuccessStatusCode, which throws.
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    var errorString = await response.Content.ReadAsStringAsync();

                    var root = JsonSerializer.Deserialize<IDriveRootError>(errorString, options);

                    if (root.Error.Code == "email_already_in_use")
                    {
                        // This synthetic response is what CreateStorageAsync keys on:
                        // UserCreated=false together with Error.Code "email_already_in_use".
                        return new CreateIDriveUserResponse
                        {
                            UserCreated = false,
                            Error = new IDriveAPIError { Code = "email_already_in_use", Message = "Email already in use" }
                        };
                    }
                }

                response.EnsureSuccessStatusCode();

                var jsonString = await response.Content.ReadAsStringAsync();

                var result = JsonSerializer.Deserialize<CreateIDriveUserResponse>(jsonString, options)!;
                // A success status can still carry an Error object. That case is treated as
                // failure, using the API's own message.
                if (result.Error != null)
                {
                    throw new TorraRixValidationException(result.Error.Message);
                }

                return result;
            }
            catch (Exception ex)
            {
                // The original message is kept as this exception's message. An exception already
                // thrown above is therefore wrapped in a second TorraRixValidationException with
                // the same text.
                throw new TorraRixValidationException(ex.Message ?? "", ex);
            }
        }

        /// <summary>
        /// Enables the requested region for the user's email. On success the result carries
        /// IsStorageAdded and the StorageDomain that CreateStorageAsync uses as its endpoint host.
        /// </summary>
        private async Task<IDriveEnableUserRegionResponse> EnableUserRegions(CreateIDriveStorageRequest request)
        {
            var enableUsrRequest = new IDriveEnableUserRegionsRequest
            {
                Email = request.UserEmail,
                Region = request.RegionName
            };

            try
            {
                var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/reseller/v1/enable_user_region");
                httpRequest.Headers.Add("token", _options.ApiKey);

                var options = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };
                var jsonRequest = JsonSerializer.Serialize(enableUsrRequest, options);


                httpRequest.Content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

                var response = await _client.SendAsync(httpRequest);
                response.EnsureSuccessStatusCode();

                var jsonString = await response.Content.ReadAsStringAsync();

                var result = JsonSerializer.Deserialize<IDriveEnableUserRegionResponse>(jsonString, options);

                // As with user creation, an Error object in a success response counts as a
                // failure.
                if (result.Error != null)
                {
                    throw new TorraRixValidationException(result.Error.Message);
                }

                return result;
            }
            catch (Exception ex)
            {
                // All failures, including the inner API message, become "Failed to enable region"
                // with the cause kept as the inner exception.
                throw new TorraRixValidationException("Failed to enable region", ex);
            }
        }

        /// <summary>
        /// Returns the regions already enabled for an email. CreateStorageAsync reads each entry's
        /// Region name and UserDomain from the result to decide whether to reuse a region.
        /// </summary>
        private async Task<IDriveListUserRegionResponse> ListUserRegions(string email)
        {
            var enableUsrRequest = new IDriveListUserRegionsRequest
            {
                Email = email
            };

            try
            {
                var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/reseller/v1/list_user_regions");
                httpRequest.Headers.Add("token", _options.ApiKey);

                var options = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };
                var jsonRequest = JsonSerializer.Serialize(enableUsrRequest, options);


                httpRequest.Content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

                var response = await _client.SendAsync(httpRequest);
                response.EnsureSuccessStatusCode();

                var jsonString = await response.Content.ReadAsStringAsync();

                var result = JsonSerializer.Deserialize<IDriveListUserRegionResponse>(jsonString, options);

                if (result.Error != null)
                {
                    throw new TorraRixValidationException(result.Error.Message);
                }

                return result;
            }
            catch (Exception ex)
            {
                // This wrapper carries the same "Failed to create storage" text as
                // CreateStorageAsync's outer catch, so only the inner exception tells them apart.
                throw new TorraRixValidationException("Failed to create storage", ex);
            }
        }

        /// <summary>
        /// Posts the email and storage domain to list_access_keys and returns the parsed list.
        /// </summary>
        private async Task<IDriveListUserRegionAccessResponse> ListUserRegionAccess(CreateStorageRequest request, string StorageDomain)
        {
            IDriveListUserRegionAccessRequest driveRequest = new IDriveListUserRegionAccessRequest
            {
                Email = request.UserEmail,
                StorageDomain = StorageDomain
            };

            try
            {
                var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/reseller/v1/list_access_keys");
                httpRequest.Headers.Add("token", _options.ApiKey);

                var options = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };
                var jsonRequest = JsonSerializer.Serialize(driveRequest, options);


                httpRequest.Content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

                // No status check is made here. Any body is parsed, and only a non-null Error
                // field, or unparsable JSON, raises an exception.
                var response = await _client.SendAsync(httpRequest);

                var jsonString = await response.Content.ReadAsStringAsync();

                var result = JsonSerializer.Deserialize<IDriveListUserRegionAccessResponse>(jsonString, options);

                if (result.Error != null)
                {
                    throw new TorraRixValidationException(result.Error.Message);
                }

                return result;
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException("Failed to create storage", ex);
            }
        }

        /// <summary>
        /// Creates an access key scoped to one storage domain for the user. CreateStorageAsync
        /// calls it inside its retry loop, and the returned Data.AccessKey and Data.SecretKey are
        /// used to create the bucket.
        /// </summary>
        private async Task<CreateIDriveAddAccessKeyResponse> AddAccessKeyAsync(CreateIDriveStorageRequest request, string StorageDomain)
        {
            // The key name joins the bucket title and email with an underscore; for example,
            // bucket "photos" yields "photos_" followed by the email. Permission is sent as the
            // fixed value 2. Buckets is null, so WhenWritingNull leaves it out of the JSON
            // entirely.
            CreateIDriveAccessKeyRequest driveRequest = new CreateIDriveAccessKeyRequest
            {
                Email = request.UserEmail,
                Name = request.BucketTitle + "_" + request.UserEmail,
                Permission = 2,
                StorageDN = StorageDomain,
                Buckets = null
            };
            try
            {
                var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/reseller/v1/create_access_key");
                httpRequest.Headers.Add("token", _options.ApiKey);

                var options = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };
                var jsonRequest = JsonSerializer.Serialize(driveRequest, options);


                httpRequest.Content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

                var response = await _client.SendAsync(httpRequest);
                // Here, unlike CreateAccessKeyAsync, a non-success status throws. The retry loop
                // in CreateStorageAsync therefore sees HTTP errors as well as API errors.
                response.EnsureSuccessStatusCode();

                var jsonString = await response.Content.ReadAsStringAsync();

                var finalResponse = JsonSerializer.Deserialize<CreateIDriveAddAccessKeyResponse>(jsonString, options);
                if (finalResponse.Error != null)
                {
                    throw new TorraRixValidationException(finalResponse.Error.Message);
                }

                return finalResponse;
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException("Failed to create Access key", ex);
            }
        }

        /// <summary>
        /// Sends a caller-built access-key request to the same endpoint as AddAccessKeyAsync. No
        /// status check is made: success depends only on the parsed body having no Error.
        /// </summary>
        public async Task<CreateIDriveAddAccessKeyResponse> CreateAccessKeyAsync(CreateIDriveAccessKeyRequest request)
        {
            try
            {
                var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/reseller/v1/create_access_key");
                httpRequest.Headers.Add("token", _options.ApiKey);

                var options = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };
                var jsonRequest = JsonSerializer.Serialize(request, options);


                httpRequest.Content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

                var response = await _client.SendAsync(httpRequest);

                var jsonString = await response.Content.ReadAsStringAsync();

                var finalResponse = JsonSerializer.Deserialize<CreateIDriveAddAccessKeyResponse>(jsonString, options);
                if (finalResponse.Error != null)
                {
                    throw new TorraRixValidationException(finalResponse.Error.Message);
                }

                return finalResponse;
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException("Failed to create Access key", ex);
            }
        }

        /// <summary>
        /// Removes an access key. The reply is parsed with the create-key response type only to
        /// read its Error field. Failures report "Failed to create Access key", the same text as
        /// the create methods.
        /// </summary>
        public async Task DeleteAccessKeyAsync(RemoveIDriveAccessKeyRequest request)
        {
            try
            {
                var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/reseller/v1/remove_access_key");
                httpRequest.Headers.Add("token", _options.ApiKey);

                var options = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };
                var jsonRequest = JsonSerializer.Serialize(request, options);


                httpRequest.Content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

                var response = await _client.SendAsync(httpRequest);

                var jsonString = await response.Content.ReadAsStringAsync();

                var finalResponse = JsonSerializer.Deserialize<CreateIDriveAddAccessKeyResponse>(jsonString, options);
                if (finalResponse.Error != null)
                {
                    throw new TorraRixValidationException(finalResponse.Error.Message);
                }
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException("Failed to create Access key", ex);
            }
        }

        /// <summary>
        /// Creates a bucket using the key pair and ServiceUrl in the request. Each S3 method builds
        /// its own client and disposes it when the method returns through using.
        /// </summary>
        public async Task CreateBucketAsync(CreateIDriveBucketRequest request)
        {
            var cloudClientOptions = new AmazonS3Config
            {
                ServiceURL = request.ServiceUrl,
                ForcePathStyle = true  // Required for IDrive
            };

            using var s3Client = new AmazonS3Client(request.AccessKeyID, request.SecretKey, cloudClientOptions);
            try
            {
                var putBucketRequest = new Amazon.S3.Model.PutBucketRequest
                {
                    BucketName = request.BucketName,
                    UseClientRegion = true,
                    ObjectLockEnabledForBucket = request.ObjectLockEnabled,
                };

                // Only a 200 status counts as success. Any other status that arrives without an
                // exception throws with the status in the message.
                var response = await s3Client.PutBucketAsync(putBucketRequest);

                if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                {
                    return;
                }
                else
                {
                    throw new TorraRixValidationException($"Failed to create bucket: {response.HttpStatusCode}");
                }
            }
            catch (Amazon.S3.AmazonS3Exception amazonS3Exception)
            {
                // Only AmazonS3Exception is converted, into a generic message with the server
                // text. Other exceptions, such as connection failures, propagate unwrapped, as do
                // the TorraRixValidationExceptions thrown above.
                throw new TorraRixValidationException($"Error encountered on server. Message:'{amazonS3Exception.Message}' when writing an object");
            }
        }

        /// <summary>
        /// Either attaches a bucket policy allowing anonymous object reads, or applies the private
        /// canned ACL. The two branches use different S3 operations: a policy for public, an ACL
        /// for private.
        /// </summary>
        public async Task PutBucketPolicyAsync(IDrivePutBucketPolicyRequest request)
        {
            var cloudClientOptions = new AmazonS3Config
            {
                ServiceURL = request.ServiceUrl,
                ForcePathStyle = true  // Required for IDrive
            };

            using var s3Client = new AmazonS3Client(request.AccessKey, request.SecretKey, cloudClientOptions);
            try
            {
                if (request.IsPublic)
                {
                    string policyJson = @"{
                            ""Version"": ""2012-10-17"",
                            ""Statement"": [
                                {
                                    ""Sid"": ""PublicReadGetObject"",
                                    ""Effect"": ""Allow"",
                                    ""Principal"": ""*"",
                                    ""Action"": ""s3:GetObject"",
                                    ""Resource"": ""arn:aws:s3:::" + request.BucketName + @"/*""
                                }
                            ]
                        }";

                    var putRequest = new PutBucketPolicyRequest
                    {
                        BucketName = request.BucketName,
                        Policy = policyJson,
                    };

                    var response = await s3Client.PutBucketPolicyAsync(putRequest);

                    if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                    {
                        return;
                    }
                    else
                    {
                        throw new TorraRixValidationException("Failed to make public: " + response.HttpStatusCode);
                    }
                }
                else
                {
                    // The private branch sets only the bucket ACL. It sends no policy request, so
                    // a policy set by the public branch is not deleted here.
                    var putRequest = new PutBucketAclRequest
                    {
                        BucketName = request.BucketName,
                        ACL = S3CannedACL.Private
                    };

                    var response = await s3Client.PutBucketAclAsync(putRequest);

                    if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                    {
                        return;
                    }
                    else
                    {
                        throw new TorraRixValidationException("Failed to make private: " + response.HttpStatusCode);
                    }
                }
            }
            catch (Amazon.S3.AmazonS3Exception amazonS3Exception)
            {
                throw new TorraRixValidationException($"Error encountered on server. Message:'{amazonS3Exception.Message}' when writing an object");
            }
        }

        /// <summary>
        /// Turns default server-side encryption on with AES256, or removes the bucket's encryption
        /// configuration when EncryptionEnabled is false.
        /// </summary>
        public async Task BucketEncryptionEnabledAsync(IDriveBucketEncryptionRequest request)
        {
            var cloudClientOptions = new AmazonS3Config
            {
                ServiceURL = request.ServiceUrl,
                ForcePathStyle = true  // Required for IDrive
            };


            using var s3Client = new AmazonS3Client(request.AccessKey, request.SecretKey, cloudClientOptions);
            try
            {
                if (request.EncryptionEnabled)
                {
                    var putRequest = new PutBucketEncryptionRequest
                    {
                        BucketName = request.BucketName,
                        ServerSideEncryptionConfiguration = new ServerSideEncryptionConfiguration
                        {
                            ServerSideEncryptionRules = new List<ServerSideEncryptionRule>
                                        {
                                            new ServerSideEncryptionRule
                                            {
                                                ServerSideEncryptionByDefault = new ServerSideEncryptionByDefault
                                                {
                                                    ServerSideEncryptionAlgorithm = ServerSideEncryptionMethod.AES256
                                                }
                                            }
                                        },
                        }
                    };

                    // Enabling counts as success only on 200.
                    var response = await s3Client.PutBucketEncryptionAsync(putRequest);

                    if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                    {
                        return;
                    }
                    else
                    {
                        throw new TorraRixValidationException("Failed to enable encryption for bucket: " + response.HttpStatusCode);
                    }
                }
                else
                {
                    var deleteRequest = new DeleteBucketEncryptionRequest
                    {
                        BucketName = request.BucketName
                    };

                    // Removal is judged differently from the other calls: only 204 NoContent
                    // counts as success, and a 200 would throw below.
                    var response = await s3Client.DeleteBucketEncryptionAsync(deleteRequest);

                    if (response.HttpStatusCode == System.Net.HttpStatusCode.NoContent)
                    {
                        return;
                    }
                    else
                    {
                        throw new TorraRixValidationException("Failed to disable encryption for bucket: " + response.HttpStatusCode);
                    }
                }
            }
            catch (Amazon.S3.AmazonS3Exception amazonS3Exception)
            {
                throw new TorraRixValidationException($"Error encountered on server. Message:'{amazonS3Exception.Message}' when writing an object");
            }
        }

        /// <summary>
        /// Reads versioning, default encryption and object lock in three sequential calls on one
        /// client. "Not configured" answers are treated as disabled, while other S3 errors stop the
        /// method.
        /// </summary>
        public async Task<BucketStatus> GetBucketStatusAsync(IDriveBucketStatusRequest request)
        {
            var cloudClientOptions = new AmazonS3Config
            {
                ServiceURL = request.ServiceUrl,
                ForcePathStyle = true  // Required for IDrive
            };

            using var s3Client = new AmazonS3Client(request.AccessKey, request.SecretKey, cloudClientOptions);

            {
                var bucketStatus = new BucketStatus();
                // Check versioning
                try
                {
                    var versioningResponse = await s3Client.GetBucketVersioningAsync(
                        new GetBucketVersioningRequest { BucketName = request.BucketName });

                    // Suspended, or a bucket never versioned, both yield false; only Enabled
                    // yields true.
                    bucketStatus.VersioningEnabled = versioningResponse.VersioningConfig.Status == VersionStatus.Enabled;
                }
                catch (AmazonS3Exception ex)
                {
                    // Versioning errors have no fallback and are thrown as plain Exception, not
                    // TorraRixValidationException. Callers catching only the validation type will
                    // miss them.
                    throw new Exception($"Error checking versioning status: {ex.Message}");
                }

                // Check encryption
                try
                {
                    var encryptionResponse = await s3Client.GetBucketEncryptionAsync(
                        new GetBucketEncryptionRequest { BucketName = request.BucketName });

                    // If we get a response with rules, encryption is enabled
                    bucketStatus.EncryptionEnabled = encryptionResponse.ServerSideEncryptionConfiguration?.ServerSideEncryptionRules?.Count > 0;
                }
                catch (AmazonS3Exception ex)
                {
                    // BadRequest = "Bad Request" for unsupported operations (encryption not enabled)
                    // NotFound = encryption configuration not found
                    if (ex.StatusCode == System.Net.HttpStatusCode.NotFound || ex.StatusCode == System.Net.HttpStatusCode.BadRequest)
                    {
                        // With no configuration, or a 400 reply, encryption reads as disabled. The
                        // null-conditional Count check above likewise yields false when rules are
                        // missing or empty.
                        bucketStatus.EncryptionEnabled = false;
                    }
                    else
                    {
                        throw new Exception($"Error checking encryption status: {ex.Message}");
                    }
                }

                // Check object lock
                try
                {
                    var objectLockResponse = await s3Client.GetObjectLockConfigurationAsync(
                        new GetObjectLockConfigurationRequest { BucketName = request.BucketName });

                    // True only when the configuration reports ObjectLockEnabled as Enabled.
                    bucketStatus.ObjectLockEnabled = objectLockResponse.ObjectLockConfiguration.ObjectLockEnabled == ObjectLockEnabled.Enabled;
                }
                catch (AmazonS3Exception ex)
                {
                    // Only 404 means "no object lock"; here, unlike the encryption check, a 400
                    // reply is thrown.
                    if (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        bucketStatus.ObjectLockEnabled = false;
                    }
                    else
                    {
                        throw new Exception($"Error checking Object Lock status: {ex.Message}");
                    }
                }

                return bucketStatus;
            }
        }

        /// <summary>
        /// Sets versioning from a boolean. False maps to Suspended, because S3 has no way to return
        /// a bucket to the never-versioned state; existing versions stay.
        /// </summary>
        public async Task BucketVersioningEnabledAsync(IDriveBucketVersioningRequest request)
        {
            var cloudClientOptions = new AmazonS3Config
            {
                ServiceURL = request.ServiceUrl,
                ForcePathStyle = true  // Required for IDrive
            };


            using var s3Client = new AmazonS3Client(request.AccessKey, request.SecretKey, cloudClientOptions);
            try
            {
                var putRequest = new PutBucketVersioningRequest
                {
                    BucketName = request.BucketName,
                    VersioningConfig = new S3BucketVersioningConfig
                    {
                        Status = request.VersioningEnabled ? VersionStatus.Enabled : VersionStatus.Suspended
                    }
                };

                var response = await s3Client.PutBucketVersioningAsync(putRequest);

                // Only 200 counts as success; the status is included in the error otherwise.
                if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                {
                    return;
                }
                else
                {
                    throw new TorraRixValidationException("Failed to change versioning for bucket: " + response.HttpStatusCode);
                }
            }
            catch (Amazon.S3.AmazonS3Exception amazonS3Exception)
            {
                throw new TorraRixValidationException($"Error encountered on server. Message:'{amazonS3Exception.Message}' when writing an object");
            }
        }

        /// <summary>
        /// Serializes the caller's request to the disable_user endpoint. There is no status check:
        /// only an Error in the parsed body, or unparsable JSON, fails. The catch keeps the
        /// original message.
        /// </summary>
        public async Task DeleteStorageAsync(DeleteStorageRequest request)
        {
            try
            {
                var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/reseller/v1/disable_user");
                httpRequest.Headers.Add("token", _options.ApiKey);

                var options = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };
                var jsonRequest = JsonSerializer.Serialize(request, options);


                httpRequest.Content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

                var response = await _client.SendAsync(httpRequest);

                var jsonString = await response.Content.ReadAsStringAsync();

                var result = JsonSerializer.Deserialize<DeleteIDriveUserRegionResponse>(jsonString, options);

                if (result.Error != null)
                {
                    throw new TorraRixValidationException(result.Error.Message);
                }
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException(ex.Message ?? "", ex);
            }
        }

        /// <summary>
        /// Deletes the bucket named by BucketTitle. S3 normally answers 204 NoContent; 200 is
        /// accepted as well.
        /// </summary>
        public async Task DeleteBucketAsync(IDriveBucketOperationRequest request)
        {
            var cloudClientOptions = new AmazonS3Config
            {
                ServiceURL = request.ServiceUrl,
                ForcePathStyle = true  // Required for IDrive
            };


            using var s3Client = new AmazonS3Client(request.AccessKey, request.SecretKey, cloudClientOptions);
            try
            {
                var putBucketRequest = new Amazon.S3.Model.DeleteBucketRequest
                {
                    BucketName = request.BucketTitle,
                    BucketRegion = "Oregon",
                    UseClientRegion = true,
                };

                var response = await s3Client.DeleteBucketAsync(putBucketRequest);

                if (response.HttpStatusCode == System.Net.HttpStatusCode.OK || response.HttpStatusCode == System.Net.HttpStatusCode.NoContent)
                {
                    return;
                }
                else
                {
                    // The bucket title and status code are joined with no separator; for example,
                    // "photos" and NotFound read "photosNotFound".
                    throw new TorraRixValidationException($"Failed to delete bucket: {request.BucketTitle}{response.HttpStatusCode}");
                }
            }
            catch (Amazon.S3.AmazonS3Exception amazonS3Exception)
            {
                throw new TorraRixValidationException($"Error encountered on server. Message:'{amazonS3Exception.Message}' when writing an object");
            }
        }

        /// <summary>
        /// Lists every bucket the key pair can see. Each S3 bucket name is copied into both
        /// BucketTitle and s3BucketName, so the two fields always match.
        /// </summary>
        public async Task<List<ListBucketsResponse>> ListBucketsAsync(IDriveBucketOperationRequest request)
        {
            var cloudClientOptions = new AmazonS3Config
            {
                ServiceURL = request.ServiceUrl,
                ForcePathStyle = true  // Required for IDrive
            };

            var buckets = new List<ListBucketsResponse>();
            using var s3Client = new AmazonS3Client(request.AccessKey, request.SecretKey, cloudClientOptions);
            try
            {
                var listBucketsRequest = new ListBucketsRequest();
                var response = await s3Client.ListBucketsAsync(listBucketsRequest);

                if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                {
                    // A null Buckets collection is treated as empty, so an account with no buckets
                    // returns an empty list rather than throwing.
                    foreach (var bucket in response.Buckets ?? new List<S3Bucket>())
                    {
                        var b = new ListBucketsResponse { BucketTitle = bucket.BucketName, s3BucketName = bucket.BucketName };
                        buckets.Add(b);
                    }
                    return buckets;
                }
                else
                {
                    throw new TorraRixValidationException($"Failed to List buckets: {response.HttpStatusCode}");
                }
            }
            catch (Amazon.S3.AmazonS3Exception amazonS3Exception)
            {
                throw new TorraRixValidationException($"Error encountered on server. Message:'{amazonS3Exception.Message}' when writing an object");
            }
        }

        /// <summary>
        /// Counts objects and bytes over every ListObjectsV2 page, following the ContinuationToken.
        /// </summary>
        public async Task<BucketInfoResponse> GetBucketInfoAsync(IDriveBucketOperationRequest request)
        {
            var cloudClientOptions = new AmazonS3Config
            {
                ServiceURL = request.ServiceUrl,
                ForcePathStyle = true  // Required for IDrive
            };

            using var s3Client = new AmazonS3Client(request.AccessKey, request.SecretKey, cloudClientOptions);
            try
            {
                var listObjectsRequest = new ListObjectsV2Request
                {
                    BucketName = request.BucketTitle
                };

                var response = await s3Client.ListObjectsV2Async(listObjectsRequest);

                // Only the first page's status is checked. Later pages are summed as they arrive,
                // and S3 errors on them reach the catch below.
                if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                {
                    long totalSize = 0;
                    long objectCount = 0;

                    while (true)
                    {
                        foreach (var obj in response.S3Objects ?? new List<S3Object>())
                        {
                            // A null Size counts as 0 bytes, but the object is still counted. For
                            // example, pages of 1000 and 250 objects give ObjectCount 1250.
                            totalSize += obj.Size ?? 0;
                            objectCount++;
                        }
                        // IsTruncated is nullable, so "!= true" stops the loop on both false and
                        // null.
                        if (response.IsTruncated != true)
                            break;
                        // Reusing the same request object with the next token fetches the
                        // following page. The bucket name set at the start stays in place.
                        listObjectsRequest.ContinuationToken = response.NextContinuationToken;
                        response = await s3Client.ListObjectsV2Async(listObjectsRequest);
                    }

                    return new BucketInfoResponse
                    {
                        BucketName = request.BucketTitle,
                        ObjectCount = objectCount,
                        UsedSpaceSize = totalSize
                    };
                }
                else
                {
                    throw new TorraRixValidationException($"Failed to get bucket Info: {listObjectsRequest.BucketName}");
                }
            }
            catch (Amazon.S3.AmazonS3Exception amazonS3Exception)
            {
                throw new TorraRixValidationException($"Error encountered on server. Message:'{amazonS3Exception.Message}' when writing an object");
            }
        }

        /// <summary>
        /// Calls ListBucketsAsync once, then GetBucketInfoAsync per bucket in sequence, summing
        /// object counts and bytes. One failing bucket aborts the whole result.
        /// </summary>
        public async Task<CloudInfoResponse> GetCloudAccountInfoAsync(IDriveBucketOperationRequest request)
        {
            try
            {
                //Get All buckets
                var buckets = await ListBucketsAsync(request);

                var bucketsInfo = new List<BucketInfoResponse>();
                long totalObjects = 0;
                // Per-bucket sizes are long but the total is decimal, so adding many large buckets
                // cannot overflow a long sum.
                decimal totalSize = 0;

                //Get Each bucket info
                foreach (var bucket in buckets)
                {
                    // The caller's request object is mutated to target each bucket in turn. After
                    // return, its BucketTitle holds the last bucket listed.
                    request.BucketTitle = bucket.BucketTitle;
                    var bucketInfo = await GetBucketInfoAsync(request);
                    totalObjects += bucketInfo.ObjectCount;
                    totalSize += bucketInfo.UsedSpaceSize;

                    bucketsInfo.Add(bucketInfo);
                }

                return new CloudInfoResponse
                {
                    BucketsInfo = bucketsInfo,
                    TotalObjectCount = totalObjects,
                    TotalUsedSpaceSize = totalSize
                };
            }
            catch (Exception ex)
            {
                // Every failure, including validation errors from the bucket calls, is flattened
                // into this message. The original exception is not kept as inner exception.
                throw new TorraRixValidationException($"Error encountered on server. Message:'{ex.Message}' when writing an object");
            }
        }
        /// <summary>
        /// Produces the first name sent to the reseller API. Null or empty input returns unchanged.
        /// Otherwise every character outside ASCII A-Z, a-z and 0-9 is removed, so "o'neil-2"
        /// becomes "oneil2" and accented letters are dropped. The result is then cut to 64
        /// characters.
        /// </summary>
        private string CleanFirstName(string firstName)
        {
            if (string.IsNullOrEmpty(firstName))
            {
                return firstName;
            }
            
            // Remove non-alphanumeric characters (keep only letters and numbers)
            var cleaned = System.Text.RegularExpressions.Regex.Replace(firstName, "[^A-Za-z0-9]", "");
            
            // Ensure it's under 64 characters as per API requirement
            if (cleaned.Length > 64)
            {
                // Truncation happens after cleaning, so removed characters do not count toward the
                // 64-character limit.
                cleaned = cleaned.Substring(0, 64);
            }
            
            return cleaned;
        }
    }
}
