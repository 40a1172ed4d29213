/*
 * Immutable pair of a moderation result code and its message.
 */
namespace ValroRia.Core.Models;
public sealed record ModerationResponse(string Code, string Message);
