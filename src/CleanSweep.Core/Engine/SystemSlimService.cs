namespace CleanSweep.Core.Engine;

/// <summary>An optional Windows component that can be removed by deleting its folders.</summary>
public sealed class SlimComponent
{
    public string Glyph { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Suggestion { get; init; } = "";
    public bool SafeDefault { get; init; }
    public bool RequiresAdmin { get; init; }
    /// <summary>Its folders, with environment variables.</summary>
    public IEnumerable<string> Paths { get; init; } = [];
    public bool Present { get; set; }
    public long Bytes { get; set; }
}

public static class SystemSlimService
{
    public static IEnumerable<SlimComponent> BuildComponents() => throw new NotImplementedException();

    /// <summary>Sets <see cref="SlimComponent.Present"/> and <see cref="SlimComponent.Bytes"/>.</summary>
    public static void Measure(SlimComponent c) => throw new NotImplementedException();
}
