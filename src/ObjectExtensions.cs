namespace selrodor;

public static class ObjectExtensions
{
    /// <summary>
    /// Runs the action on the value and returns the same value, so a control can be configured
    /// inline inside an object or collection initialiser.
    /// </summary>
    public static T Also<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
