namespace CleanSweep.Core.Engine;

/// <summary>The trusted-site list, and cleaning browser cookie stores around it.</summary>
public static class CookieCleaner
{
    public static List<string> LoadTrusted() => throw new NotImplementedException();
    public static void SaveTrusted(IEnumerable<string> sites) => throw new NotImplementedException();
    public static IEnumerable<string> Popular => throw new NotImplementedException();
    /// <summary>"https://www.Example.com/path" → "example.com"; "" for input that is no site.</summary>
    public static string Normalize(string input) => throw new NotImplementedException();
}
