using System;
using System.Threading;

namespace MIROVIA.Core
{
    /// <summary>
    /// Makes long ids.
    /// </summary>
    public static class Long
    {
        static long last;

        /// <summary>
        /// A unique, increasing id from the clock's ticks, safe across threads.
        /// </summary>
        public static long NewLong()
        {
            long previous, next;
            do
            {
                previous = Interlocked.Read(ref last);
                next = Math.Max(previous + 1, DateTime.UtcNow.Ticks);
            }
            while (Interlocked.CompareExchange(ref last, next, previous) != previous);
            return next;
        }
    }
}
