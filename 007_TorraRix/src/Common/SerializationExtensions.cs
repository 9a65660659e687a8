/*
 * Turns objects into JSON text. Types implementing IJsonSerializable can supply their own output,
 * and everything else falls back to a shared serializer that omits null properties and keeps
 * property names as declared.
 */
using System.Text.Json;
using TorraRix.Common.Proxy;

namespace TorraRix.Common;

public interface IJsonSerializable
{
	/// <summary>
	/// The proxy in this namespace checks this attribute, so calls to the default method are not
	/// intercepted.
	/// </summary>
	[NotInterceptable]
	public string JsonSerialize()
	{
		return SerializationExtensions.JsonSerializeObject(this);
	}
}

public static class SerializationExtensions
{
	public static string JsonSerialize(this object obj)
	{
		string retVal;
		// A null becomes the literal null, and a string is returned as it is, without JSON
		// quoting.
		if (obj is null)
			retVal = "null";
		else if (obj is string str)
			retVal = str;
		else if (obj is IJsonSerializable js)
			retVal = js.JsonSerialize();
		else if (obj is IEnumerable<IJsonSerializable> jList)
			retVal = "[" + string.Join<String>(',', jList.Select(t => t.JsonSerialize())) + "]";
		else
			retVal = JsonSerializeObject(obj);

		return retVal;
	}

	internal static string JsonSerializeObject(object obj)
	{
		return JsonSerializer.Serialize(obj, new JsonSerializerOptions()
		{
			DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
			PropertyNamingPolicy = null
		});
	}
}
