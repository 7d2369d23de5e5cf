namespace ZennoRa;

/// <summary>
/// Thrown by the web service calls when the app may not connect to the server.
/// </summary>
public class ConnectionNotAllowedException : Exception
{
    public ConnectionNotAllowedException()
    {
    }

    public ConnectionNotAllowedException(string message)
        : base(message)
    {
    }

    public ConnectionNotAllowedException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
