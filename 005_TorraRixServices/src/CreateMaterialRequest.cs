/*
 * Material fields sent when registering media, wrapped under Material by SendMaterialRequest;
 * without attributes, JSON names follow the serializer's naming policy.
 */
namespace TorraRix.Services;
public class SendMaterialRequest
{
    public CreateMaterialRequest Material { get; set; }
}
public class CreateMaterialRequest
{
    public string Identifier { get; set; }
    public float ExpectedDuration { get; set; }
    public string CountryCode { get; set; }
    public string Title { get; set; }
    public string MediaUrl { get; set; }
    
    public bool Match { get; set; }
}
