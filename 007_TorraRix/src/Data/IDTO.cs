namespace TorraRix.Data;

/// <summary>
/// Marks a data transfer object that <see cref="DTOCollection{TDTO}"/> can page and sort.
/// </summary>
public interface IDTO
{
}
