/*
 * Declares a marker attribute with no data, usable on classes, methods, properties, parameters and
 * return values.
 */
namespace TorraRix.Common;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
public class NotSerializableAttribute : Attribute { }
