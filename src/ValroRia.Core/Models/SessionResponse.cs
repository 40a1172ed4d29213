/*
 * Immutable record of an access token, a refresh token and an expiry time with offset.
 */
namespace ValroRia.Core.Models;

public sealed record SessionResponse(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiresAt);
