/*
 * Records for user profile responses and admin moderation: AdminUserInfo holds account and
 * moderation state and derives Russian display strings from it, while the request records name a
 * user for a moderation action or rename.
 */
namespace ValroRia.Core.Models;
public sealed record ProfileResponse(string Id, string UserName, string Email, bool EmailConfirmed, string Plan, DateTimeOffset CreatedAt, IReadOnlyList<string>? Roles = null, DateTimeOffset? MutedUntil = null, IReadOnlyList<ModerationNotice>? ModerationNotices = null);
public sealed record AdminUserInfo(
    string UserName,
    string Email,
    bool EmailConfirmed,
    IReadOnlyList<string> Roles,
    string Plan = "Basic",
    DateTimeOffset CreatedAt = default,
    bool IsBlocked = false,
    string? BlockReason = null,
    DateTimeOffset? SuspendedUntil = null,
    DateTimeOffset? MutedUntil = null,
    bool ReviewRequired = false,
    string? ReviewReason = null,
    int WarningCount = 0,
    IReadOnlyList<ModerationNotice>? ModerationNotices = null)
{
    /// <summary>
    /// An empty role list shows the guest label; otherwise each role is mapped through
    /// RoleCatalog.RussianName and comma-joined.
    /// </summary>
    public string RoleSummary => Roles.Count == 0 ? "Гость" : string.Join(", ", Roles.Select(RoleCatalog.RussianName));
    public string WarningSummary => $"Предупреждений: {WarningCount}";
    /// <summary>
    /// Priority order: a block outranks pending review, which outranks an unexpired suspension,
    /// then an unexpired mute; expired times fall through to active, compared in UTC and shown in
    /// local time.
    /// </summary>
    public string ModerationStatus => IsBlocked ? "Заблокирован" : ReviewRequired ? "Ожидает проверки" : SuspendedUntil is { } until && until > DateTimeOffset.UtcNow ? $"Временно заблокирован до {until.ToLocalTime():g}" : MutedUntil is { } muted && muted > DateTimeOffset.UtcNow ? $"Мут до {muted.ToLocalTime():g}" : "Активен";
}
public sealed record ModerationRequest(string UserName, string Action, string Reason, int? DurationMinutes = null);
public sealed record AdminRenameRequest(string UserName, string NewUserName);
