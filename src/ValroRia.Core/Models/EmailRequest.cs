/*
 * Immutable record holding one email string, compared by value like every record.
 */
namespace ValroRia.Core.Models;

public sealed record EmailRequest(string Email);
