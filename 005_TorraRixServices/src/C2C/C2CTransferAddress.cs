/*
 * Names one end of a transfer: the cloud with its credentials, three bucket fields, a key, a
 * region and an id.
 */
namespace TorraRix.Services.C2C
{

    public struct C2CTransferAddress
    {
        public C2CCloud Cloud { get; set; }
        public string Bucket { get; set; }
        public string Bucketname { get; set; }
        public string Bucketid { get; set; }
        public string Key { get; set; }
        public string Region { get; set; }
        public string Id { get; set; }
    }
}
