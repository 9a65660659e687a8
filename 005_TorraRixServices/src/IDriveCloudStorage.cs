/*
 * One storage entry exposed through ICloudStorage; Id and Region default to empty strings, while
 * Name and CreationDate stay null until set.
 */
using TorraRix.Cloud.Storage;
using System;
using System.Text.Json.Serialization;

namespace TorraRix.Services;
internal class IDriveCloudStorage : ICloudStorage
{
    public string Name { get; set; }
    public double Size { get; set; }
    public DateTime? CreationDate { get; set; }
    public string Id { get; set; } = "";
    public string Region { get; set; } = "";
}
