using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Lanrotor.Data;

/// <summary>
/// Stellt sicher, dass die DB unserem aktuellen Modell entspricht — ohne EF-Migrations
/// (die würden die bestehenden, für EnsureCreated angelegten Tabellen als kaputt markieren).
/// • Neue Tabellen (Plans/PlanEntries) per CREATE TABLE … IF NOT EXISTS (mit exakt dem vom
///   EF-Code-First-Modell verwendeten Namen, sonst crasht der nächste Query mit "no such table").
/// • Neue Spalten auf Songs/PlanEntries nachziehen, falls eine alte DB nur die früheren,
///   reduzierten Spalten kennt (ALTER TABLE … ADD COLUMN).
/// </summary>
public static class SchemaUpgrader
{
    public static void EnsureUpToDate(LanrotorDbContext db)
    {
        // The context's own connection is reused; it is opened only if closed and closed again
        // afterwards, leaving EF's state as found.
        var conn = (SqliteConnection)db.Database.GetDbConnection();
        var wasClosed = conn.State != System.Data.ConnectionState.Open;
        if (wasClosed) conn.Open();
        try
        {
            // EF-Core-Default-Tabellenname für DbSet<ServicePlan> ist "Plans", für
            // PlanEntry ist es "PlanEntries". Genau diese Namen müssen EF-fähig sein.
            Exec(conn, "CREATE TABLE IF NOT EXISTS \"Plans\" (\n" +
                "    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_Plans\" PRIMARY KEY AUTOINCREMENT,\n" +
                "    \"Name\" TEXT NOT NULL,\n" +
                "    \"Date\" TEXT NOT NULL,\n" +
                "    \"Notes\" TEXT NULL,\n" +
                "    \"ModifiedAt\" TEXT NOT NULL\n" +
                ");");
            // Both tables are created before the column checks below, which skip any table that
            // does not exist.
            Exec(conn, "CREATE TABLE IF NOT EXISTS \"PlanEntries\" (\n" +
                "    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_PlanEntries\" PRIMARY KEY AUTOINCREMENT,\n" +
                "    \"PlanId\" INTEGER NOT NULL,\n" +
                "    \"Order\" INTEGER NOT NULL,\n" +
                "    \"SongId\" INTEGER NULL,\n" +
                "    \"Title\" TEXT NOT NULL,\n" +
                "    \"SungBlocks\" TEXT NULL,\n" +
                "    \"ShowSecondary\" INTEGER NOT NULL DEFAULT 1,\n" +
                "    \"Note\" TEXT NULL,\n" +
                "    CONSTRAINT \"FK_PlanEntries_Plans_PlanId\" FOREIGN KEY (\"PlanId\") REFERENCES \"Plans\" (\"Id\") ON DELETE CASCADE\n" +
                ");");

            // Spalten, die beim ursprünglichen EnsureCreated evtl. fehlten:
            EnsureColumn(conn, "Songs", "TitleLang2", "TEXT");
            EnsureColumn(conn, "Songs", "OriginalTitle", "TEXT");
            EnsureColumn(conn, "Songs", "NatCopyright", "TEXT");
            EnsureColumn(conn, "Songs", "AddCopyrightInfo", "TEXT");
            EnsureColumn(conn, "Songs", "Rights", "TEXT");
            EnsureColumn(conn, "Songs", "BibleRef", "TEXT");
            EnsureColumn(conn, "Songs", "Keywords", "TEXT");
            EnsureColumn(conn, "Songs", "Comments", "TEXT");
            EnsureColumn(conn, "Songs", "BackgroundImage", "TEXT");
            EnsureColumn(conn, "Songs", "DefaultFontSize", "REAL");
            // SQLite only adds a NOT NULL column that has a non-null default; existing rows get 0.
            EnsureColumn(conn, "Songs", "IsReadingManual", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(conn, "SongLines", "IsResponse", "INTEGER NOT NULL DEFAULT 0");
            // These three are already in the CREATE above and matter only for PlanEntries tables
            // made earlier without them.
            EnsureColumn(conn, "PlanEntries", "SungBlocks", "TEXT");
            EnsureColumn(conn, "PlanEntries", "Note", "TEXT");
            // Existing entries get 1, matching the CREATE default.
            EnsureColumn(conn, "PlanEntries", "ShowSecondary", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumn(conn, "PlanEntries", "ImagesJson", "TEXT");
            EnsureColumn(conn, "PlanEntries", "PresentationJson", "TEXT");
            EnsureColumn(conn, "PlanEntries", "SongIdentityKey", "TEXT");
            EnsureColumn(conn, "Plans", "CloudKey", "TEXT");
            EnsureColumn(conn, "Plans", "IsShared", "INTEGER NOT NULL DEFAULT 0");
        }
        finally
        {
            if (wasClosed) conn.Close();
        }
    }

    private static void Exec(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static void EnsureColumn(SqliteConnection conn, string table, string column, string type)
    {
        // A missing table is left alone; this never creates tables.
        if (!TableExists(conn, table)) return;
        bool present = false;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $"PRAGMA table_info(\"{table}\");";
            using var r = cmd.ExecuteReader();
            // Column 1 of table_info is the name; case is ignored because SQLite identifiers are
            // case-insensitive.
            while (r.Read()) if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase)) { present = true; break; }
        }
        // Existing rows take the type's DEFAULT, or NULL if it has none.
        if (!present) Exec(conn, $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {type};");
    }

    private static bool TableExists(SqliteConnection conn, string table)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$n;";
        cmd.Parameters.AddWithValue("$n", table);
        // Convert copes with whatever numeric type the boxed count comes back as.
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }
}
