/*
 * Event arguments carrying one value of any type, fixed when constructed.
 */
namespace ZennoRa
{
    public class CEventArgs<T> : System.EventArgs
    {
        public CEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }
}
