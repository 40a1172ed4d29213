/*
 * Exercises LocalStore over a SQLite file inside a temporary folder that is disposed after each
 * test. OpenAsync creates and initializes the store, which every test needs before it reads or
 * writes. The tests cover overwriting and missing settings, note search and ordering, and backup
 * and restore. They also check that a rejected restore leaves both the current notes and the
 * folder contents unchanged.
 */
using Microsoft.Data.Sqlite;
using ValroRia.Core.Models;
using ValroRia.Infrastructure.Persistence;

namespace ValroRia.Tests;

public class LocalStoreTests
{
    /// <summary>
    /// InitializeAsync completes before the store is handed out, so callers never touch an
    /// uninitialized database.
    /// </summary>
    private static async Task<LocalStore> OpenAsync(TempFolder folder)
    {
        var store = new LocalStore(Path.Combine(folder.Path, "local.db"));
        await store.InitializeAsync();
        return store;
    }

    /// <summary>
    /// Each note is stamped with a fixed date and a minute, so the minute argument alone sets the
    /// time order: 1 is the oldest, 5 the newest.
    /// </summary>
    private static Note At(string id, string title, bool pinned, int minute) => new(id, title, "", pinned, false, new DateTimeOffset(2026, 1, 1, 0, minute, 0, TimeSpan.Zero));

    [Fact]
    public async Task SettingsRoundTripAndAbsentKeyIsNull()
    {
        using var folder = new TempFolder();
        var store = await OpenAsync(folder);
        await store.SetSettingAsync("api", "https://a");
        // A second write to the same key replaces the first value rather than adding another
        // entry.
        await store.SetSettingAsync("api", "https://b");
        Assert.Equal("https://b", await store.GetSettingAsync("api"));
        Assert.Null(await store.GetSettingAsync("missing"));
    }

    [Fact]
    public async Task NotesAreFoundInAnyCaseOrderedPinnedFirstAndDeleted()
    {
        using var folder = new TempFolder();
        var store = await OpenAsync(folder);
        await store.SaveNoteAsync(At("old-pinned", "Старый", true, 1));
        await store.SaveNoteAsync(At("new", "Новый", false, 3));
        await store.SaveNoteAsync(At("newest", "Свежий", false, 5) with { Content = "Список ПОКУПОК" });

        // An empty query returns every note. The pinned note comes first even though it is the
        // oldest; the rest follow newest first, so minute 5 precedes minute 3.
        Assert.Equal(["old-pinned", "newest", "new"], (await store.SearchNotesAsync("")).Select(note => note.Id));
        // Search matches content as well as titles and ignores case in Cyrillic text: a lowercase
        // query finds uppercase content, and an uppercase query finds a mixed-case title.
        Assert.Equal("newest", Assert.Single(await store.SearchNotesAsync("покупок")).Id);
        Assert.Equal("new", Assert.Single(await store.SearchNotesAsync("НОВЫЙ")).Id);

        await store.DeleteNoteAsync("new");
        Assert.DoesNotContain(await store.SearchNotesAsync(""), note => note.Id == "new");
    }

    [Fact]
    public async Task RestoreBringsBackTheBackupAndKeepsTheEarlierDatabase()
    {
        using var folder = new TempFolder();
        var store = await OpenAsync(folder);
        await store.SaveNoteAsync(At("kept", "В копии", false, 1));
        var backup = Path.Combine(folder.Path, "backup.db");
        await store.BackupAsync(backup);
        await store.SaveNoteAsync(At("later", "После копии", false, 2));

        // Restore replaces the current data with the backup, so the note saved after the backup
        // disappears.
        await store.RestoreAsync(backup);

        Assert.Equal(["kept"], (await store.SearchNotesAsync("")).Select(note => note.Id));
        // The database as it was before the restore is kept as exactly one file whose name is the
        // database name plus a before-restore suffix. Opening that file shows both notes.
        var earlier = Assert.Single(Directory.GetFiles(folder.Path, "local.db.before-restore-*"));
        var previous = new LocalStore(earlier);
        Assert.Equal(2, (await previous.SearchNotesAsync("")).Count);
    }

    [Fact]
    public async Task RestoringAFileThatIsNotADatabaseChangesNothing()
    {
        using var folder = new TempFolder();
        var store = await OpenAsync(folder);
        await store.SaveNoteAsync(At("mine", "Моя", false, 1));
        var text = Path.Combine(folder.Path, "notes.db");
        // The text is long enough to fill a file header, so restore has to reject it by its
        // content and not by its size.
        await File.WriteAllTextAsync(text, "not a database, just text that is long enough to be read as a header");
        var notesOnly = Path.Combine(folder.Path, "notes-only.db");
        // Pooling=False releases the file as soon as the connection is disposed. The file becomes
        // a real SQLite database that has a notes table but nothing else, so restore must check
        // the schema and not only the file format.
        using (var connection = new SqliteConnection($"Data Source={notesOnly};Pooling=False"))
        {
            connection.Open();
            new SqliteCommand("CREATE TABLE notes (id TEXT)", connection).ExecuteNonQuery();
        }

        await Assert.ThrowsAsync<InvalidDataException>(() => store.RestoreAsync(text));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.RestoreAsync(notesOnly));

        Assert.Equal(["mine"], (await store.SearchNotesAsync("")).Select(note => note.Id));
        // No before-restore file exists afterwards, which shows both rejections happen before the
        // current database is moved aside.
        Assert.Empty(Directory.GetFiles(folder.Path, "local.db.before-restore-*"));
    }
}
