namespace TorraRix.Log
{
	/// <summary>
	/// Indicates that property/method shouldn't logged
	/// </summary>
	/// <seealso cref="TorraRix.Common.NotSerializableAttribute" />
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public sealed class NotLoggableAttribute : TorraRix.Common.NotSerializableAttribute
	{ }
}
