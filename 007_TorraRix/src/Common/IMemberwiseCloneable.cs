namespace TorraRix.Common;

/// <summary>
/// Marks a type that <see cref="CloneableExtensions.MemberwiseClone{T}(T)"/> may copy memberwise.
/// </summary>
public interface IMemberwiseCloneable
{
}
