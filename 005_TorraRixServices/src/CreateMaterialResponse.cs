/*
 * Reply to material creation; both durations are nullable, so absent values stay null, unlike
 * Material, whose float durations default to zero.
 */
using System;

namespace TorraRix.Services;
public class CreateMaterialResponse
{
    public MaterialResponse Material { get; set; }
}

public class MaterialResponse
{
    public int Id { get; set; }
    public string Identifier { get; set; }
    public string Title { get; set; }
    public float? DetectedDuration { get; set; }
    public float? ExpectedDuration { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
