/*
 * Lists three storage access levels; Read is 0 and so the default.
 */
namespace TorraRix.Services
{
    public enum StoragePermission
    {
        Read,
        Write,
        ReadWrite
    }
}
