using System.Diagnostics;
using System.Reflection;

namespace TorraRix.Common.Proxy;

/// <summary>
/// The <see cref="NotInterceptableAttribute"/> attribute excludes classes and members from proxyfication.
/// </summary>
[AttributeUsage(AttributeTargets.Class |
				AttributeTargets.Method |
				AttributeTargets.Property |
				AttributeTargets.Interface)]
public sealed class NotInterceptableAttribute : Attribute { }

/// <summary>
/// Implements a dynamic proxy that executes an arbitrary <see cref="IRuntimeProxyInterceptor"/>.
/// </summary>
public class RuntimeProxy : DispatchProxy
{
	private object _instance = null!;
	private IRuntimeProxyInterceptor _interceptor = null!;

	/// <summary>
	/// An arbitrary interceptor.
	/// </summary>
	public IRuntimeProxyInterceptor Interceptor { get { return _interceptor; } }

	/// <summary>
	/// Wraps any instance with a runtime interceptor.
	/// </summary>
	/// <typeparam name="TObject">Any instance type.</typeparam>
	/// <param name="instance">Any instance to wrap.</param>
	/// <param name="interceptor">Any intercepting instance.</param>
	/// <returns>Runtime generated proxy object.</returns>
	public static TObject Create<TObject>(TObject instance, IRuntimeProxyInterceptor interceptor) where TObject : class
	{
		if (interceptor == null)
			throw new ArgumentNullException(nameof(interceptor));
		// DispatchProxy can only implement interfaces, so a class type is rejected up front.
		if (!typeof(TObject).IsInterface)
			throw new InvalidOperationException("The specified type '" + typeof(TObject).FullName + "' is not an interface type.");

		// An instance already proxied with the same interceptor is returned as is, so it is not
		// wrapped twice.
		if ((instance is RuntimeProxy oldProxy) && (oldProxy._interceptor == interceptor)) return instance;
		// An interface marked NotInterceptable is returned unwrapped.
		if (!IsInterceptable(typeof(TObject))) return instance;

		var newProxy = DispatchProxy.Create<TObject, RuntimeProxy>() as RuntimeProxy;
		newProxy!._instance = instance;
		newProxy._interceptor = interceptor;
		return (TObject)(object)newProxy;
	}

	[DebuggerStepThrough]
	private static bool IsInterceptable(ICustomAttributeProvider info)
	{
		return !info.GetCustomAttributes(typeof(NotInterceptableAttribute), true).Any();
	}

	[DebuggerDisplay("Method: {Method.Name}")]
	private class InternalMethodInvokeData : IMethodInvokeResult
	{
		public object? Target { get; set; }
		public MethodInfo Method { get; set; } = null!;
		public object?[]? Arguments { get; set; }
		public Exception? Exception { get; set; }
		public object? Result { get; set; }
		public long ExecutionTime { get; set; }
	}

	[DebuggerStepThrough]
	protected override object? Invoke(MethodInfo targetMethod, object?[]? args)
	{
		var interceptable = IsInterceptable(targetMethod);
		var start = DateTime.Now;

		// Dispose calls always pass through without request or response callbacks.
		if (targetMethod.DeclaringType == typeof(IDisposable))
			interceptable = false;

		var data = new InternalMethodInvokeData { Target = _instance, Method = targetMethod, Arguments = args };

		try
		{
			// before method invoke
			if (interceptable)
				_interceptor.MethodInvokeRequest(data);

			// method invoke
			data.Result = _interceptor.Invoke(data);
			data.ExecutionTime = (long)(DateTime.Now - start).TotalMilliseconds;

			// after method invoke
			if (interceptable)
				_interceptor.MethodInvokeResponse(data);

			// For a task the response callback can run twice: once with the task itself, and again
			// when the task finishes, with its outcome.
			var result = data.Result;
			if (interceptable && data.Result is Task task)
				task.ContinueWith(t =>
				{
					if (t.IsFaulted)
						if (t.Exception?.InnerExceptions.Count > 0)
						{
							data.Exception = t.Exception.GetBaseException();
							_interceptor.MethodInvokeResponse(data);
							return;
						}

					try
					{
						data.Result = task.GetResult();
						_interceptor.MethodInvokeResponse(data);
						// after async method invoke
					}
					catch { }
				});

			return result;
		}
		catch (Exception ex)
		{
			// Reflection wraps the target's exception, so the inner one is recorded and rethrown.
			data.Exception = (ex is TargetInvocationException) ? ex.InnerException : ex;

			if (interceptable)
				_interceptor.MethodInvokeResponse(data);

			throw data.Exception!;
		}
	}
}

/// <summary>
/// Interceptor callback mechanism.
/// </summary>
public interface IRuntimeProxyInterceptor
{
	/// <summary>
	/// Before target method execution.
	/// </summary>
	/// <param name="request">Provides information about the method invocation request.</param>
	void MethodInvokeRequest(IMethodInvokeInfo request);

	/// <summary>
	/// After target method execution.
	/// </summary>
	/// <param name="response">Provides information about the outcome of a method invocation.</param>
	void MethodInvokeResponse(IMethodInvokeResult response);

	/// <summary>
	/// Invokes a method with its arguments on an object.
	/// </summary>
	/// <param name="request">Provides information about the method invocation request.</param>
	/// <returns>The result of a method invocation.</returns>
	object? Invoke(IMethodInvokeInfo request) => request.Method.Invoke(request.Target, request.Arguments);
}
