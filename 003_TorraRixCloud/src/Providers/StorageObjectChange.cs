namespace TorraRix.Cloud.Providers
{
    internal class StorageObjectChange : IStorageObjectChange
    {
        public string Key { get; set; }

        public long Size { get; set; }

        public ObjectChangeType Type { get; set; }

        /// <summary>
        /// Size is not part of equality: two changes with the same key and type count as duplicates
        /// even when their sizes differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not StorageObjectChange s) return false;
            return s.Key == Key && s.Type == Type;
        }

        public override int GetHashCode()
        {
            // Key must not be null, or hashing throws; Equals itself allows null keys.
            return (Key.GetHashCode() ^ Type.GetHashCode());
        }
    }
}
