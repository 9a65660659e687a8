// Stand-in for AWSSDK.CognitoIdentityProvider (not served here): the service's error types, each an
// AmazonServiceException (AWSSDK.Core) carrying the service error code and HTTP status 400.
using System.Net;
using Amazon.Runtime;

namespace Amazon.CognitoIdentityProvider
{
    public class AmazonCognitoIdentityProviderException : AmazonServiceException
    {
        /// <summary>
        /// Every error here has ErrorType Sender, no error or request id, and status 400, and its
        /// ErrorCode is its own class name. The real SDK fills these from the service's response.
        /// </summary>
        public AmazonCognitoIdentityProviderException(string message)
            : base(message, ErrorType.Sender, null, null, HttpStatusCode.BadRequest)
        {
            ErrorCode = GetType().Name;
        }
    }
}

namespace Amazon.CognitoIdentityProvider.Model
{
    public class NotAuthorizedException(string message) : AmazonCognitoIdentityProviderException(message);
    public class UserNotFoundException(string message) : AmazonCognitoIdentityProviderException(message);
    public class UserNotConfirmedException(string message) : AmazonCognitoIdentityProviderException(message);
    public class TooManyRequestsException(string message) : AmazonCognitoIdentityProviderException(message);
    public class PasswordResetRequiredException(string message) : AmazonCognitoIdentityProviderException(message);
    public class MFAMethodNotFoundException(string message) : AmazonCognitoIdentityProviderException(message);
    public class InvalidUserPoolConfigurationException(string message) : AmazonCognitoIdentityProviderException(message);
    public class InvalidParameterException(string message) : AmazonCognitoIdentityProviderException(message);
    public class InvalidPasswordException(string message) : AmazonCognitoIdentityProviderException(message);
    public class UsernameExistsException(string message) : AmazonCognitoIdentityProviderException(message);
    public class TooManyFailedAttemptsException(string message) : AmazonCognitoIdentityProviderException(message);
    public class ResourceNotFoundException(string message) : AmazonCognitoIdentityProviderException(message);
    public class CodeMismatchException(string message) : AmazonCognitoIdentityProviderException(message);
    public class EnableSoftwareTokenMFAException(string message) : AmazonCognitoIdentityProviderException(message);
    public class SoftwareTokenMFANotFoundException(string message) : AmazonCognitoIdentityProviderException(message);
}
