/*
 * Immutable record holding one token string; equality compares that string.
 */
namespace ValroRia.Core.Models;

public sealed record TokenRequest(string Token);
