/*
 * Material record used in listings, with a country code and a media Url; its durations are plain
 * floats, so missing values become 0, not null as in MaterialResponse.
 */
using TorraRix.Common;
using TorraRix.Data;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorraRix.Services;
public class Material : IDTO
{
    public int Id { get; set; }
    public string CountryCode { get; set; }
    public string Identifier { get; set; }
    public string Title { get; set; }
    public float DetectedDuration { get; set; }
    public float ExpectedDuration { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string Url { get; set; }
}
