/*
 * Wraps one debug flag behind IDebugProvider, and its implicit conversions let a bool stand in
 * wherever a DebugProvider is expected, and the reverse.
 */
namespace TorraRix.Common;

public interface IDebugProvider
{
	public bool IsDebug { get; }
}

public class DebugProvider : IDebugProvider
{
	public DebugProvider()
	{ }

	public DebugProvider(bool debug)
	{
		IsDebug = debug;
	}

	public bool IsDebug { get; set; }

	public static implicit operator DebugProvider(bool val)
	{
		return new DebugProvider(val);
	}

	public static implicit operator bool(DebugProvider val)
	{
		return val.IsDebug;
	}
	public override string ToString() => IsDebug.ToString();
}
