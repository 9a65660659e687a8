/*
 * Request naming a service type, method, string parameters and secret key.
 */
namespace TorraRix.Services.Proxy
{
    public interface ICustomServiceRequest
    {
        string SecretKey { get; }
        string ServiceType { get; }
        string MethodName { get; }
        string[] Parameters { get; }
    }

}
