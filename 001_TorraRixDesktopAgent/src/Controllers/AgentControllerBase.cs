using TorraRix.Desktop.Services;
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;
using TorraRix.Error;
using TorraRix.Web;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Primitives;

namespace TorraRix.Desktop.Agent.Controllers;

/// <summary>
/// Provides a base class for API controllers in the TorraRix Desktop Agent.
/// </summary>
public abstract class AgentControllerBase : ControllerBase, IActionFilter
{
    private readonly IWebSocketGroup<Notification> _notificationWebSocketGroup;

    /// <summary>
    /// Initializes a new instance of the <see cref="AgentControllerBase"/> class.
    /// </summary>
    /// <param name="notificationWebSocketGroup">The notification WebSocket group.</param>
    protected AgentControllerBase(IWebSocketGroup<Notification> notificationWebSocketGroup)
    {
        _notificationWebSocketGroup = notificationWebSocketGroup;
    }

    /// <summary>
    /// Gets the application settings from the service provider.
    /// </summary>
    public IAppSettings AppSettings => HttpContext.RequestServices.GetRequiredService<IAppSettings>();

    void IActionFilter.OnActionExecuting(ActionExecutingContext context) { }

    /// <summary>
    /// Runs after every action, success or failure, so the notification below is also sent after a
    /// failed non-GET request.
    /// </summary>
    void IActionFilter.OnActionExecuted(ActionExecutedContext context)
    {
        // Log and convert business exceptions to proper HTTP responses
        if (context.Exception != null)
        {
            // Log the exception with full details
            var logger = context.HttpContext.RequestServices.GetService<ILoggerFactory>()!
                .CreateLogger(context.HttpContext.Request.Method.ToUpper() + ":" + (context.ActionDescriptor.AttributeRouteInfo?.Template ?? context.ActionDescriptor.DisplayName));
            // Logged before mapping, so handled business errors are still logged at error level
            // under the method and route template.
            logger.LogError(context.Exception, context.Exception.Message);

            var exception = context.Exception;

            // If it's an AggregateException, unwrap its first inner exception
            if (exception is AggregateException aggEx && aggEx.InnerExceptions.Any())
            {
                // Only the first inner exception is mapped; the rest are covered only by the log
                // entry above.
                exception = aggEx.InnerExceptions.FirstOrDefault();
            }

            if (exception is TorraRixValidationException validationException)
            {
                var errors = new Dictionary<string, string[]> { { validationException.ErrorCode, new[] { AppSettings.IsDebug ? validationException.GetFullMessage(false, " - ") : validationException.Message } } };
                // Error code "AUTH" maps to 401; every other validation code, and every other
                // TorraRixException, uses the nonstandard status 499.
                var statusCode = validationException.ErrorCode == "AUTH" ? 401 : 499;
                context.Result = StatusCode(statusCode, new ValidationProblemDetails(errors) { Status = statusCode, Type = validationException.ErrorCode });
                context.Exception = null;
            }
            else if (exception is TorraRixException businessException)
            {
                // Validation exceptions are checked first, so their own error code is used as the
                // key in place of "Global".
                var errors = new Dictionary<string, string[]> { { "Global", new[] { AppSettings.IsDebug ? businessException.GetFullMessage(false, " - ") : businessException.Message } } };
                context.Result = StatusCode(StatusCodes.Status499ClientClosedRequest, new ValidationProblemDetails(errors) { Status = StatusCodes.Status499ClientClosedRequest, Type = "Global" });
                context.Exception = null;
            }
            else if (!AppSettings.IsDebug)
            {
                // In debug mode an unrecognised exception is left in place for the framework to
                // handle; otherwise it becomes a bare 500.
                context.Result = StatusCode(StatusCodes.Status500InternalServerError);
                context.Exception = null;
            }
        }

        var request = context.HttpContext.Request;
        var url = $"{request.Scheme}://{request.Host}{request.Path}";
        var method = context.HttpContext.Request.Method;
        var origin = GetRequestOrigin(request);

        // Every method other than GET, including failed requests, is treated as a change that
        // clients are told about.
        if (method != "GET")
        {
            // Not awaited, so the response does not wait for the broadcast and its failures are
            // not seen here.
            _notificationWebSocketGroup.SendAsync(new Notification
            {
                Type = NotificationType.Operation,
                Data = new AppNotification
                {
                    Operation = OperationType.Update,
                    EndpointAddress = url,
                    HttpMethod = method,
                    Origion = origin,
                    Data = ""
                }
            });
        }
    }

    /// <summary>
    /// Returns the X-App-Origin header value as sent, or "unknown" when the header is absent.
    /// </summary>
    private string GetRequestOrigin(HttpRequest request)
    {
        // Check for custom header first (from our frontend)
        if (request.Headers.TryGetValue("X-App-Origin", out var origin))
        {
            return origin!;
        }

        // Fallback to default if no origin header
        return "unknown";
    }
}
