/*
 * Rate-limits access: AllowAccess returns true only when more than the delay has passed since the
 * last allowed call or since construction.
 */
using System;

namespace ZennoRa.Custom_Controls
{
    public class DelayAccessHelper
    {
        private int delayInMilliseconds;
        private DateTime accessTokenLastReadTime;

        public DelayAccessHelper(int delay)
        {
            delayInMilliseconds = delay;
            accessTokenLastReadTime = DateTime.Now;
        }

        public bool AllowAccess()
        {
            var delaySpan = new TimeSpan(0, 0, 0, 0, delayInMilliseconds);
            var checkAccessTime = DateTime.Now;
            // Example: with a delay of 500 ms and construction at t, a call at t+300 returns
            // false, while one at t+600 returns true and restarts the wait from t+600.
            if (checkAccessTime > accessTokenLastReadTime + delaySpan)
            {
                // Access allowed! Update lastRead variable as well:
                accessTokenLastReadTime = checkAccessTime;
                return true;
            }
            else
            {
                // We need to wait some more! :
                return false;
            }
        }
    }
}
