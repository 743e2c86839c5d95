/*
 * Holds a named group of RuleNode items and keeps a three-state check value in step with them:
 * RefreshTriState counts the checked rules, and SetAll sets every rule and then recounts.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CleanSweep.App.ViewModels;

public sealed partial class CategoryNode : ObservableObject
{
    public CategoryNode(string id, string name, string glyph)
    {
        Id = id;
        Name = name;
        Glyph = glyph;
    }

    public string Id { get; }
    public string Name { get; }
    public string Glyph { get; }

    public ObservableCollection<RuleNode> Rules { get; } = new();

    /// <summary>Tri-state parent checkbox: null when mixed, true when all checked, false when none.</summary>
    [ObservableProperty] private bool? isChecked = true;

    [ObservableProperty] private bool isExpanded;

    [ObservableProperty] private string status = "";

    [ObservableProperty] private FindingKind kind;

    public string RuleCountText => $"{Rules.Count} rules";

    public void RefreshTriState()
    {
        var checkedCount = Rules.Count(r => r.IsChecked);
        // Example: 2 of 3 checked gives null, 3 of 3 gives true, and 0 gives false, which is also
        // the result when Rules is empty.
        IsChecked = checkedCount == 0 ? false : checkedCount == Rules.Count ? true : null;
    }

    public void SetAll(bool value)
    {
        foreach (var rule in Rules)
        {
            rule.IsChecked = value;
        }

        // Recounting here still sets IsChecked when Rules is empty or no rule value changed.
        RefreshTriState();
    }
}
