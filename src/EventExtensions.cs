/*
 * Helpers that raise events only when handlers exist. One wraps a value in CEventArgs, and one
 * reports whether it raised the event.
 */
using System;

namespace ZennoRa
{
    public static class EventExtensions
    {
        public static void Invoke<T>(this EventHandler<CEventArgs<T>> handler, object sender, T value)
        {
            handler?.Invoke(sender, new CEventArgs<T>(value));
        }

        public static bool TryInvoke<T>(this EventHandler<T> handler, object sender, T args)
            where T : EventArgs
        {
            if (handler == null)
            {
                return false;
            }

            handler(sender, args);

            return true;
        }
    }
}
