/*
 * Exposes the protected shallow-copy method of object as an extension for IMemberwiseCloneable
 * types, invoking it through reflection on the runtime instance.
 */
using System.Reflection;

namespace TorraRix.Common;

public static class CloneableExtensions
{
	public static T MemberwiseClone<T>(this T obj) where T : IMemberwiseCloneable
	{
		var method = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.NonPublic);
		return (T)method!.Invoke(obj, null)!;
	}
}
