using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CleanSweep.App.ViewModels;

/// <summary>A release note shown in the Message Center.</summary>
public sealed record ReleaseNote(string Version, DateOnly Date, string Title, string Body);

/// <summary>
/// Drives the app shell: the selected tab, the right side panel and the
/// Message Center. SelectTabCommand lets any view switch tabs through one
/// entry point.
/// </summary>
public sealed partial class ShellViewModel : ObservableObject
{
    public ShellViewModel()
    {
    }

    /// <summary>The right side panel.</summary>
    public SidePanelViewModel SidePanel { get; } = new();

    // Set by SelectTab().
    [ObservableProperty]
    private ShellTab selectedTab;

    /// <summary>Release-notes history, surfaced in the Message Center. Empty (hidden) until notes are added.</summary>
    public IReadOnlyList<ReleaseNote> ReleaseNotes { get; } = System.Array.Empty<ReleaseNote>();

    /// <summary>Whether the Message Center's release-notes section has any entries to show.</summary>
    public bool HasReleaseNotes => ReleaseNotes.Count > 0;

    /// <summary>Opens the Message Center.</summary>
    [RelayCommand]
    private void OpenMessageCenter() => IsMessageCenterOpen = true;

    /// <summary>Whether the Message Center is open.</summary>
    [ObservableProperty]
    private bool isMessageCenterOpen;

    /// <summary>Muted placeholder shown when the message center has no messages yet.</summary>
    [ObservableProperty]
    private string messageCenterEmptyText = "You're all caught up! No unread messages.";

    [RelayCommand]
    private void SelectTab(string tab)
    {
        // The parse is case-sensitive, so a name that differs only in case fails. Any unparseable
        // string leaves the current tab as it is. A numeric string also parses, even to a value no
        // ShellTab member defines.
        if (System.Enum.TryParse<ShellTab>(tab, out var parsed))
        {
            // The change notification fires only if the parsed tab differs from the current one.
            SelectedTab = parsed;
        }
    }
}
