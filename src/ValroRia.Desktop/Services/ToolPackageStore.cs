/*
 * Keeps a catalogue of ZIP tool packages in a tools folder under the data directory. Local files
 * and HTTPS downloads both go through ImportAsync, which checks size, entry count and entry names,
 * then copies the archive under a new id and appends a record to catalog.json. A download is first
 * streamed to a temporary file under a byte limit and deleted afterwards. Later calls reach the
 * stored copy through PackagePath, either to list its .py and .sh entries or to extract it into a
 * fresh temporary folder, rechecking every path.
 */
using System.IO.Compression;
using System.Text.Json;

namespace ValroRia.Desktop.Services;

/// <summary>
/// The catalogue of imported ZIP tool packages: the archives and catalog.json live in a folder under
/// the data directory. Importing only checks and copies an archive; nothing is extracted or run.
/// </summary>
public sealed class ToolPackageStore(string dataDirectory)
{
    /// <summary>
    /// 50 MiB, i.e. 52,428,800 bytes. It is compared with the file size on import and with the
    /// running byte count during a download.
    /// </summary>
    private const long MaxArchiveBytes = 50 * 1024 * 1024;
    /// <summary>
    /// Checked in ImportAsync before any entry name is inspected.
    /// </summary>
    private const int MaxEntries = 2_000;
    private const string TooLarge = "ZIP-файл больше 50 МБ.";
    /// <summary>
    /// Static, so every store instance shares one client and its connections.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly string folder = Path.Combine(dataDirectory, "tools");
    private string CatalogPath => Path.Combine(folder, "catalog.json");

    /// <summary>
    /// A missing catalogue means no packages yet, and a JSON null also gives an empty list.
    /// Malformed JSON throws from the deserializer.
    /// </summary>
    public async Task<IReadOnlyList<ImportedToolPackage>> LoadAsync()
    {
        if (!File.Exists(CatalogPath)) return [];
        await using var stream = File.OpenRead(CatalogPath);
        return await JsonSerializer.DeserializeAsync<List<ImportedToolPackage>>(stream) ?? [];
    }

    /// <summary>
    /// The full local path is recorded as Source and the file name without extension as Name. The
    /// file is only read and copied, never moved.
    /// </summary>
    public Task<ImportedToolPackage> ImportFileAsync(string path) => ImportAsync(path, Path.GetFullPath(path), Path.GetFileNameWithoutExtension(path));

    /// <summary>
    /// Only absolute https URLs pass, after trimming, and a null url fails the same check. The
    /// temporary file gets a unique name and is deleted in finally whether the import succeeds or
    /// throws. ImportAsync has already copied it into the store by then.
    /// </summary>
    public async Task<ImportedToolPackage> ImportUrlAsync(string url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Укажите HTTPS-адрес ZIP-архива.");
        var download = Path.Combine(Path.GetTempPath(), $"ValroRia-{Guid.NewGuid():N}.zip");
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body is streamed and can be
            // cut off at the limit instead of being buffered whole.
            using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            await using (var source = await response.Content.ReadAsStreamAsync())
            await using (var target = File.Create(download))
            {
                // The limit is counted while reading, since a server may send no or a wrong length.
                var buffer = new byte[81_920];
                long total = 0;
                for (int read; (read = await source.ReadAsync(buffer)) > 0;)
                {
                    // The read that pushes the total past 52,428,800 bytes throws before its bytes
                    // are written. The partial temporary file is then removed by finally.
                    if ((total += read) > MaxArchiveBytes) throw new InvalidDataException(TooLarge);
                    await target.WriteAsync(buffer.AsMemory(0, read));
                }
            }
            var name = Path.GetFileNameWithoutExtension(uri.AbsolutePath);
            return await ImportAsync(download, uri.AbsoluteUri, name.Length > 0 ? name : uri.Host);
        }
        finally { File.Delete(download); }
    }

    /// <summary>
    /// Deletes the archive first, then rewrites the catalogue without that id. File.Delete does
    /// nothing when the archive is already gone, and GetFileName strips any directory part of the
    /// stored FileName.
    /// </summary>
    public async Task RemoveAsync(ImportedToolPackage package)
    {
        File.Delete(Path.Combine(folder, Path.GetFileName(package.FileName)));
        await SaveCatalogAsync([.. (await LoadAsync()).Where(item => item.Id != package.Id)]);
    }

    /// <summary>
    /// Runs on the thread pool because reading the central directory is synchronous. Names are only
    /// read, not checked, and are sorted ordinally, so "B.sh" comes before "a.py".
    /// </summary>
    public Task<IReadOnlyList<string>> ListLinuxEntryFilesAsync(ImportedToolPackage package, CancellationToken ct) => Task.Run<IReadOnlyList<string>>(() =>
    {
        using var archive = OpenArchive(PackagePath(package));
        return [.. archive.Entries.Select(entry => entry.FullName)
            .Where(name => name.EndsWith(".py", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".sh", StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.Ordinal)];
    }, ct);

    /// <summary>Extracts the package into a new temporary folder, checking every path again.</summary>
    public Task<string> ExtractTemporaryAsync(ImportedToolPackage package, CancellationToken ct) => Task.Run(() =>
    {
        // A new GUID-named folder per call, so extractions never share files. The returned folder
        // belongs to the caller, who can remove it with TryDeleteDirectory.
        var target = Path.Combine(Path.GetTempPath(), $"ValroRia-{Guid.NewGuid():N}");
        // The trailing separator stops a sibling folder with a longer name, such as ...-abc2 next
        // to ...-abc, from passing the StartsWith check.
        var root = Path.GetFullPath(target) + Path.DirectorySeparatorChar;
        try
        {
            using var archive = OpenArchive(PackagePath(package));
            foreach (var entry in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();
                CheckEntryName(entry.FullName);
                // GetFullPath resolves the combined path, and the prefix check below rejects any
                // result that lands outside the folder.
                var path = Path.GetFullPath(Path.Combine(target, entry.FullName));
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Путь в архиве выходит за пределы пакета.");
                // Directory entries, whose names end in '/', only create folders. ExtractToFile
                // does not overwrite, so a duplicated entry name throws.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                if (!entry.FullName.EndsWith('/')) entry.ExtractToFile(path);
            }
            return target;
        }
        catch
        {
            // On any failure or cancellation the partly filled folder is removed before the
            // exception continues.
            TryDeleteDirectory(target);
            throw;
        }
    }, ct);

    /// <summary>
    /// A missing folder raises DirectoryNotFoundException, an IOException, so it is ignored like a
    /// locked or denied one.
    /// </summary>
    public static void TryDeleteDirectory(string path)
    {
        try { Directory.Delete(path, true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private async Task<ImportedToolPackage> ImportAsync(string path, string source, string name)
    {
        // Size, count and every name are checked before anything is copied, so a refused archive
        // leaves the store and catalogue unchanged.
        if (new FileInfo(path).Length > MaxArchiveBytes) throw new InvalidDataException(TooLarge);
        int fileCount;
        using (var archive = OpenArchive(path))
        {
            if (archive.Entries.Count > MaxEntries) throw new InvalidDataException($"В ZIP-файле больше {MaxEntries} записей.");
            foreach (var entry in archive.Entries) CheckEntryName(entry.FullName);
            // Only file entries are counted; names ending in '/' are directories.
            fileCount = archive.Entries.Count(entry => !entry.FullName.EndsWith('/'));
        }
        Directory.CreateDirectory(folder);
        // The stored file is named after the id rather than the source, so archives from different
        // sources never clash in the folder.
        var id = Guid.NewGuid().ToString("N");
        var package = new ImportedToolPackage(id, name, source, id + ".zip", fileCount, DateTimeOffset.UtcNow);
        File.Copy(path, PackagePath(package));
        await SaveCatalogAsync([.. await LoadAsync(), package]);
        return package;
    }

    private async Task SaveCatalogAsync(IReadOnlyList<ImportedToolPackage> packages)
    {
        Directory.CreateDirectory(folder);
        // Written aside and then moved, so a failed write never leaves a half catalogue.
        await File.WriteAllTextAsync(CatalogPath + ".tmp", JsonSerializer.Serialize(packages));
        File.Move(CatalogPath + ".tmp", CatalogPath, true);
    }

    private string PackagePath(ImportedToolPackage package) => Path.Combine(folder, Path.GetFileName(package.FileName));

    private static ZipArchive OpenArchive(string path)
    {
        // Any InvalidDataException from ZipFile becomes this one message. Other IO errors pass
        // through unchanged.
        try { return ZipFile.OpenRead(path); }
        catch (InvalidDataException) { throw new InvalidDataException("Файл не является ZIP-архивом."); }
    }

    /// <summary>Every entry name must be relative and stay inside the archive.</summary>
    private static void CheckEntryName(string name)
    {
        // Rejects "", "C:/x", "/etc/x", "\x" and "a/../b". It accepts "a/..b", because only a
        // whole segment equal to ".." counts.
        if (name.Length == 0 || name.Contains(':') || name[0] is '/' or '\\' || name.Split('/', '\\').Contains(".."))
            throw new InvalidDataException($"Недопустимый путь в архиве: {name}");
    }
}
