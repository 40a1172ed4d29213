/*
 * Immutable records that carry account, role, repository and session data with no logic of their
 * own, so equality and copying follow record semantics.
 */
namespace ValroRia.Core.Models;
public sealed record AssignRoleRequest(string UserName, string Role);
public sealed record RepositoryInfo(string Name, string Description, string HtmlUrl, int Stars, string Language);
public sealed record RenameRequest(string UserName);
public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);
public sealed record ChangeEmailRequest(string Email, string Password);
public sealed record DeleteAccountRequest(string Password, string Confirmation);
public sealed record RevokeSessionRequest(Guid Family);
/// <summary>
/// Callers may omit the last three arguments; CreatedAt then holds default(DateTimeOffset).
/// </summary>
public sealed record SessionInfo(Guid Family, DateTimeOffset ExpiresAt, bool IsCurrent, string DeviceName = "Неизвестное устройство", string? LastIp = null, DateTimeOffset CreatedAt = default);
