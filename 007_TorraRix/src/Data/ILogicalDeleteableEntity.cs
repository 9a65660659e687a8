/*
 * Entity carrying a required Deleted flag, declared to default to false.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Data
{
  public interface ILogicalDeleteableEntity : IEntity
  {
    [Required, DefaultValue(false)]
    bool Deleted { get; set; }
  }
}
