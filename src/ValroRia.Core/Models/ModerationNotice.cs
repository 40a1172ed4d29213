/*
 * Immutable record of an action, a reason and a creation time; ExpiresAt defaults to null when not
 * given.
 */
namespace ValroRia.Core.Models;

public sealed record ModerationNotice(
    string Action,
    string Reason,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt = null);
