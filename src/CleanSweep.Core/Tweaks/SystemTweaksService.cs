/*
 * Describes a fixed set of registry tweaks and reads or changes each one in the 64-bit view of
 * HKCU, or of HKLM for machine-wide tweaks. Read compares the value's data with the tweak's "on"
 * data as text. Apply writes the "on" or "off" data, or deletes the value when "off" is null.
 */
using System.Security;
using Microsoft.Win32;

namespace CleanSweep.Core.Tweaks;

public enum TweakCategory { Privacy, Performance, Gaming }

public sealed class SystemTweak
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public TweakCategory Category { get; init; }
    /// <summary>A machine-wide (HKLM) setting; otherwise the user's own (HKCU).</summary>
    public bool RequiresAdmin { get; init; }

    /// <summary>
    /// Key is the subkey path under the chosen hive, and Value is the name of the registry value
    /// inside it.
    /// </summary>
    internal string Key { get; init; } = "";
    internal string Value { get; init; } = "";
    /// <summary>The data when the tweak is on.</summary>
    internal object On { get; init; } = 1;
    /// <summary>The data when it is off; null removes the value.</summary>
    internal object? Off { get; init; }
    /// <summary>Windows' default, when the value is absent, is the tweak's "on" state.</summary>
    internal bool OnWhenAbsent { get; init; }
}

/// <summary>A tweak's live state; null when it cannot be read.</summary>
public sealed record TweakState(bool? IsEnabled);

public static class SystemTweaksService
{
    /// <summary>
    /// Tweaks without explicit On and Off use 1 for on and remove the value for off, as the
    /// search-suggestion and telemetry policies here do.
    /// </summary>
    public static IEnumerable<SystemTweak> All { get; } =
    [
        new() { Name = "Turn off the advertising ID", Description = "Apps can't use your advertising ID to show personalised ads.",
            Category = TweakCategory.Privacy, Key = @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", Value = "Enabled", On = 0, Off = 1 },
        new() { Name = "Turn off tailored experiences", Description = "Microsoft doesn't use your diagnostic data for personalised tips and offers.",
            Category = TweakCategory.Privacy, Key = @"Software\Microsoft\Windows\CurrentVersion\Privacy", Value = "TailoredExperiencesWithDiagnosticDataEnabled", On = 0, Off = 1 },
        new() { Name = "Turn off web results in Start search", Description = "Searching from Start looks only on this PC, not on the web.",
            Category = TweakCategory.Privacy, Key = @"Software\Policies\Microsoft\Windows\Explorer", Value = "DisableSearchBoxSuggestions" },
        new() { Name = "Send only required diagnostic data", Description = "Windows sends Microsoft only the diagnostic data it needs, for every user.",
            Category = TweakCategory.Privacy, RequiresAdmin = true, Key = @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", Value = "AllowTelemetry" },
        new() { Name = "Show file extensions", Description = "File Explorer shows endings such as .exe and .pdf, so disguised files stand out.",
            Category = TweakCategory.Performance, Key = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", Value = "HideFileExt", On = 0, Off = 1 },
        new() { Name = "Faster menus", Description = "Menus open after 100 ms instead of 400 ms.",
            Category = TweakCategory.Performance, Key = @"Control Panel\Desktop", Value = "MenuShowDelay", On = "100", Off = "400" },
        new() { Name = "Game Mode", Description = "Windows gives the game you are playing priority over background work.",
            Category = TweakCategory.Gaming, Key = @"Software\Microsoft\GameBar", Value = "AutoGameModeEnabled", On = 1, Off = 0, OnWhenAbsent = true },
        new() { Name = "Turn off background recording", Description = "Game Bar stops recording the last minutes of play in the background.",
            Category = TweakCategory.Gaming, Key = @"Software\Microsoft\Windows\CurrentVersion\GameDVR", Value = "HistoricalCaptureEnabled", On = 0, Off = 1, OnWhenAbsent = true },
    ];

    /// <summary>
    /// RegistryView.Registry64 keeps a 32-bit process from being redirected to the WOW6432Node copy
    /// of these keys.
    /// </summary>
    private static RegistryKey Hive(SystemTweak t) =>
        RegistryKey.OpenBaseKey(t.RequiresAdmin ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);

    public static TweakState Read(SystemTweak t)
    {
        try
        {
            // A missing key gives null data here, which reads the same as a missing value.
            using var key = Hive(t).OpenSubKey(t.Key);
            var data = key?.GetValue(t.Value);
            // Comparing as strings lets int data 0 match On = 0 and string data "100" match On =
            // "100", so a MenuShowDelay of "400" reads as off. An absent value takes OnWhenAbsent,
            // so Game Mode counts as on until it is written.
            return new(data is null ? t.OnWhenAbsent : data.ToString() == t.On.ToString());
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) { return new(null); }
    }

    public static (bool Ok, string Message) Apply(SystemTweak t, bool enable)
    {
        try
        {
            // CreateSubKey opens the key for writing and creates it if needed, so a policy whose
            // key doesn't exist yet can still be turned on.
            using var key = Hive(t).CreateSubKey(t.Key);
            // SetValue stores an int as a DWORD and a string as REG_SZ. A null Off removes the
            // value, and the false flag keeps an already missing value from throwing.
            if ((enable ? t.On : t.Off) is { } data) key.SetValue(t.Value, data);
            else key.DeleteValue(t.Value, false);
            return (true, $"{t.Name}: {(enable ? "on" : "off")}. Some changes show after you sign in again.");
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException)
        {
            // An access denial is reported as needing administrator rights, which HKLM tweaks
            // require; other IO errors return their own message.
            return (false, $"\"{t.Name}\" changes a setting for every user, so it needs administrator rights. Run the app as administrator and try again.");
        }
        catch (IOException ex) { return (false, ex.Message); }
    }
}
