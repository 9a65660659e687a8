/*
 * Read-only storage descriptor whose CreationDate may be null and whose Size is a double.
 */
using TorraRix.Log;
using System;

namespace TorraRix.Cloud.Storage
{
  public interface ICloudStorage : Data.IDTO
  {
    string Id { get; }
    string Name { get; }
    string Region { get; }
    double Size { get; }

    DateTime? CreationDate { get; }
  }
}
