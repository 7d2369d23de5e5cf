/*
 * Exception with the three usual constructors, carrying a message and an optional inner exception.
 */
namespace ZennoRa;

public class MockupDataNotActivatedException : Exception
{
    public MockupDataNotActivatedException()
    {
    }

    public MockupDataNotActivatedException(string message)
        : base(message)
    {
    }

    public MockupDataNotActivatedException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
