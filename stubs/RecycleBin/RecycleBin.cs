// Stand-in for the Windows Recycle Bin (SHFileOperation), compiled instead of
// src/CleanSweep.Core/Engine/RecycleBin.cs off Windows. The bin is the folder named by
// $CLEANSWEEP_RECYCLE_BIN; each item moves there under a new name, beside a "<name>.path" file that
// holds where it came from, as the real bin keeps an $I file beside each $R item.
namespace CleanSweep.Core.Engine;

internal static class RecycleBin
{
    public static bool Send(string path)
    {
        if (Environment.GetEnvironmentVariable("CLEANSWEEP_RECYCLE_BIN") is not { Length: > 0 } bin) return false;
        try
        {
            Directory.CreateDirectory(bin);
            var full = Path.GetFullPath(path);
            var item = Path.Combine(bin, "$R" + Guid.NewGuid().ToString("N")[..8] + Path.GetExtension(full));
            if (Directory.Exists(full)) Directory.Move(full, item);
            else File.Move(full, item);
            File.WriteAllText(item + ".path", full);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
