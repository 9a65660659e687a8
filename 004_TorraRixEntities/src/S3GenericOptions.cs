/*
 * Holds connection options for a generic S3-compatible endpoint; its DefaultValue attributes are
 * only metadata, so a new instance starts with Ssl false and both enums at zero.
 */
using System.ComponentModel;

namespace TorraRix.Entities; 

public class S3GenericOptions {
    [DefaultValue(true)]
    public bool Ssl { get; set; }
    [DefaultValue(SignatureVersion.V4)]
    public SignatureVersion SignatureVersion { get; set; }
    [DefaultValue(AddressingModel.PathStyle)]
    public AddressingModel AddressingModel { get; set; }
    [DefaultValue(false)]
    public bool LocalNetwork { get; set; }
    [DefaultValue(false)]
    public bool DisableSslCertificateValidation { get; set; }
}
