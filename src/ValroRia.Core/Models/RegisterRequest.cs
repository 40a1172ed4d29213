/*
 * Immutable record of user name, email, password and a terms-accepted flag; every field must be
 * given.
 */
namespace ValroRia.Core.Models;

public sealed record RegisterRequest(
    string UserName,
    string Email,
    string Password,
    bool AcceptedTerms);
