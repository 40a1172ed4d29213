/*
 * Immutable record of email and password; the device id and device name may be left out and then
 * default to null.
 */
namespace ValroRia.Core.Models;

public sealed record LoginRequest(
    string Email,
    string Password,
    string? DeviceId = null,
    string? DeviceName = null);
