/*
 * Wraps the result of comparing materials: untyped frame, audio and material entries, plus maximum
 * frame and audio distance values.
 */
using System.Collections.Generic;

namespace TorraRix.Services;
public class ComparisonResult
{
    public CompareMaterialsResponse ComparisonResults { get; set; }
}

public class CompareMaterialsResponse
{
    public List<object> FrameComparisons { get; set; }
    public List<object> AudioComparisons { get; set; }
    public List<object> Materials { get; set; }
    public float MaxFrameDistance { get; set; }
    public float MaxAudioDistance { get; set; }
}
