using System.Net;

namespace ValroRia.Infrastructure.Networking;

/// <summary>
/// A non-success answer of the account server. It is an InvalidOperationException, so Guard shows
/// its message in the status bar.
/// </summary>
public sealed class AccountApiException(HttpStatusCode statusCode, string message) : InvalidOperationException(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}
