namespace CleanSweep.Core.Engine;

/// <summary>The Windows Recycle Bin, through the shell (SHFileOperation).</summary>
internal static class RecycleBin
{
    /// <summary>Moves a file or folder to the Recycle Bin; false when it could not.</summary>
    public static bool Send(string path) => throw new NotImplementedException();
}
