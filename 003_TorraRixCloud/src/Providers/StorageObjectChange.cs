namespace TorraRix.Cloud.Providers
{
    internal class StorageObjectChange : IStorageObjectChange
    {
        public string Key { get; set; }

        public long Size { get; set; }

        public ObjectChangeType Type { get; set; }

        /// <summary>
        /// Only the key is part of equality: two changes of one object count as duplicates
        /// whatever their sizes and types.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not StorageObjectChange s) return false;
            return s.Key == Key;
        }

        public override int GetHashCode()
        {
            // Key must not be null, or hashing throws; Equals itself allows null keys.
            return Key.GetHashCode();
        }
    }
}
