/*
 * Entity contract exposing an untyped object Id alongside serialization and cloning.
 */
using TorraRix.Common;

namespace TorraRix.Data
{
  public interface IEntity : IDTO, IJsonSerializable, IMemberwiseCloneable
  {
    object Id { get; }
  }
}
