// Stand-in for the product's account backend, which can't be had here: an in-memory ASP.NET Core app
// that answers every route AccountClient calls, on https://localhost:5001 with the ASP.NET
// development certificate. Nothing is stored on disk and no mail is sent, so a new address counts as
// confirmed at once.
using System.Security.Cryptography;
using ValroRia.Core.Models;
using ValroRia.Core.Validation;

var app = WebApplication.CreateBuilder(args).Build();
var users = new List<User>();
var sessions = new List<Session>();
var gate = new object();

static IResult Fail(int status, string code, string message) => Results.Json(new ModerationResponse(code, message), statusCode: status);

User? Find(string userName) => users.FirstOrDefault(user => user.UserName.Equals(userName, StringComparison.OrdinalIgnoreCase));
bool Taken(string? userName, string? email, User? except = null) => users.Any(user => user != except &&
    (user.UserName.Equals(userName, StringComparison.OrdinalIgnoreCase) || user.Email.Equals(email, StringComparison.OrdinalIgnoreCase)));

SessionResponse Issue(Session session)
{
    session.AccessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    session.RefreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    session.AccessExpiresAt = DateTimeOffset.UtcNow.AddMinutes(15);
    return new(session.AccessToken, session.RefreshToken, session.AccessExpiresAt);
}

// Every bearer route runs here under one lock: a missing or stale token gets 401, and a blocked,
// suspended or reviewed account gets 423 until a moderator lifts it.
IResult Authorized(HttpContext context, Func<Session, IResult> action, bool admin = false)
{
    var token = context.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
    lock (gate)
    {
        var session = sessions.FirstOrDefault(item => item.AccessToken == token && item.AccessExpiresAt > DateTimeOffset.UtcNow);
        if (session is null) return Fail(401, "unauthorized", "Сессия недействительна. Войдите снова.");
        session.LastIp = context.Connection.RemoteIpAddress?.ToString();
        var user = session.User;
        if (user.IsBlocked) return Fail(423, "blocked", $"Аккаунт заблокирован. Причина: {user.BlockReason}");
        if (user.ReviewRequired) return Fail(423, "review", $"Аккаунт ожидает проверки администрацией. Причина: {user.ReviewReason}");
        if (user.SuspendedUntil > DateTimeOffset.UtcNow) return Fail(423, "suspended", $"Аккаунт временно заблокирован до {user.SuspendedUntil:g} UTC.");
        if (admin && !user.Roles.Any(role => role is "Owner" or "Admin")) return Fail(403, "forbidden", "Недостаточно прав.");
        try { return action(session); }
        catch (ArgumentException exception) { return Fail(400, "invalid", exception.Message); }
    }
}

app.MapPost("/api/auth/register", (RegisterRequest request) =>
{
    if (!request.AcceptedTerms) return Fail(400, "terms", "Необходимо принять условия использования.");
    try
    {
        AccountValidation.ValidateUserName(request.UserName); AccountValidation.ValidateEmail(request.Email); AccountValidation.ValidateNewPassword(request.Password);
    }
    catch (ArgumentException exception) { return Fail(400, "invalid", exception.Message); }
    lock (gate)
    {
        if (Taken(request.UserName, request.Email)) return Fail(409, "taken", "Имя пользователя или email уже заняты.");
        // The first registered user owns the server.
        users.Add(new User(request.UserName, request.Email, request.Password) { Roles = [users.Count == 0 ? "Owner" : "Member"] });
        return Results.Ok();
    }
});

app.MapPost("/api/auth/login", (HttpContext context, LoginRequest request) =>
{
    lock (gate)
    {
        var user = users.FirstOrDefault(item => item.Email.Equals(request.Email, StringComparison.OrdinalIgnoreCase));
        if (user is null || !user.Verify(request.Password)) return Fail(401, "credentials", "Неверный email или пароль.");
        var session = new Session(user, request.DeviceName ?? "Неизвестное устройство", context.Connection.RemoteIpAddress?.ToString());
        sessions.Add(session);
        return Results.Ok(Issue(session));
    }
});

app.MapPost("/api/auth/refresh", (TokenRequest request) =>
{
    lock (gate)
    {
        var session = sessions.FirstOrDefault(item => item.RefreshToken == request.Token);
        return session is null ? Fail(401, "unauthorized", "Сессия недействительна. Войдите снова.") : Results.Ok(Issue(session));
    }
});

// Neither sends mail, and both answer alike whether or not the address is known.
app.MapPost("/api/auth/forgot", (EmailRequest _) => Results.Ok());
app.MapPost("/api/auth/resend", (EmailRequest _) => Results.Ok());

app.MapPost("/api/auth/logout", (HttpContext context) => Authorized(context, session => { sessions.Remove(session); return Results.Ok(); }));

app.MapGet("/api/account/profile", (HttpContext context) => Authorized(context, session =>
{
    var user = session.User;
    return Results.Ok(new ProfileResponse(user.Id, user.UserName, user.Email, true, "Basic", user.CreatedAt, user.Roles, user.MutedUntil, user.Notices));
}));

app.MapPut("/api/account/name", (HttpContext context, RenameRequest request) => Authorized(context, session =>
{
    AccountValidation.ValidateUserName(request.UserName);
    if (Taken(request.UserName, null, session.User)) return Fail(409, "taken", "Имя пользователя уже занято.");
    session.User.UserName = request.UserName;
    return Results.Ok();
}));

app.MapPut("/api/account/email", (HttpContext context, ChangeEmailRequest request) => Authorized(context, session =>
{
    if (!session.User.Verify(request.Password)) return Fail(400, "password", "Неверный текущий пароль.");
    AccountValidation.ValidateEmail(request.Email);
    if (Taken(null, request.Email, session.User)) return Fail(409, "taken", "Email уже занят.");
    session.User.Email = request.Email;
    return Results.Ok();
}));

app.MapPut("/api/account/password", (HttpContext context, ChangePasswordRequest request) => Authorized(context, session =>
{
    if (!session.User.Verify(request.CurrentPassword)) return Fail(400, "password", "Неверный текущий пароль.");
    AccountValidation.ValidateNewPassword(request.NewPassword);
    session.User.SetPassword(request.NewPassword);
    sessions.RemoveAll(item => item.User == session.User);
    return Results.Ok();
}));

app.MapPost("/api/account/delete", (HttpContext context, DeleteAccountRequest request) => Authorized(context, session =>
{
    if (!session.User.Verify(request.Password) || request.Confirmation != "DELETE") return Fail(400, "confirmation", "Неверный пароль или подтверждение.");
    users.Remove(session.User);
    sessions.RemoveAll(item => item.User == session.User);
    return Results.Ok();
}));

app.MapGet("/api/account/sessions", (HttpContext context) => Authorized(context, session => Results.Ok(sessions
    .Where(item => item.User == session.User)
    .Select(item => new SessionInfo(item.Family, item.AccessExpiresAt, item == session, item.DeviceName, item.LastIp, item.CreatedAt)).ToList())));

app.MapPost("/api/account/sessions/revoke", (HttpContext context, RevokeSessionRequest request) => Authorized(context, session =>
{
    sessions.RemoveAll(item => item.User == session.User && item.Family == request.Family);
    return Results.Ok();
}));

app.MapPost("/api/account/sessions/revoke-all", (HttpContext context) => Authorized(context, session =>
{
    sessions.RemoveAll(item => item.User == session.User);
    return Results.Ok();
}));

app.MapGet("/api/admin/users", (HttpContext context, string? query) => Authorized(context, _ => Results.Ok(users
    .Where(user => string.IsNullOrWhiteSpace(query) || user.UserName.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) || user.Email.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase))
    .Select(user => user.ToAdmin()).ToList()), admin: true));

app.MapPost("/api/admin/roles", (HttpContext context, AssignRoleRequest request) => Authorized(context, _ =>
{
    if (Find(request.UserName) is not { } user) return Fail(404, "not-found", "Пользователь не найден.");
    if (user.Roles.Contains("Owner") || request.Role is not ("Admin" or "Moderator" or "Analyst" or "Member" or "Guest")) return Fail(403, "forbidden", "Эту роль нельзя назначить.");
    user.Roles = [request.Role];
    return Results.Ok();
}, admin: true));

app.MapPost("/api/admin/rename", (HttpContext context, AdminRenameRequest request) => Authorized(context, _ =>
{
    if (Find(request.UserName) is not { } user) return Fail(404, "not-found", "Пользователь не найден.");
    AccountValidation.ValidateUserName(request.NewUserName);
    if (Taken(request.NewUserName, null, user)) return Fail(409, "taken", "Имя пользователя уже занято.");
    user.UserName = request.NewUserName;
    return Results.Ok(user.ToAdmin());
}, admin: true));

app.MapPost("/api/admin/moderation", (HttpContext context, ModerationRequest request) => Authorized(context, _ =>
{
    if (Find(request.UserName) is not { } user) return Fail(404, "not-found", "Пользователь не найден.");
    var until = DateTimeOffset.UtcNow.AddMinutes(request.DurationMinutes ?? 0);
    switch (request.Action)
    {
        // The newest notice goes first; the desktop shows the first one as the latest.
        case "warn": user.Notices.Insert(0, new ModerationNotice("warn", request.Reason, DateTimeOffset.UtcNow)); break;
        case "mute": user.MutedUntil = until; break;
        case "unmute": user.MutedUntil = null; break;
        case "block": user.IsBlocked = true; user.BlockReason = request.Reason; break;
        case "unblock": user.IsBlocked = false; user.BlockReason = null; break;
        case "suspend": user.SuspendedUntil = until; break;
        case "unsuspend": user.SuspendedUntil = null; break;
        case "review": user.ReviewRequired = true; user.ReviewReason = request.Reason; break;
        case "review-pass": user.ReviewRequired = false; user.ReviewReason = null; break;
        default: return Fail(400, "action", "Неизвестное действие модерации.");
    }
    return Results.Ok();
}, admin: true));

app.Run("https://localhost:5001");

sealed class User
{
    private byte[] salt = [], hash = [];

    public User(string userName, string email, string password)
    {
        UserName = userName;
        Email = email;
        SetPassword(password);
    }

    public string Id { get; } = Guid.NewGuid().ToString();
    public string UserName { get; set; }
    public string Email { get; set; }
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public List<string> Roles { get; set; } = [];
    public List<ModerationNotice> Notices { get; } = [];
    public DateTimeOffset? MutedUntil { get; set; }
    public DateTimeOffset? SuspendedUntil { get; set; }
    public bool IsBlocked { get; set; }
    public string? BlockReason { get; set; }
    public bool ReviewRequired { get; set; }
    public string? ReviewReason { get; set; }
    /// <summary>Keeps only a salted PBKDF2 hash of the password.</summary>
    public void SetPassword(string value)
    {
        salt = RandomNumberGenerator.GetBytes(16);
        hash = Rfc2898DeriveBytes.Pbkdf2(value, salt, 100_000, HashAlgorithmName.SHA256, 32);
    }

    public bool Verify(string value) => CryptographicOperations.FixedTimeEquals(hash, Rfc2898DeriveBytes.Pbkdf2(value, salt, 100_000, HashAlgorithmName.SHA256, 32));

    public AdminUserInfo ToAdmin() => new(UserName, Email, true, Roles, "Basic", CreatedAt, IsBlocked, BlockReason, SuspendedUntil, MutedUntil,
        ReviewRequired, ReviewReason, Notices.Count(notice => notice.Action == "warn"), Notices);
}

/// <summary>One login: its Family stays the same while refreshes rotate the token pair.</summary>
sealed class Session(User user, string deviceName, string? lastIp)
{
    public User User { get; } = user;
    public Guid Family { get; } = Guid.NewGuid();
    public string DeviceName { get; } = deviceName;
    public string? LastIp { get; set; } = lastIp;
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset AccessExpiresAt { get; set; }
}
