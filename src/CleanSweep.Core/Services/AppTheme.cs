/*
 * The app's theme choices; settings store the name and fall back to System.
 */
namespace CleanSweep.Core.Services;

public enum AppTheme
{
    System,
    Light,
    Dark,
}
