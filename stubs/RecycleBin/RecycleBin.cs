// Stand-in for the Windows Recycle Bin (SHFileOperation), compiled instead of
// src/CleanSweep.Core/Engine/RecycleBin.cs off Windows.
namespace CleanSweep.Core.Engine;

internal static class RecycleBin
{
    public static bool Send(string path) => throw new NotImplementedException();
}
