namespace TorraRix.Cloud.Providers
{
    /// <summary>
    /// Flags enum: Insert | Delete equals 3 and asks for both kinds.
    /// </summary>
    public enum ObjectChangeType
    {
        None = 0, // a log row that is no change
        Unknown = None,
        Insert = 1 << 0, // Bitwise OR to combine with Delete
        Delete = 1 << 1  // Bitwise OR to combine with Insert
    }
}
