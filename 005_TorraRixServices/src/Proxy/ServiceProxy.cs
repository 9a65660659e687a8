/*
 * Turns calls on a service interface into JSON HTTP POST requests. CreateProxy builds an
 * interceptor bound to an endpoint, the interface type and a secret key, and wraps it in a
 * RuntimeProxy. Each call on the proxy reaches Invoke, which blocks on HttpInvoke. HttpInvoke
 * sends the secret, the interface's full name, the method name and each argument as its own JSON
 * string. It then turns the reply into the method's return type, wrapped in a completed Task for
 * async methods, and logs and rewraps any failure.
 */
using TorraRix.Common.Proxy;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;

namespace TorraRix.Services.Proxy
{
    public class ServiceProxy : IRuntimeProxyInterceptor
    {
        private readonly ILogger _logger;
        private readonly string _secretKey;
        /// <summary>
        /// Parameters holds each argument already serialized to JSON, so the body nests JSON
        /// strings inside JSON, and argument types are never sent.
        /// </summary>
        public class CustomServiceRequest : ICustomServiceRequest
            {
            public string SecretKey { get; set; }
            public string ServiceType { get; set; }
            public string MethodName { get; set; }
            public string[] Parameters { get; set; }
        }

        /// <summary>
        /// Every call from this proxy posts to this one URL, which is fixed at construction.
        /// </summary>
        public Uri Endppoint { get; }
        public Type ServiceType { get; }

        /// <summary>
        /// Private, so instances come only from CreateProxy.
        /// </summary>
        private ServiceProxy(Uri endppoint, Type serviceType, string secretKey, ILogger logger )
        {
            _logger = logger;
            _secretKey = secretKey;
            Endppoint = endppoint;
            ServiceType = serviceType;
        }

        [System.Diagnostics.DebuggerStepThrough]
        public void MethodInvokeRequest(IMethodInvokeInfo request)
        {
        }

        [System.Diagnostics.DebuggerStepThrough]
        public void MethodInvokeResponse(IMethodInvokeResult response)
        {
        }

        /// <summary>
        /// The logger is optional; every log call below uses ?., so a null logger just skips
        /// logging.
        /// </summary>
        public static TService CreateProxy<TService>(Uri endppoint, string secretKey , ILogger? logger = null) where TService : class, IServiceBase
        {
           var interceptor = new ServiceProxy(endppoint, typeof(TService), secretKey , logger);

            return RuntimeProxy.Create<TService>(null, interceptor);
        }

        object IRuntimeProxyInterceptor.Invoke(IMethodInvokeInfo request)
        {
            // Blocks the calling thread for the whole HTTP round trip, so even Task-returning
            // methods hand back an already completed task. GetAwaiter().GetResult() rethrows the
            // wrapped exception itself, not an AggregateException.
            return HttpInvoke(request).GetAwaiter().GetResult();
        }
        private async Task<object?> HttpInvoke(IMethodInvokeInfo request)
        {
            try
            {
                var json = JsonSerializer.Serialize(new CustomServiceRequest
                {
                     SecretKey = _secretKey,
                    ServiceType = this.ServiceType.FullName!,
                    MethodName = request.Method.Name,
                    Parameters = request.Arguments.Select(t=> JsonSerializer.Serialize(t)).ToArray()
                }) ;

                _logger?.LogDebug(ServiceType.FullName + "." + request.Method.Name + " - Invoke");

                // Each call builds a new HttpClient with a one-minute timeout; a slower reply
                // throws, and the catch below wraps it.
                using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(1) };

                using var httpRequest = new HttpRequestMessage(HttpMethod.Post, Endppoint);

                using var stringContent = new StringContent(json.ToString(), System.Text.Encoding.UTF8, "application/json");
                
                httpRequest.Content = stringContent;

                // ResponseHeadersRead returns as soon as the headers arrive, and the body is read
                // afterwards.
                using var httpResponse = await client.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead);

                // A non-success status throws here and jumps to the catch, so the body is never
                // parsed.
                httpResponse.EnsureSuccessStatusCode();

                var response = await httpResponse.Content.ReadAsStringAsync();

                _logger?.LogDebug($"{ServiceType.FullName}.{request.Method.Name} - Return - {response}");
               
                var returnType = request.Method.ReturnType;

                // A Task or void method yields Task.CompletedTask. Any other reply, including a
                // literal "null", is deserialized below.
                if (returnType == typeof(Task) || returnType == typeof(void))
                {
                    return Task.CompletedTask;
                }
                else
                {
                   
                    bool isTask = false;

                    // For Task<T>, T is unwrapped so the reply is read as T: a Task<Material>
                    // method has its reply deserialized as a Material.
                    if (returnType.IsSubclassOf(typeof(Task)) && returnType.IsGenericType)
                    {
                        isTask = true;
                        returnType = returnType.GenericTypeArguments[0];
                    }

                    // Reads the whole reply as one JSON value using System.Text.Json defaults, so
                    // property names match case-sensitively.
                    var data = JsonSerializer.Deserialize(response, returnType);

                   
                    // Task.FromResult is bound to the declared T, so the task matches the method's
                    // return type.
                    return isTask ? typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(returnType).Invoke(null, new[] { data }) : data;
                }
            }
            catch (Exception ex)
            {
                // Timeouts, bad status codes and JSON errors all land here: each is logged, then
                // rethrown as a plain Exception naming the method, with the original kept as
                // InnerException.
                _logger?.LogError(ex, "Error invoking service. " + ServiceType.FullName + "." + request.Method.Name);

                throw new Exception("Error invoking service. " + request.Method.Name, ex);
            }
        }
    }
}
