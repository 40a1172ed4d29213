/*
 * Checks which WSL distributions are installed and runs one script from an imported ZIP package
 * inside a chosen one, always through wsl.exe. RunAsync repeats the detection, confirms the entry
 * file with the package store, extracts the package to a temporary folder, converts the script
 * path with wslpath and runs it under python3 or bash. CaptureAsync starts each process, reads
 * both streams with a size cap and kills the process tree on timeout. The extraction is deleted
 * afterwards whether or not the run succeeds.
 */
using System.Diagnostics;
using System.Text;

namespace ValroRia.Desktop.Services;

/// <summary>Describes Linux/WSL availability without modifying the host filesystem.</summary>
/// <param name="Distributions">Readable distribution names returned by <c>wsl --list --quiet</c>.</param>
/// <param name="Status">User-readable diagnostic message.</param>
public sealed record LinuxRuntimeInfo(IReadOnlyList<string> Distributions, string Status)
{
    /// <summary>Indicates whether at least one distribution can be selected for execution.</summary>
    public bool IsAvailable => Distributions.Count > 0;
}

/// <summary>Captures an opt-in execution result from a selected WSL distribution.</summary>
/// <param name="ExitCode">Process exit code; 124 means timeout and 137 means forced termination.</param>
/// <param name="Output">Combined redirected stdout/stderr, each stream capped at one million characters.</param>
public sealed record LinuxToolRunResult(int ExitCode, string Output);

/// <summary>Runs only user-selected ZIP entrypoints in an explicitly selected WSL distribution.</summary>
public sealed class LinuxToolRunner
{
    private static readonly TimeSpan RuntimeCheckTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Exceeds the 90 seconds plus 3-second kill grace given to the Linux timeout command, so the
    /// Linux side normally stops the script first.
    /// </summary>
    private static readonly TimeSpan ToolTimeout = TimeSpan.FromSeconds(100);
    private const int MaxOutputCharacters = 1_000_000;
    private readonly ToolPackageStore _packages;

    /// <summary>Initializes the runner with the existing tool-package validation and cleanup store.</summary>
    public LinuxToolRunner(ToolPackageStore packages) { _packages = packages; }

    /// <summary>Enumerates the installed WSL distributions.</summary>
    public async Task<LinuxRuntimeInfo> DetectAsync(CancellationToken ct = default)
    {
        try
        {
            // Win32Exception means wsl.exe could not start, and a timeout arrives as
            // TimeoutException; both become an empty result with a message below.
            var result = await CaptureAsync(CreateWslStartInfo(["--list", "--quiet"]), RuntimeCheckTimeout, ct);
            // Output is split into trimmed non-empty lines; lines over 128 characters or
            // mentioning Windows Subsystem are dropped, and names differing only in case are kept
            // once.
            var distributions = result.Output
                .Replace("\0", "")
                .Split(["\r", "\n"], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(line => line.Length is > 0 and <= 128 && !line.Contains("Windows Subsystem", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // A non-zero exit code yields no distributions even if lines were parsed.
            return result.ExitCode == 0 && distributions.Length > 0
                ? new LinuxRuntimeInfo(distributions, $"WSL готов · дистрибутивов: {distributions.Length}") 
                : new LinuxRuntimeInfo([], "Дистрибутив Linux не найден. Установите WSL и Ubuntu командой wsl --install -d Ubuntu, затем перезапустите Windows.");
        }
        catch (System.ComponentModel.Win32Exception) { return new LinuxRuntimeInfo([], "WSL не найден. Установите WSL и дистрибутив Linux в Windows."); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return new LinuxRuntimeInfo([], "Проверка WSL превысила 8 секунд."); }
        catch (TimeoutException) { return new LinuxRuntimeInfo([], "Проверка WSL превысила 8 секунд."); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException) { return new LinuxRuntimeInfo([], "Не удалось проверить WSL: " + ex.Message); }
    }

    /// <summary>Extracts the ZIP to a temporary directory and starts exactly one selected script.</summary>
    public async Task<LinuxToolRunResult> RunAsync(ImportedToolPackage package, string distribution, string entryFile, string runtime, CancellationToken ct = default)
    {
        // The entry file's extension must match the runtime: .py for python3 and .sh for bash,
        // ignoring case.
        if (runtime is not ("python3" or "bash")) throw new ArgumentException("Разрешены только Python 3 и Bash.");
        var extension = Path.GetExtension(entryFile);
        if ((runtime == "python3" && !extension.Equals(".py", StringComparison.OrdinalIgnoreCase)) ||
            (runtime == "bash" && !extension.Equals(".sh", StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("Выбранный файл не соответствует среде запуска.");
        // Re-check at execution time so a distribution deleted after detection is never used.
        var runtimeInfo = await DetectAsync(ct);
        if (!runtimeInfo.Distributions.Contains(distribution, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("Выбранный дистрибутив WSL недоступен. Обновите список дистрибутивов.");
        var entries = await _packages.ListLinuxEntryFilesAsync(package, ct);
        // The entry path must equal, with exact case, an entry file the package store lists for
        // this package.
        if (!entries.Contains(entryFile, StringComparer.Ordinal))
            throw new InvalidOperationException("Файл запуска отсутствует в ZIP или не входит в список разрешённых точек запуска.");
        // Stays null until extraction succeeds, so the finally block deletes only a folder that
        // was created.
        string? extraction = null;
        try
        {
            extraction = await _packages.ExtractTemporaryAsync(package, ct);
            // ZIP paths use forward slashes, so tools/run.py becomes <extraction>\tools\run.py,
            // while ../run.py resolves outside the folder and fails the check below.
            var scriptPath = Path.GetFullPath(Path.Combine(extraction, entryFile.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator keeps a sibling folder whose name starts with the same text
            // from passing the prefix check.
            var rootPrefix = Path.GetFullPath(extraction) + Path.DirectorySeparatorChar;
            if (!scriptPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Файл запуска выходит за пределы пакета.");
            var pathResult = await CaptureAsync(CreateWslStartInfo(["--distribution", distribution, "--exec", "wslpath", "-a", scriptPath]), RuntimeCheckTimeout, ct);
            if (pathResult.ExitCode != 0) throw new InvalidOperationException("WSL не смог преобразовать путь к файлу. Проверьте, что включено монтирование дисков Windows.");
            var linuxPath = pathResult.Output.Replace("\0", "").Trim();
            // Anything but a single absolute Linux path is rejected before it reaches the
            // interpreter.
            if (!linuxPath.StartsWith('/') || linuxPath.Contains('\n'))
                throw new InvalidDataException("WSL вернул некорректный путь к файлу.");
            // The 100-second host limit applies only if the Linux timeout command does not end the
            // process.
            var result = await CaptureAsync(
                CreateWslStartInfo(["--distribution", distribution, "--exec", "timeout", "--signal=TERM", "--kill-after=3s", "90s", runtime, linuxPath]),
                ToolTimeout, ct);
            var outputText = result.Output;
            // timeout exits with 124 when the time limit is hit and 137 when KILL followed; a
            // script that returns these codes itself gets the same note.
            if (result.ExitCode is 124 or 137) outputText += "\n\nПроцесс остановлен по лимиту времени 90 секунд.";
            return new LinuxToolRunResult(result.ExitCode, outputText);
        }
        finally { if (extraction is not null) ToolPackageStore.TryDeleteDirectory(extraction); }
    }

    /// <summary>
    /// Arguments go through ArgumentList, so no command line is quoted by hand; both streams are
    /// redirected and decoded as UTF-8.
    /// </summary>
    private static ProcessStartInfo CreateWslStartInfo(IEnumerable<string> arguments)
    {
        var start = new ProcessStartInfo { FileName = "wsl.exe", UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return start;
    }

    private static async Task<ProcessResult> CaptureAsync(ProcessStartInfo start, TimeSpan timeout, CancellationToken ct)
    {
        using var process = new Process { StartInfo = start };
        if (!process.Start()) throw new InvalidOperationException("Не удалось запустить WSL.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(timeout);
        // Both streams are read concurrently from the start, so a child filling one pipe cannot
        // stall while the other pipe is awaited.
        var stdoutTask = ReadLimitedAsync(process.StandardOutput, linked.Token);
        var stderrTask = ReadLimitedAsync(process.StandardError, linked.Token);
        try
        {
            await process.WaitForExitAsync(linked.Token);
            return new ProcessResult(process.ExitCode, (await stdoutTask + "\n" + await stderrTask).Trim());
        }
        catch (OperationCanceledException)
        {
            // Kill throws InvalidOperationException if the process has already exited; that case
            // is ignored.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // Caller cancellation is rethrown as is; otherwise the timeout fired, and it is
            // reported as TimeoutException.
            if (ct.IsCancellationRequested) throw;
            throw new TimeoutException("WSL-команда превысила допустимое время выполнения.");
        }
    }

    /// <summary>
    /// Keeps reading past the cap so the writing process is not left blocked, discarding the excess
    /// and appending a note at the end.
    /// </summary>
    private static async Task<string> ReadLimitedAsync(StreamReader reader, CancellationToken ct)
    {
        var buffer = new char[4096];
        var output = new StringBuilder();
        var truncated = false;
        while (true)
        {
            var read = await reader.ReadAsync(buffer.AsMemory(), ct);
            if (read == 0) break;
            // Example: with 999,000 characters kept and 4,096 read, allowed is 1,000; after that
            // it is 0 and each chunk is discarded.
            var allowed = Math.Min(read, Math.Max(0, MaxOutputCharacters - output.Length));
            if (allowed > 0) output.Append(buffer, 0, allowed);
            if (allowed < read) truncated = true;
        }
        if (truncated) output.Append("\n…вывод обрезан после 1 МБ.");
        return output.ToString();
    }

    private sealed record ProcessResult(int ExitCode, string Output);
}
