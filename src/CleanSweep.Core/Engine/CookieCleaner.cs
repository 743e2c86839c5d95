using Microsoft.Data.Sqlite;

namespace CleanSweep.Core.Engine;

/// <summary>The trusted-site list, and cleaning browser cookie stores around it.</summary>
public static class CookieCleaner
{
    private static string TrustedFile => Path.Combine(AppPaths.DataDirectory, "trusted-sites.txt");

    public static List<string> LoadTrusted() => File.Exists(TrustedFile)
        ? File.ReadAllLines(TrustedFile).Select(Normalize).Where(s => s.Length > 0).Distinct().ToList()
        : [];

    public static void SaveTrusted(IEnumerable<string> sites)
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        File.WriteAllLines(TrustedFile, sites.Select(Normalize).Where(s => s.Length > 0).Distinct().Order());
    }

    public static IEnumerable<string> Popular =>
    [
        "google.com", "youtube.com", "microsoft.com", "live.com", "office.com", "outlook.com", "apple.com",
        "amazon.com", "facebook.com", "instagram.com", "x.com", "linkedin.com", "github.com", "netflix.com", "paypal.com",
    ];

    /// <summary>"https://www.Example.com/path" → "example.com"; "" for input that is no site.</summary>
    public static string Normalize(string input)
    {
        var text = input.Trim();
        if (!text.Contains("://")) text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.HostNameType != UriHostNameType.Dns) return "";
        var host = uri.IdnHost.Trim('.').ToLowerInvariant();
        if (host.StartsWith("www.")) host = host[4..];
        return host.Contains('.') ? host : "";
    }

    /// <summary>True when a cookie's host is a trusted site or a subdomain of one (".mail.example.com" for "example.com").</summary>
    internal static bool IsTrusted(string? host, IReadOnlyList<string> trusted)
    {
        var h = (host ?? "").TrimStart('.').ToLowerInvariant();
        return trusted.Any(s => h == s || h.EndsWith("." + s));
    }

    /// <summary>The cookies of a store that cleaning would remove, and a share of the store's size for them.</summary>
    internal static (int Count, long Bytes) Count(string store, IReadOnlyList<string> trusted)
    {
        using var db = Open(store, SqliteOpenMode.ReadOnly, trusted);
        var (table, column) = Schema(store);
        var total = Scalar(db, $"SELECT count(*) FROM {table}");
        var count = Scalar(db, $"SELECT count(*) FROM {table} WHERE NOT cs_trusted({column})");
        return ((int)count, total == 0 ? 0 : new FileInfo(store).Length * count / total);
    }

    /// <summary>Removes every cookie of an untrusted site; returns how many went and the bytes the store shrank by.</summary>
    internal static (int Removed, long Freed) Clean(string store, bool overwrite)
    {
        var before = new FileInfo(store).Length;
        int removed;
        using (var db = Open(store, SqliteOpenMode.ReadWrite, LoadTrusted()))
        {
            var (table, column) = Schema(store);
            // Safe deletion: SQLite overwrites the deleted rows' content instead of leaving it in free pages.
            if (overwrite) Execute(db, "PRAGMA secure_delete = ON");
            removed = Execute(db, $"DELETE FROM {table} WHERE NOT cs_trusted({column})");
            if (removed > 0) Execute(db, "VACUUM");
        }
        return (removed, Math.Max(0, before - new FileInfo(store).Length));
    }

    // Chromium keeps cookies in "Cookies" (table cookies, host_key); Firefox in "cookies.sqlite" (moz_cookies, host).
    private static (string Table, string Column) Schema(string store) =>
        Path.GetFileName(store).Equals("cookies.sqlite", StringComparison.OrdinalIgnoreCase) ? ("moz_cookies", "host") : ("cookies", "host_key");

    private static SqliteConnection Open(string store, SqliteOpenMode mode, IReadOnlyList<string> trusted)
    {
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = store, Mode = mode, Pooling = false }.ToString());
        db.Open();
        db.CreateFunction("cs_trusted", (string? host) => IsTrusted(host, trusted));
        return db;
    }

    private static long Scalar(SqliteConnection db, string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        return (long)cmd.ExecuteScalar()!;
    }

    private static int Execute(SqliteConnection db, string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteNonQuery();
    }
}
