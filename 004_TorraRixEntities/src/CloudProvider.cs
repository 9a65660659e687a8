namespace TorraRix.Entities;

/// <summary>
/// Bit values; keep new providers on unused powers of two.
/// </summary>
public enum CloudProvider
{
    AWS = 1,
    Wasabi = 2,
    Azure = 4,
    S3Generic = 8,
    Google = 16,
    Frame = 32,
    Cloudflare = 64,
    Dropbox = 128,
    Box = 256,
    OneDrive = 512,
    GoogleDrive = 1024,
    LocalHttp = 2048,
    FastrServer = 4096,
    Atomosphere = 8192,
    // Names the cloud factory, services and agent use, same values.
    GenericS3 = S3Generic,
    S3Compatible = S3Generic,
    GoogleOAuth = GoogleDrive,
    Gdrive = GoogleDrive,
    LocalHttpClient = LocalHttp,
    LocalHttpServer = FastrServer,
    LocalP2p = FastrServer,
    // Providers with no counterpart above.
    MyCloud = 16384,
    BackBlaze = 32768,
    DigitalOcean = 65536
}
