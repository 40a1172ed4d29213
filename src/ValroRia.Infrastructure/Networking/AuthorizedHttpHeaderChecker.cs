using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ValroRia.Infrastructure.Networking;

/// <summary>
/// The Tools page's network checks. Each reads only what it reports: response headers, DNS
/// addresses or a TLS handshake, and times out after 10 seconds.
/// </summary>
public sealed class AuthorizedHttpHeaderChecker(HttpClient http)
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private static readonly string[] SecurityHeaders = ["Strict-Transport-Security", "Content-Security-Policy", "X-Content-Type-Options", "X-Frame-Options", "Referrer-Policy", "Permissions-Policy"];

    public async Task<string> InspectAsync(string target)
    {
        if (!Uri.TryCreate(target?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Укажите полный HTTPS-адрес, например https://example.com.");
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // ResponseHeadersRead returns once the headers arrive; the body is never read.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        var report = new StringBuilder($"Код ответа: {(int)response.StatusCode} {response.ReasonPhrase}\n");
        if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } location) report.Append($"Location: {location}\n");
        foreach (var name in SecurityHeaders)
            report.Append(response.Headers.TryGetValues(name, out var values) ? $"{name}: {string.Join(", ", values)}\n" : $"{name}: отсутствует\n");
        return report.ToString().TrimEnd();
    }

    public Task<string> ResolveDnsAsync(string host) => WithTimeoutAsync(async ct =>
    {
        host = host?.Trim() ?? "";
        if (Uri.CheckHostName(host) != UriHostNameType.Dns) throw new ArgumentException("Укажите имя хоста, например example.com.");
        var addresses = await Dns.GetHostAddressesAsync(host, ct);
        return string.Join('\n', addresses.Select(address => $"{(address.AddressFamily == AddressFamily.InterNetworkV6 ? "IPv6" : "IPv4")}: {address}"));
    });

    /// <summary>
    /// The handshake accepts any certificate so an invalid one can be reported; the validation
    /// result is kept and shown instead of failing the check.
    /// </summary>
    public Task<string> InspectTlsAsync(string target) => WithTimeoutAsync(async ct =>
    {
        // Read as an https address, "host" takes port 443 and "host:port" its own port.
        if (!Uri.TryCreate("https://" + target?.Trim(), UriKind.Absolute, out var uri) || uri.PathAndQuery != "/" || uri.UserInfo.Length > 0)
            throw new ArgumentException("Укажите хост или хост:порт, например example.com:443.");
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(uri.IdnHost, uri.Port, ct);
            var errors = SslPolicyErrors.None;
            using var tls = new SslStream(client.GetStream(), false, (_, _, _, policyErrors) => { errors = policyErrors; return true; });
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = uri.IdnHost }, ct);
            using var certificate = new X509Certificate2(tls.RemoteCertificate!);
            return $"""
                Субъект: {certificate.Subject}
                Издатель: {certificate.Issuer}
                Действует с: {certificate.NotBefore:u}
                Действует до: {certificate.NotAfter:u}
                SHA-256: {certificate.GetCertHashString(HashAlgorithmName.SHA256)}
                Протокол: {tls.SslProtocol}
                Проверка сертификата: {(errors == SslPolicyErrors.None ? "пройдена" : $"не пройдена ({errors})")}
                """;
        }
        catch (Exception exception) when (exception is IOException or AuthenticationException)
        {
            throw new HttpRequestException("TLS-соединение не установлено.", exception);
        }
    });

    /// <summary>Ends the check after 10 seconds with the TaskCanceledException that the Tools page words.</summary>
    private static async Task<string> WithTimeoutAsync(Func<CancellationToken, Task<string>> check)
    {
        using var timeout = new CancellationTokenSource(Timeout);
        try { return await check(timeout.Token); }
        catch (OperationCanceledException exception) when (exception is not TaskCanceledException)
        {
            throw new TaskCanceledException("Время ожидания истекло.", exception);
        }
    }
}
