/*
 * Stores settings and notes in one SQLite file, opening a new connection for each call, and
 * InitializeAsync must run first to create both tables. Settings are key/value upserts. Notes are
 * upserted by id and filtered in memory for search. The whole database can be copied out with
 * SQLite's online backup, or replaced by a checked file while the previous one is kept beside it.
 */
using Microsoft.Data.Sqlite;
using ValroRia.Core.Models;

namespace ValroRia.Infrastructure.Persistence;

/// <summary>The local SQLite database behind settings and notes, with backup and restore.</summary>
public sealed class LocalStore(string path)
{
    private readonly string connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();

    private async Task<SqliteConnection> OpenAsync(string? source = null)
    {
        var connection = new SqliteConnection(source ?? connectionString);
        await connection.OpenAsync();
        return connection;
    }

    /// <summary>
    /// Values are bound as named parameters, so text is never spliced into the SQL. Returns the
    /// affected row count.
    /// </summary>
    private static async Task<int> ExecuteAsync(SqliteConnection connection, string sql, params (string Name, object Value)[] values)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        return await command.ExecuteNonQueryAsync();
    }

    public async Task InitializeAsync()
    {
        using var connection = await OpenAsync();
        // Can run on every start: existing tables and their rows are left as they are.
        await ExecuteAsync(connection, """
            CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS notes (id TEXT PRIMARY KEY, title TEXT NOT NULL, content TEXT NOT NULL,
                pinned INTEGER NOT NULL, favorite INTEGER NOT NULL, updated_at TEXT NOT NULL);
            """);
    }

    public async Task<string?> GetSettingAsync(string key)
    {
        using var connection = await OpenAsync();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM settings WHERE key = $key";
        command.Parameters.AddWithValue("$key", key);
        // A missing key gives null, since the scalar is null and the as cast keeps it null.
        return await command.ExecuteScalarAsync() as string;
    }

    public async Task SetSettingAsync(string key, string value)
    {
        using var connection = await OpenAsync();
        // A row with the same key is overwritten.
        await ExecuteAsync(connection, "INSERT OR REPLACE INTO settings (key, value) VALUES ($key, $value)", ("$key", key), ("$value", value));
    }

    public async Task SaveNoteAsync(Note note)
    {
        using var connection = await OpenAsync();
        // Times are stored in UTC, so their text sorts in time order.
        await ExecuteAsync(connection, "INSERT OR REPLACE INTO notes (id, title, content, pinned, favorite, updated_at) VALUES ($id, $title, $content, $pinned, $favorite, $updated)",
            ("$id", note.Id), ("$title", note.Title), ("$content", note.Content), ("$pinned", note.Pinned), ("$favorite", note.Favorite),
            ("$updated", note.UpdatedAt.ToUniversalTime().ToString("O")));
    }

    /// <summary>
    /// The query is matched in .NET, not with LIKE, because SQLite's LIKE folds only ASCII case and
    /// would miss Cyrillic text in another case.
    /// </summary>
    public async Task<IReadOnlyList<Note>> SearchNotesAsync(string query)
    {
        using var connection = await OpenAsync();
        using var command = connection.CreateCommand();
        // Pinned notes come first, then the newest within each group.
        command.CommandText = "SELECT id, title, content, pinned, favorite, updated_at FROM notes ORDER BY pinned DESC, updated_at DESC";
        var term = query.Trim();
        var notes = new List<Note>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // updated_at is round-trip text read back as DateTimeOffset, and the flags were stored
            // as integers 0 and 1.
            var note = new Note(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetBoolean(3), reader.GetBoolean(4), reader.GetDateTimeOffset(5));
            // An empty or all-space query returns every note. Because the comparison folds case
            // beyond ASCII, "заметка" matches "ЗАМЕТКА".
            if (term.Length == 0 || note.Title.Contains(term, StringComparison.OrdinalIgnoreCase) || note.Content.Contains(term, StringComparison.OrdinalIgnoreCase))
                notes.Add(note);
        }
        return notes;
    }

    public async Task DeleteNoteAsync(string id)
    {
        using var connection = await OpenAsync();
        await ExecuteAsync(connection, "DELETE FROM notes WHERE id = $id", ("$id", id));
    }

    public async Task BackupAsync(string target)
    {
        using var connection = await OpenAsync();
        // Unpooled, so the target file is released when this connection is disposed.
        // BackupDatabase replaces the target's contents with a copy of the live database.
        using var destination = await OpenAsync(new SqliteConnectionStringBuilder { DataSource = target, Pooling = false }.ToString());
        connection.BackupDatabase(destination);
    }

    /// <summary>
    /// The chosen file must be a SQLite database holding both tables; anything else is refused
    /// before local.db is touched. The current database is kept beside local.db, then replaced.
    /// </summary>
    public async Task RestoreAsync(string source)
    {
        try
        {
            // Opened read-only and unpooled, so the candidate is neither changed nor kept open. A
            // file that is not SQLite makes the query throw SqliteException, which becomes the
            // message below.
            using var candidate = await OpenAsync(new SqliteConnectionStringBuilder { DataSource = source, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            using var command = candidate.CreateCommand();
            // The count is 2 only when both table names exist; 0 or 1 means some other database.
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('settings', 'notes')";
            if (Convert.ToInt32(await command.ExecuteScalarAsync()) != 2) throw new InvalidDataException("В файле нет таблиц заметок и настроек ValroRia.");
        }
        catch (SqliteException)
        {
            throw new InvalidDataException("Файл не является резервной копией ValroRia.");
        }
        // Pooled connections hold the file open, and Windows won't replace a file that is open.
        SqliteConnection.ClearAllPools();
        // The copy's name carries a yyyyMMddHHmmss UTC stamp. Overwrite is on, so a second restore
        // within the same second replaces that copy.
        File.Copy(path, $"{path}.before-restore-{DateTime.UtcNow:yyyyMMddHHmmss}", true);
        // Replaces the live file, so connections opened after this see the restored data.
        File.Copy(source, path, true);
    }
}
