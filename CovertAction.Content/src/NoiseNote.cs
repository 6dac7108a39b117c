namespace CovertAction.Content;

/// <summary>One note of a noise sound in the IBM speaker driver.</summary>
public sealed class NoiseNote
{
    public required ushort Priority { get; init; }

    public required ushort Duration { get; set; }

    public required ushort NoiseMask { get; set; }

    public required ushort Divisor { get; init; }

    public required ushort Glide { get; init; }

    /// <summary>
    /// A zero mask marks a rest, which has no divisor or glide words.
    /// </summary>
    public bool IsRest => this.NoiseMask == 0;
}
