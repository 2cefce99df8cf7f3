namespace selrodor.Services;

/// <summary>
/// A route rule or port entry the user typed is not valid; the message names the box and the entry.
/// </summary>
public sealed class RouteRulesValidationException : Exception
{
    public RouteRulesValidationException(string message)
        : base(message)
    {
    }
}
