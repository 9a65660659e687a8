/*
 * Adds method-level logging in two ways. One wraps a logger provider in a runtime proxy whose
 * interceptor logs each call response. The other registers an MVC action filter that logs each
 * controller action. Both ways fill an IMethodInvokeResult and pass it to MethodLogger. The filter
 * stores the start time and the arguments in HttpContext.Items before the action, then reads and
 * removes them afterwards, so OnActionExecuting must run first for the request.
 */
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TorraRix.Common.Proxy;

namespace TorraRix.Log;

public static class LoggableExtenstions
{
    public static TProvider WithLogging<TProvider>(this TProvider provider, bool enable = true) where TProvider : class, ILoggerProvider
    {
        // Returns the provider unchanged when logging is disabled or when it is already a proxy
        // with this interceptor, so calling WithLogging twice does not wrap it twice.
        if (!enable || (provider is RuntimeProxy proxy && proxy.Interceptor is MethodInterceptor))
        {
            return provider;
        }

        // The interceptor keeps the unwrapped provider, so the loggers it creates for its own
        // entries come from the original provider and not from the proxy.
        return RuntimeProxy.Create(provider, new MethodInterceptor(provider));
    }

    public static IServiceCollection AddControllersWithLogging(this IServiceCollection services)
    {
        services.AddControllers(options =>
        {
            options.Filters.Add(new MethodActionFilter());
        });

        return services;
    }

    class MethodInterceptor : IRuntimeProxyInterceptor
    {
        private readonly ILoggerProvider _loggerProvider;

        public MethodInterceptor(ILoggerProvider provider)
        {
            _loggerProvider = provider;
        }

        void IRuntimeProxyInterceptor.MethodInvokeResponse(IMethodInvokeResult data)
        {
            // The logger category is the target's full type name plus the method name; for
            // example, a call to Run on My.Service logs under "My.Service.Run".
            new MethodLogger(this._loggerProvider.CreateLogger(data.Target.GetType().FullName + "." + data.Method.Name)).Log(data);
        }

        void IRuntimeProxyInterceptor.MethodInvokeRequest(IMethodInvokeInfo request)
        {
            // Nothing is logged before a call; only the response is recorded.
            return;
        }
    }


    record MethodInvokeResponse : IMethodInvokeResult
    {
        public Exception Exception { get; set; }

        public object Result { get; set; }

        public long ExecutionTime { get; set; }

        public object Target { get; set; }

        public MethodInfo Method { get; set; }

        public object[] Arguments { get; set; }

    }

    class MethodActionFilter : IActionFilter
    {
        const string CREATE_TIME = "__CREATE_TIME__";
        const string ACTION_ARGUMENTS = "__ACTION_ARGUMENTS__";
        public void OnActionExecuting(ActionExecutingContext context)
        {
            // The start time is stored in UTC so that the later subtraction in OnActionExecuted
            // gives the elapsed wall time.
            context.HttpContext.Items[CREATE_TIME] = DateTime.UtcNow;
            // The argument values are copied now because the context after the action only reaches
            // them through HttpContext.Items.
            context.HttpContext.Items[ACTION_ARGUMENTS] = context.ActionArguments.Values.ToArray();
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
            try
            {
                // The category looks like "GET:api/items/{id}" and falls back to the action's
                // display name when the action has no attribute route.
                var httpUri = context.HttpContext.Request.Method.ToUpper() + ":" + (context.ActionDescriptor.AttributeRouteInfo?.Template ?? context.ActionDescriptor.DisplayName);
                var logger = context.HttpContext.RequestServices.GetService<ILoggerFactory>().CreateLogger(httpUri);
                // For an ObjectResult the payload value is logged instead of the wrapper, and
                // Method is null when the descriptor is not a controller action. ExecutionTime is
                // truncated to whole milliseconds, so 120.7 ms becomes 120.
                var info = new MethodInvokeResponse()
                {
                    Target = context.Controller,
                    Arguments = context.HttpContext.Items[ACTION_ARGUMENTS] as object[],
                    Method = (context.ActionDescriptor as ControllerActionDescriptor)?.MethodInfo,
                    Exception = context.Exception,
                    Result = (context.Result as ObjectResult)?.Value ?? context.Result,
                    ExecutionTime = (long)(DateTime.UtcNow - (DateTime)context.HttpContext.Items[CREATE_TIME]).TotalMilliseconds,
                };

                new MethodLogger(logger).Log(info);
            }
            catch
            {
            }
            finally
            {
                // The keys are removed even when building or writing the entry fails. The empty
                // catch means a logging error does not change the action's outcome.
                context.HttpContext.Items.Remove(CREATE_TIME);
                context.HttpContext.Items.Remove(ACTION_ARGUMENTS);
            }
        }
    }
}
