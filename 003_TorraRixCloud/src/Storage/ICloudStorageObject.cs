/*
 * One listed entry, file or directory, with size, UTC modification time and upload flag.
 */
using TorraRix.Log;
using System;

namespace TorraRix.Cloud.Storage
{
  /// <summary>
  /// No member is zero, so default(CloudStorageObjectType) has no name.
  /// </summary>
  public enum CloudStorageObjectType
  {
    File = 1,
    Directory = 2,
    // Names the desktop services use, same values.
    FILE = File,
    DIRECTORY = Directory,
    Folder = Directory
  }

  public interface ICloudStorageObject : Data.IDTO
  {
    string Id { get; }
    string Name { get; }
    string Path { get; }
    long Size { get; }
    DateTime LastModifiedUtc { get; }
    CloudStorageObjectType Type { get; }
    
    bool IsUploading { get; }
  }
}
