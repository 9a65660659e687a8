/*
 * Generic request body type that adds nothing to Entity<TKey>.
 */
using TorraRix.Data;

namespace TorraRix.Desktop.Services.Backend;

public class EntityReuest<TKey> : Entity<TKey> where TKey : struct, IComparable
{
}
