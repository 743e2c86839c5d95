namespace CleanSweep.App.ViewModels;

/// <summary>What a rule's or category's last scan found.</summary>
public enum FindingKind
{
    None,
    Scanning,
    Empty,
    Found,
    Clean,
}
