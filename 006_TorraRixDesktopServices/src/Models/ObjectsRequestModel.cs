/*
 * Pairs a cloud account with the object-listing request to run against it.
 */
using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Models;

public struct ObjectsRequestModel
{
    public CloudAccount Account { get; set; }
    public ListObjectsRequestModel Request { get; set; }
}
