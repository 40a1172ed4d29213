/*
 * Exercises ToolPackageStore, LinuxToolRunner and SafeLogProvider. The Zip helper writes archives
 * to disk, and the store imports them into its data folder. The store keeps a catalogue that a new
 * store on the same folder reloads. The runner lists entry files and runs them in a named
 * distribution with a chosen interpreter, returning the exit code and output. The log test checks
 * that only level, category, event id and exception type reach the file.
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using ValroRia.Desktop.Services;

namespace ValroRia.Tests;

/// <summary>Runs with stubs/ on PATH, where stubs/wsl.exe stands in for Windows' wsl.exe.</summary>
public class ToolPackageTests
{
    /// <summary>
    /// Each entry is written through its own writer, which is disposed so the text is flushed
    /// before the archive closes.
    /// </summary>
    private static string Zip(string folder, string name, params (string Entry, string Text)[] entries)
    {
        var path = Path.Combine(folder, name);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, text) in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
            writer.Write(text);
        }
        return path;
    }

    [Fact]
    public async Task ImportedScriptsAreListedAndRunInTheDistribution()
    {
        using var folder = new TempFolder();
        var store = new ToolPackageStore(Path.Combine(folder.Path, "data"));
        var package = await store.ImportFileAsync(Zip(folder.Path, "scan.zip",
            ("tool/main.py", "print('привет из python')"), ("run.sh", "echo from bash; exit 3"), ("README.txt", "text")));
        // The package name is the archive file name without its extension, and all three entries
        // are counted, including README.txt.
        Assert.Equal(("scan", 3), (package.Name, package.FileCount));

        var runner = new LinuxToolRunner(store);
        // Ubuntu is the only distribution detected.
        Assert.Equal(["Ubuntu"], (await runner.DetectAsync()).Distributions);
        // Only the .sh and .py files are offered as entry files, in sorted order; README.txt is
        // left out.
        Assert.Equal(["run.sh", "tool/main.py"], await store.ListLinuxEntryFilesAsync(package, default));

        var python = await runner.RunAsync(package, "Ubuntu", "tool/main.py", "python3");
        // The output comes back without a trailing newline. The exit code is passed through
        // unchanged, so the bash script reports 3.
        Assert.Equal((0, "привет из python"), (python.ExitCode, python.Output));
        var bash = await runner.RunAsync(package, "Ubuntu", "run.sh", "bash");
        Assert.Equal((3, "from bash"), (bash.ExitCode, bash.Output));

        // Running a shell script with python3 throws ArgumentException. An undetected distribution
        // throws InvalidOperationException instead.
        await Assert.ThrowsAsync<ArgumentException>(() => runner.RunAsync(package, "Ubuntu", "run.sh", "python3"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => runner.RunAsync(package, "Debian", "run.sh", "bash"));
    }

    [Fact]
    public async Task ArchivesThatLeaveTheirFolderOrAreNotZipAreRefused()
    {
        using var folder = new TempFolder();
        var store = new ToolPackageStore(Path.Combine(folder.Path, "data"));
        // Entries that climb out with ".." or use an absolute path are rejected as invalid data,
        // and so is a file that is not a zip archive.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.ImportFileAsync(Zip(folder.Path, "up.zip", ("../evil.sh", "rm"))));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.ImportFileAsync(Zip(folder.Path, "abs.zip", ("/etc/evil.sh", "rm"))));
        var text = Path.Combine(folder.Path, "fake.zip");
        await File.WriteAllTextAsync(text, "not a zip");
        await Assert.ThrowsAsync<InvalidDataException>(() => store.ImportFileAsync(text));
        // A non-https URL is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => store.ImportUrlAsync("http://example.test/tool.zip"));
        // The catalogue is still empty after every refusal, so nothing was half-imported.
        Assert.Empty(await store.LoadAsync());
    }

    [Fact]
    public async Task TheCatalogueSurvivesANewStoreAndRemoveDropsThePackage()
    {
        using var folder = new TempFolder();
        var data = Path.Combine(folder.Path, "data");
        // Each import uses a separate store instance, so the catalogue must be persisted in the
        // data folder rather than held in memory.
        var first = await new ToolPackageStore(data).ImportFileAsync(Zip(folder.Path, "a.zip", ("a.py", "")));
        var second = await new ToolPackageStore(data).ImportFileAsync(Zip(folder.Path, "b.zip", ("b.sh", "")));

        var reopened = new ToolPackageStore(data);
        // The reopened store returns both packages in the order they were imported.
        Assert.Equal([first, second], await reopened.LoadAsync());

        await reopened.RemoveAsync(first);
        Assert.Equal([second], await new ToolPackageStore(data).LoadAsync());
        // Removing a package also deletes its archive from data/tools.
        Assert.False(File.Exists(Path.Combine(data, "tools", first.FileName)));
    }

    [Fact]
    public void LoggedMessageTextNeverReachesTheLogFile()
    {
        using var folder = new TempFolder();
        var path = Path.Combine(folder.Path, "events.log");
        // The provider is disposed before the file is read, so everything written is on disk and
        // the file is released.
        using (var provider = new SafeLogProvider(path))
        {
            var logger = provider.CreateLogger("Shell");
            // The message template, its argument and the exception message must all be kept out of
            // the file; only the exception type name is written.
            logger.LogWarning(100, new InvalidOperationException("пароль secret-42"), "Operation failed for {User}", "anna@example.com");
            // Debug is below the provider's level, so the file ends up with exactly one line.
            logger.LogDebug(5, "debug is below the level");
        }

        var log = File.ReadAllText(path);
        Assert.Contains("Warning Shell Event=100 Exception=InvalidOperationException", log);
        Assert.DoesNotContain("secret-42", log);
        Assert.DoesNotContain("anna@example.com", log);
        Assert.DoesNotContain("Operation failed", log);
        Assert.Single(log.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }
}
