using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ValroRia.Core.Tools;

/// <summary>
/// IsNetwork marks the checks that ShellViewModel runs through AuthorizedHttpHeaderChecker; the
/// engine itself only works locally.
/// </summary>
public sealed record ToolOperation(string Id, string Title, bool IsNetwork = false);

public static class ToolEngine
{
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(3);

    public static IReadOnlyList<ToolOperation> Operations { get; } = [
        new("format.json", "Форматировать JSON"), new("format.xml", "Форматировать XML"),
        new("encode.base64", "Кодировать в Base64"), new("decode.base64", "Декодировать Base64"),
        new("encode.url", "Кодировать URL"), new("decode.url", "Декодировать URL"),
        new("text.regex", "Анализ регулярного выражения"),
        new("recon.dns", "DNS-адреса домена", true), new("security.tls-certificate", "TLS-сертификат", true),
        new("security.http-headers", "HTTP-заголовки безопасности", true)];

    public static string Execute(string operationId, string input, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return operationId switch
        {
            "format.json" => FormatJson(input),
            "format.xml" => FormatXml(input),
            "encode.base64" => Convert.ToBase64String(Encoding.UTF8.GetBytes(input)),
            "decode.base64" => Encoding.UTF8.GetString(Convert.FromBase64String(input.Trim())),
            "encode.url" => Uri.EscapeDataString(input),
            "decode.url" => Uri.UnescapeDataString(input),
            "text.regex" => MatchRegex(input, ct),
            _ => throw new ArgumentException("Операция недоступна для локального выполнения.")
        };
    }

    private static string FormatJson(string input)
    {
        using var document = JsonDocument.Parse(input);
        // The relaxed encoder keeps Cyrillic and other non-ASCII text readable instead of \u escapes.
        return JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    private static string FormatXml(string input)
    {
        // DTDs are refused, so no entity expansion or external resource is ever processed.
        using var reader = XmlReader.Create(new StringReader(input), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        return XDocument.Load(reader).ToString();
    }

    /// <summary>
    /// The first line is the pattern and the rest is the text. Each match runs under a timeout, so a
    /// runaway pattern ends in RegexMatchTimeoutException.
    /// </summary>
    private static string MatchRegex(string input, CancellationToken ct)
    {
        var lines = input.Split('\n', 2);
        var pattern = lines[0].TrimEnd('\r');
        if (pattern.Length == 0) throw new ArgumentException("Первая строка должна содержать регулярное выражение.");
        var regex = new Regex(pattern, RegexOptions.None, RegexTimeout);
        var result = new StringBuilder();
        var count = 0;
        for (var match = regex.Match(lines.Length > 1 ? lines[1] : ""); match.Success; match = match.NextMatch())
        {
            ct.ThrowIfCancellationRequested();
            result.AppendLine($"{++count}. [{match.Index}] {match.Value}");
        }
        return $"Совпадений: {count}{Environment.NewLine}{result}".TrimEnd();
    }
}
