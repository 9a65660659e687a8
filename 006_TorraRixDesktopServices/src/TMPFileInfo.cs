/*
 * Holds a file or folder entry whose identity is its Path alone; IsDirectory and Id play no part
 * in equality or hashing.
 */
namespace TorraRix.Desktop.Services
{
    public class TMPFileInfo
    {
        public string Path { get; set; }
        public bool IsDirectory { get; set; }
        public string Id { get; set; }

        public override bool Equals(object obj)
        {
            // The exact runtime type must match, so a derived instance never equals a base one.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            TMPFileInfo other = (TMPFileInfo)obj;
            return Path == other.Path;
        }

        // override object.GetHashCode
        public override int GetHashCode()
        {
            // Path must be non-null before the object is hashed, for example when it is added to a
            // HashSet.
            return Path.GetHashCode();
        }
    }
}
