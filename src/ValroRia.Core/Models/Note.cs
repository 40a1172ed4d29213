/*
 * Immutable record of an id, a title, content, pinned and favorite flags, and an update time.
 */
namespace ValroRia.Core.Models;

public sealed record Note(
    string Id,
    string Title,
    string Content,
    bool Pinned,
    bool Favorite,
    DateTimeOffset UpdatedAt);
