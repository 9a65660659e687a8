/*
 * Value-type body for adding one material; unset strings default to null and duration to zero.
 */
namespace TorraRix.Desktop.Services.Models;

public struct AddMaterialRequest
{
    public string Title { get; set; }
    public Guid CloudAccountId { get; set; }
    public string StorageName { get; set; }
    public string Key { get; set; }
    public float ExpectedDuration { get; set; }    
}
