/*
 * Lists an owner's public repositories through GitHub's REST API and checks links before they are
 * used. The owner name is validated before it goes into the URL, and a 404 becomes
 * ArgumentException. Each JSON item is mapped to RepositoryInfo, with a missing description or
 * language turned into an empty string.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ValroRia.Core.Models;

namespace ValroRia.Infrastructure.Networking;

/// <summary>Reads an owner's public repositories from GitHub's REST API.</summary>
public sealed partial class GitHubClient(HttpClient http)
{
    // GitHub logins: 1–39 letters, digits and single hyphens, neither first nor last.
    [GeneratedRegex("^(?=.{1,39}$)[A-Za-z0-9]+(-[A-Za-z0-9]+)*$")]
    private static partial Regex OwnerPattern();

    public async Task<IReadOnlyList<RepositoryInfo>> GetRepositoriesAsync(string owner)
    {
        // The pattern also keeps '/', '?' and other URL characters out of the request path.
        if (string.IsNullOrEmpty(owner) || !OwnerPattern().IsMatch(owner)) throw new ArgumentException("Укажите корректное имя владельца GitHub.");
        using var request = new HttpRequestMessage(HttpMethod.Get, $"https://api.github.com/users/{owner}/repos");
        // GitHub refuses API requests that carry no User-Agent.
        request.Headers.UserAgent.ParseAdd("ValroRia");
        request.Headers.Accept.ParseAdd("application/vnd.github+json");
        using var response = await http.SendAsync(request);
        // Other failure codes throw HttpRequestException from EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.NotFound) throw new ArgumentException("Владелец GitHub не найден.");
        response.EnsureSuccessStatusCode();
        // A JSON null body gives an empty list.
        var items = await response.Content.ReadFromJsonAsync<GitHubRepository[]>() ?? [];
        return [.. items.Select(item => new RepositoryInfo(item.Name, item.Description ?? "", item.HtmlUrl, item.Stars, item.Language ?? ""))];
    }

    /// <summary>
    /// Accepts only https links whose host is exactly github.com, so subdomains such as
    /// gist.github.com and plain http links return false.
    /// </summary>
    public static bool IsSafeUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase);

    private sealed record GitHubRepository(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("description")] string? Description,
        [property: JsonPropertyName("html_url")] string HtmlUrl,
        [property: JsonPropertyName("stargazers_count")] int Stars,
        [property: JsonPropertyName("language")] string? Language);
}
