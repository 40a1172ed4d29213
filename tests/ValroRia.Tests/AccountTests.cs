/*
 * Exercises AccountClient against a handler that answers each request from a lambda and records
 * what was sent. Each test can then check both the client's resulting state and the exact requests
 * it issued. The Client helper returns a client that already has a base address and a device
 * identity, which the login and profile tests rely on. The tests cover login, refresh of an
 * expired session, mapping of error answers, refusal before any request is sent, session
 * revocation, and the AccountValidation rules for user names, e-mail addresses and new passwords.
 */
using System.Net;
using System.Text.Json;
using ValroRia.Core.Models;
using ValroRia.Core.Validation;
using ValroRia.Infrastructure.Networking;

namespace ValroRia.Tests;

public class AccountTests
{
    /// <summary>
    /// Configure and SetDeviceIdentity both run before the client is returned, so every test starts
    /// from a usable base address. The device pair set here is what the login test later reads back
    /// from the request body.
    /// </summary>
    private static AccountClient Client(FakeHandler handler)
    {
        var client = new AccountClient(new HttpClient(handler));
        client.Configure("https://accounts.test/base");
        client.SetDeviceIdentity("device-1", "Рабочий ПК");
        return client;
    }

    /// <summary>
    /// The refresh token is derived from the access token, so "a1" yields "refresh-a1". This lets
    /// one argument fix both tokens that the assertions compare.
    /// </summary>
    private static string SessionJson(string access, DateTimeOffset expires) =>
        JsonSerializer.Serialize(new SessionResponse(access, "refresh-" + access, expires), JsonSerializerOptions.Web);

    [Fact]
    public async Task LoginStoresTheSessionAndSendsTheDeviceIdentity()
    {
        var expires = DateTimeOffset.UtcNow.AddMinutes(15);
        var handler = new FakeHandler(_ => FakeHandler.Json(HttpStatusCode.OK, SessionJson("a1", expires)));
        var client = Client(handler);

        await client.LoginAsync(new LoginRequest("user@example.com", "password1"));

        Assert.Equal(new SessionResponse("a1", "refresh-a1", expires), client.Session);
        // Assert.Single also proves that login made exactly one request.
        var (request, body) = Assert.Single(handler.Sent);
        // The endpoint path is appended to the configured base and keeps its "/base" segment
        // rather than replacing it.
        Assert.Equal("https://accounts.test/base/api/auth/login", request.RequestUri!.AbsoluteUri);
        var sent = JsonSerializer.Deserialize<LoginRequest>(body, JsonSerializerOptions.Web)!;
        Assert.Equal(("device-1", "Рабочий ПК"), (sent.DeviceId, sent.DeviceName));
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRefreshedBeforeTheProfileRequest()
    {
        var profile = new ProfileResponse("id-1", "анна", "anna@example.com", true, "Basic", DateTimeOffset.UtcNow);
        // Routes by path: only a request ending in /refresh gets a new session, and everything
        // else gets the profile. This way the order of calls is visible in Sent.
        var handler = new FakeHandler(request => request.RequestUri!.AbsolutePath.EndsWith("/refresh")
            ? FakeHandler.Json(HttpStatusCode.OK, SessionJson("fresh", DateTimeOffset.UtcNow.AddMinutes(15)))
            : FakeHandler.Json(HttpStatusCode.OK, JsonSerializer.Serialize(profile, JsonSerializerOptions.Web)));
        var client = Client(handler);
        // An expiry one minute in the past forces the client to refresh before it sends the
        // profile request.
        client.Restore(new SessionResponse("stale", "refresh-stale", DateTimeOffset.UtcNow.AddMinutes(-1)));

        Assert.Equal("анна", (await client.ProfileAsync()).UserName);

        // Exactly two requests are made. The refresh comes first and carries the old refresh token
        // in its body; the profile call follows with the new access token, after which Session
        // holds the refreshed session.
        Assert.Equal(2, handler.Sent.Count);
        Assert.Equal("""{"token":"refresh-stale"}""", handler.Sent[0].Body);
        Assert.Equal("Bearer fresh", handler.Sent[1].Request.Headers.Authorization!.ToString());
        Assert.Equal("fresh", client.Session!.AccessToken);
    }

    /// <summary>
    /// In the third case the body is empty, so the expected message is the client's own wording for
    /// Locked rather than text from the server.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, """{"code":"unauthorized","message":"Сессия истекла."}""", "Сессия истекла.")]
    [InlineData(HttpStatusCode.Locked, """{"code":"blocked","message":"Аккаунт заблокирован."}""", "Аккаунт заблокирован.")]
    [InlineData(HttpStatusCode.Locked, "", "Доступ к аккаунту ограничен администрацией.")]
    public async Task ErrorAnswersBecomeAccountApiExceptionWithTheServersMessage(HttpStatusCode status, string body, string message)
    {
        var client = Client(new FakeHandler(_ => FakeHandler.Json(status, body)));
        // A session that is still valid for five minutes means no refresh is attempted, so the
        // single answer goes straight to SessionsAsync.
        client.Restore(new SessionResponse("a", "r", DateTimeOffset.UtcNow.AddMinutes(5)));

        var exception = await Assert.ThrowsAsync<AccountApiException>(client.SessionsAsync);

        Assert.Equal((status, message), (exception.StatusCode, exception.Message));
    }

    [Fact]
    public async Task CallsWithoutAnAddressOrASessionAreRefusedWithoutARequest()
    {
        // The handler throws if it is ever reached, and the final Assert.Empty confirms that none
        // of these refusals sent anything.
        var handler = new FakeHandler(_ => throw new InvalidOperationException("no request expected"));
        var unconfigured = new AccountClient(new HttpClient(handler));
        await Assert.ThrowsAsync<InvalidOperationException>(() => unconfigured.RegisterAsync(new("anna", "a@example.com", "password1", true)));
        // A configured client with no restored session is refused in the same way as an
        // unconfigured one.
        await Assert.ThrowsAsync<InvalidOperationException>(Client(handler).ProfileAsync);
        // A plain http address is rejected with ArgumentException at configuration time.
        Assert.Throws<ArgumentException>(() => unconfigured.Configure("http://accounts.test"));
        Assert.Empty(handler.Sent);
    }

    [Fact]
    public async Task RevokingTheCurrentSessionOrAllEndsTheLocalSession()
    {
        var client = Client(new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.OK)));
        var session = new SessionResponse("a", "r", DateTimeOffset.UtcNow.AddMinutes(5));
        client.Restore(session);
        // Revoking a session whose last flag is false leaves the same local session instance in
        // place. Revoking one whose flag is true clears Session to null.
        await client.RevokeSessionAsync(new SessionInfo(Guid.NewGuid(), DateTimeOffset.UtcNow, false));
        Assert.Same(session, client.Session);
        await client.RevokeSessionAsync(new SessionInfo(Guid.NewGuid(), DateTimeOffset.UtcNow, true));
        Assert.Null(client.Session);
    }

    /// <summary>
    /// A two-character name fails and a name with a space fails. Cyrillic letters, an underscore, a
    /// digit and a dot all pass.
    /// </summary>
    [Theory]
    [InlineData("анна_1.x", true)]
    [InlineData("ab", false)]
    [InlineData("has space", false)]
    public void UserNameRule(string value, bool valid) => AssertRule(() => AccountValidation.ValidateUserName(value), valid);

    /// <summary>
    /// The display-name form with angle brackets is rejected, and so is an address with nothing
    /// after the @.
    /// </summary>
    [Theory]
    [InlineData("anna@example.com", true)]
    [InlineData("Anna <anna@example.com>", false)]
    [InlineData("anna@", false)]
    public void EmailRule(string value, bool valid) => AssertRule(() => AccountValidation.ValidateEmail(value), valid);

    /// <summary>
    /// The boundary pairs show that accepted lengths run from 8 to 256 inclusive; 7 and 257 sit
    /// just outside that range.
    /// </summary>
    [Theory]
    [InlineData(8, true)]
    [InlineData(256, true)]
    [InlineData(7, false)]
    [InlineData(257, false)]
    public void NewPasswordRule(int length, bool valid) => AssertRule(() => AccountValidation.ValidateNewPassword(new string('x', length)), valid);

    /// <summary>
    /// A valid value must pass without throwing. An invalid one must throw ArgumentException
    /// specifically, so any other exception type fails the test.
    /// </summary>
    private static void AssertRule(Action check, bool valid)
    {
        if (valid) check();
        else Assert.Throws<ArgumentException>(check);
    }
}
