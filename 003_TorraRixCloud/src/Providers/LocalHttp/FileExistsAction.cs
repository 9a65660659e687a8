/*
 * Choices when a target file exists; Overwrite is zero and so the default.
 */
namespace TorraRix.Cloud.Providers.LocalHttp
{
    public enum FileExistsAction
    {
        Overwrite = 0,
        SkipIfSame = 1,
        KeepBoth = 2
    }
}
