namespace TorraRix.Common.Proxy;

using System.Reflection;

/// <summary>
/// Provides information about a method invocation request.
/// </summary>
public interface IMethodInvokeInfo
{
	/// <summary>
	/// The target object.
	/// </summary>
	object? Target { get; }

	/// <summary>
	/// The target method.
	/// </summary>
	MethodInfo Method { get; }

	/// <summary>
	/// The method invocation arguments.
	/// </summary>
	object?[]? Arguments { get; }
}

/// <summary>
/// Provides information about the outcome of a method invocation.
/// </summary>
public interface IMethodInvokeResult : IMethodInvokeInfo
{
	/// <summary>
	/// The thrown exception.
	/// </summary>
	Exception? Exception { get; }

	/// <summary>
	/// <c>true</c> if an exception was thrown, <c>false</c> otherwise.
	/// </summary>
	bool IsFaulted => Exception is not null;

	/// <summary>
	/// The result of a successful method invocation.
	/// </summary>
	object? Result { get; }

	/// <summary>
	/// The method execution time in milliseconds.
	/// </summary>
	long ExecutionTime { get; }
}
