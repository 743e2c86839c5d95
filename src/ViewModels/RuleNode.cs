/*
 * Wraps one CleanRule for display, passing its name, warning and admin flag through, and holds
 * per-rule check, status, kind and found counts.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CleanSweep.Core.Models;

namespace CleanSweep.App.ViewModels;

public sealed partial class RuleNode : ObservableObject
{
    public RuleNode(CategoryNode parent, CleanRule rule)
    {
        Parent = parent;
        Rule = rule;
    }

    public CategoryNode Parent { get; }
    public CleanRule Rule { get; }
    public string Name => Rule.Name;
    public string? Warning => Rule.Warning;
    public bool HasWarning => !string.IsNullOrEmpty(Rule.Warning);
    public bool RequiresAdmin => Rule.RequiresAdmin;

    [ObservableProperty]
    private bool isChecked;

    [ObservableProperty]
    private string status = "";

    [ObservableProperty]
    private FindingKind kind;

    [ObservableProperty]
    private long bytesFound;

    [ObservableProperty]
    private long filesFound;

    /// <summary>
    /// Runs after each IsChecked change, so toggling one rule makes the parent recount its mixed,
    /// all or none state.
    /// </summary>
    partial void OnIsCheckedChanged(bool value)
    {
        Parent.RefreshTriState();
    }
}
