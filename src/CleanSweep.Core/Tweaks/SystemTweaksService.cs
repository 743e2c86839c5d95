namespace CleanSweep.Core.Tweaks;

public enum TweakCategory { Privacy, Performance, Gaming }

public sealed class SystemTweak
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public TweakCategory Category { get; init; }
    public bool RequiresAdmin { get; init; }
}

/// <summary>A tweak's live state; null when it cannot be read.</summary>
public sealed record TweakState(bool? IsEnabled);

public static class SystemTweaksService
{
    public static IEnumerable<SystemTweak> All => throw new NotImplementedException();

    public static TweakState Read(SystemTweak t) => throw new NotImplementedException();

    public static (bool Ok, string Message) Apply(SystemTweak t, bool enable) => throw new NotImplementedException();
}
