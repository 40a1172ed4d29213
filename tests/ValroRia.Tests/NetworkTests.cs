/*
 * Exercises AuthorizedHttpHeaderChecker and GitHubClient. HTTP answers come from a recording
 * handler, so the tests can count requests and confirm that refusals send nothing. The DNS test
 * uses the real resolver on localhost. The TLS test runs a loopback server with a self-signed
 * certificate created on the spot. The assertions check report text, mapped repository records,
 * owner-name rules and the URL check.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ValroRia.Infrastructure.Networking;

namespace ValroRia.Tests;

public class NetworkTests
{
    [Fact]
    public async Task HeaderReportShowsPresentMissingAndRedirectLocation()
    {
        var handler = new FakeHandler(_ =>
        {
            // One 301 answer with a Location header and a single security header lets the report
            // show a present header, a missing header and the redirect target together.
            var answer = new HttpResponseMessage(HttpStatusCode.MovedPermanently) { Content = new StringContent("body") };
            answer.Headers.Location = new Uri("https://www.example.test/");
            answer.Headers.Add("Strict-Transport-Security", "max-age=31536000");
            return answer;
        });
        var checker = new AuthorizedHttpHeaderChecker(new HttpClient(handler));

        var report = await checker.InspectAsync("https://example.test");

        // Exactly one request was sent, so the checker reports the redirect rather than following
        // it.
        Assert.Single(handler.Sent);
        Assert.Contains("301", report);
        Assert.Contains("Location: https://www.example.test/", report);
        Assert.Contains("Strict-Transport-Security: max-age=31536000", report);
        Assert.Contains("Content-Security-Policy: отсутствует", report);
        // An http address throws ArgumentException and the request count stays at one, so the
        // refusal happens before anything is sent.
        await Assert.ThrowsAsync<ArgumentException>(() => checker.InspectAsync("http://example.test"));
        Assert.Single(handler.Sent);
    }

    [Fact]
    public async Task RepositoriesAreMappedFromGitHubsAnswer()
    {
        // The first repository has a null description and the second a null language. The
        // assertions below show that both become empty strings.
        var handler = new FakeHandler(_ => FakeHandler.Json(HttpStatusCode.OK, """
            [{"name":"tool","description":null,"html_url":"https://github.com/owner/tool","stargazers_count":7,"language":"C#"},
             {"name":"docs","description":"Документы","html_url":"https://github.com/owner/docs","stargazers_count":0,"language":null}]
            """));

        var repositories = await new GitHubClient(new HttpClient(handler)).GetRepositoriesAsync("owner");

        // The owner is placed in the users/{owner}/repos path, and a User-Agent header is always
        // set.
        Assert.Equal("https://api.github.com/users/owner/repos", handler.Sent[0].Request.RequestUri!.AbsoluteUri);
        Assert.NotEmpty(handler.Sent[0].Request.Headers.UserAgent);
        Assert.Equal(new("tool", "", "https://github.com/owner/tool", 7, "C#"), repositories[0]);
        Assert.Equal(new("docs", "Документы", "https://github.com/owner/docs", 0, ""), repositories[1]);
    }

    [Fact]
    public async Task InvalidOwnerIsRefusedWithoutARequestAndMissingOwnerIsWorded()
    {
        var handler = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound));
        var client = new GitHubClient(new HttpClient(handler));
        // An empty name, a leading hyphen, a double hyphen, path characters and a 40-character
        // name are all refused before any request is made.
        foreach (var owner in new[] { "", "-owner", "own--er", "owner/../x", new string('a', 40) })
            await Assert.ThrowsAsync<ArgumentException>(() => client.GetRepositoriesAsync(owner));
        Assert.Empty(handler.Sent);

        // A well-formed name that the server answers with 404 becomes an ArgumentException with a
        // user-facing message instead of an HTTP error.
        var missing = await Assert.ThrowsAsync<ArgumentException>(() => client.GetRepositoriesAsync("no-such-owner"));
        Assert.Equal("Владелец GitHub не найден.", missing.Message);
    }

    /// <summary>
    /// IsSafeUrl returns true here only for https with the exact host github.com. Plain http, a
    /// host that merely starts with github.com, and a javascript: URL all return false.
    /// </summary>
    [Theory]
    [InlineData("https://github.com/owner/tool", true)]
    [InlineData("http://github.com/owner/tool", false)]
    [InlineData("https://github.com.evil.test/owner", false)]
    [InlineData("javascript:alert(1)", false)]
    public void OnlyHttpsGitHubUrlsAreSafe(string url, bool safe) => Assert.Equal(safe, GitHubClient.IsSafeUrl(url));

    [Fact]
    public async Task DnsResolvesLocalhostAndRefusesANonHost()
    {
        var checker = new AuthorizedHttpHeaderChecker(new HttpClient());
        var report = await checker.ResolveDnsAsync("localhost");
        // The resolver may return the IPv4 or the IPv6 loopback address, so either one passes; the
        // report is passed as the failure message.
        Assert.True(report.Contains("127.0.0.1") || report.Contains("::1"), report);
        await Assert.ThrowsAsync<ArgumentException>(() => checker.ResolveDnsAsync("not a host"));
    }

    [Fact]
    public async Task TlsReportDescribesASelfSignedCertificateWithoutThrowing()
    {
        // The certificate is valid from one day ago to one day ahead and is reloaded from PFX, so
        // it carries its private key in a form SslStream can serve.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=valroria.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        // Port 0 lets the operating system choose a free port, which is read back from
        // LocalEndpoint when the target string is built.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The server accepts one connection and completes the handshake. It is awaited after the
        // report so that any failure on the server side still surfaces in the test.
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(certificate);
        });

        var report = await new AuthorizedHttpHeaderChecker(new HttpClient()).InspectTlsAsync($"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        await server;
        listener.Stop();

        Assert.Contains("Субъект: CN=valroria.test", report);
        Assert.Contains($"SHA-256: {certificate.GetCertHashString(HashAlgorithmName.SHA256)}", report);
        // The report names the subject and the SHA-256 hash but marks validation as failed,
        // because the certificate is self-signed; the method reports this instead of throwing.
        Assert.Contains("Проверка сертификата: не пройдена", report);
        // Port 99999 is above 65535, so this target is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => new AuthorizedHttpHeaderChecker(new HttpClient()).InspectTlsAsync("host:99999"));
    }
}
