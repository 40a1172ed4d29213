/*
 * Wraps the account server's HTTPS API. Configure must succeed before any call, and
 * SetDeviceIdentity supplies device defaults for login. LoginAsync and RefreshAsync store the
 * returned token pair in Session, which every authorized call reads through the private SendAsync.
 * That method refreshes an expired pair before sending, attaches the Bearer token and turns
 * failures into AccountApiException. Calls that end the current session on the server clear
 * Session afterwards, but only once the server has answered with success.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ValroRia.Core.Models;

namespace ValroRia.Infrastructure.Networking;

/// <summary>Client of the account server's HTTPS API; it holds the current session.</summary>
public sealed class AccountClient(HttpClient http)
{
    /// <summary>
    /// Null until Configure succeeds; SendAsync refuses to send before that.
    /// </summary>
    private Uri? baseAddress;
    private string? deviceId;
    private string? deviceName;

    public SessionResponse? Session { get; private set; }

    public void Configure(string apiUrl)
    {
        if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("API должен использовать HTTPS.");
        // The trailing slash keeps a path in the address when relative routes are joined to it.
        baseAddress = new Uri(uri.AbsoluteUri.TrimEnd('/') + "/");
    }

    public void SetDeviceIdentity(string deviceId, string deviceName) => (this.deviceId, this.deviceName) = (deviceId, deviceName);

    /// <summary>
    /// Sets the session without contacting the server. An expired one is refreshed on the next
    /// authorized call.
    /// </summary>
    public void Restore(SessionResponse? session) => Session = session;

    public Task RegisterAsync(RegisterRequest request) => SendAsync(HttpMethod.Post, "api/auth/register", request, false);

    /// <summary>
    /// Device values set on the request win over the configured identity. The call carries no
    /// token, and the new session replaces any earlier one.
    /// </summary>
    public async Task LoginAsync(LoginRequest request) =>
        Session = await SendAsync<SessionResponse>(HttpMethod.Post, "api/auth/login", request with { DeviceId = request.DeviceId ?? deviceId, DeviceName = request.DeviceName ?? deviceName }, false);

    public Task RequestResetAsync(string email) => SendAsync(HttpMethod.Post, "api/auth/forgot", new EmailRequest(email), false);

    public Task ResendAsync(string email) => SendAsync(HttpMethod.Post, "api/auth/resend", new EmailRequest(email), false);

    /// <summary>
    /// Sends only the stored refresh token, with no Bearer header. If the server refuses, the
    /// exception propagates and Session keeps its old value.
    /// </summary>
    public async Task RefreshAsync()
    {
        var session = Session ?? throw new InvalidOperationException("Войдите в аккаунт.");
        Session = await SendAsync<SessionResponse>(HttpMethod.Post, "api/auth/refresh", new TokenRequest(session.RefreshToken), false);
    }

    public async Task LogoutAsync()
    {
        // If the server rejects the logout the call throws before Session is cleared.
        await SendAsync(HttpMethod.Post, "api/auth/logout", null);
        Session = null;
    }

    public Task<ProfileResponse> ProfileAsync() => SendAsync<ProfileResponse>(HttpMethod.Get, "api/account/profile", null);

    public Task RenameAsync(string userName) => SendAsync(HttpMethod.Put, "api/account/name", new RenameRequest(userName));

    public Task ChangeEmailAsync(string email, string password) => SendAsync(HttpMethod.Put, "api/account/email", new ChangeEmailRequest(email, password));

    /// <summary>The server revokes every session when the password changes.</summary>
    public async Task ChangePasswordAsync(string current, string replacement)
    {
        await SendAsync(HttpMethod.Put, "api/account/password", new ChangePasswordRequest(current, replacement));
        Session = null;
    }

    public async Task DeleteAccountAsync(string password, string confirmation)
    {
        await SendAsync(HttpMethod.Post, "api/account/delete", new DeleteAccountRequest(password, confirmation));
        Session = null;
    }

    public Task<IReadOnlyList<SessionInfo>> SessionsAsync() => SendAsync<IReadOnlyList<SessionInfo>>(HttpMethod.Get, "api/account/sessions", null);

    public async Task RevokeSessionAsync(SessionInfo session)
    {
        await SendAsync(HttpMethod.Post, "api/account/sessions/revoke", new RevokeSessionRequest(session.Family));
        // Revoking another device's session leaves this client's Session in place.
        if (session.IsCurrent) Session = null;
    }

    public async Task RevokeAllAsync()
    {
        await SendAsync(HttpMethod.Post, "api/account/sessions/revoke-all", null);
        Session = null;
    }

    public Task<IReadOnlyList<AdminUserInfo>> SearchUsersAsync(string query) =>
        SendAsync<IReadOnlyList<AdminUserInfo>>(HttpMethod.Get, $"api/admin/users?query={Uri.EscapeDataString(query)}", null);

    public Task AssignRoleAsync(string userName, string role) => SendAsync(HttpMethod.Post, "api/admin/roles", new AssignRoleRequest(userName, role));

    public Task<AdminUserInfo> RenameManagedUserAsync(string userName, string newUserName) =>
        SendAsync<AdminUserInfo>(HttpMethod.Post, "api/admin/rename", new AdminRenameRequest(userName, newUserName));

    public Task ModerateUserAsync(ModerationRequest request) => SendAsync(HttpMethod.Post, "api/admin/moderation", request);

    /// <summary>
    /// A JSON null body becomes InvalidDataException. The response is disposed once the value has
    /// been read.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string route, object? body, bool authorized = true)
    {
        using var response = await SendAsync(method, route, body, authorized);
        return await response.Content.ReadFromJsonAsync<T>() ?? throw new InvalidDataException("Сервер вернул пустой ответ.");
    }

    /// <summary>
    /// Authorized calls send the access token as Bearer and refresh the pair first when it has
    /// expired. A non-success answer becomes AccountApiException with the server's message.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string route, object? body, bool authorized = true)
    {
        var root = baseAddress ?? throw new InvalidOperationException("Адрес API не настроен. Укажите его в настройках.");
        if (authorized)
        {
            if (Session is null) throw new InvalidOperationException("Войдите в аккаунт.");
            // ExpiresAt is compared with the local clock, so a pair is refreshed only after it has
            // expired. RefreshAsync replaces Session before the token is read below.
            if (Session.ExpiresAt <= DateTimeOffset.UtcNow) await RefreshAsync();
        }
        // JsonContent.Create gets the runtime type, so the body's own properties are all
        // serialized. A null body sends no content.
        using var request = new HttpRequestMessage(method, new Uri(root, route)) { Content = body is null ? null : JsonContent.Create(body, body.GetType()) };
        if (authorized) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Session!.AccessToken);
        var response = await http.SendAsync(request);
        if (response.IsSuccessStatusCode) return response;
        // The failed response is disposed after its message is read. A successful one is returned
        // undisposed for the caller to dispose.
        using (response) throw new AccountApiException(response.StatusCode, await ReadMessageAsync(response));
    }

    /// <summary>
    /// Uses the server's message when the body parses as a ModerationResponse with a non-empty
    /// Message. A non-JSON body or content type falls back to a fixed text per status: 423 gives
    /// the restriction text, and 500 gives the generic text with the number 500.
    /// </summary>
    private static async Task<string> ReadMessageAsync(HttpResponseMessage response)
    {
        try
        {
            if (await response.Content.ReadFromJsonAsync<ModerationResponse>() is { Message.Length: > 0 } answer) return answer.Message;
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException) { }
        return response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Сессия недействительна. Войдите снова.",
            HttpStatusCode.Forbidden => "Недостаточно прав для этого действия.",
            HttpStatusCode.NotFound => "Не найдено.",
            HttpStatusCode.Conflict => "Такие данные уже заняты.",
            HttpStatusCode.Locked => "Доступ к аккаунту ограничен администрацией.",
            HttpStatusCode.TooManyRequests => "Слишком много запросов. Повторите позже.",
            _ => $"Сервер ответил ошибкой {(int)response.StatusCode}."
        };
    }
}
