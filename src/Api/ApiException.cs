namespace selrodor.Api;

/// <summary>
/// A failure the service reported: a nonzero code with its message, or HTTP 401.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(string message, bool isAuthorizationFailure = false)
        : base(message)
    {
        IsAuthorizationFailure = isAuthorizationFailure;
    }

    /// <summary>
    /// True for HTTP 401: the stored token is no longer accepted.
    /// </summary>
    public bool IsAuthorizationFailure { get; }
}
