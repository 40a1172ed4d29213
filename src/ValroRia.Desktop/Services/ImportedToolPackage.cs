using System.ComponentModel;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValroRia.Desktop.Services;

/// <summary>Description of one locally stored ZIP package.</summary>
/// <param name="Id">Persistent local package identifier.</param>
/// <param name="Name">User-readable package name displayed in the UI.</param>
/// <param name="Source">Original absolute path selected by the analyst.</param>
/// <param name="FileName">Persisted ZIP file name.</param>
/// <param name="FileCount">Number of files in the package.</param>
/// <param name="AddedAt">Time the package was added.</param>
public sealed record ImportedToolPackage(string Id, string Name, string Source, string FileName, int FileCount, DateTimeOffset AddedAt)
{
    /// <summary>Human-readable file count.</summary>
    public string FileCountText => $"Файлов: {FileCount}";
}
