/*
 * Immutable record pairing a token string with a password string.
 */
namespace ValroRia.Core.Models;

public sealed record ResetRequest(string Token, string Password);
