/*
 * Defines a TimeSpan of Timeout.Infinite milliseconds for infinite waits.
 */
using System;
using System.Threading;

namespace Pipefish.Util
{
    public static class TimeoutEx
    {
        public static readonly TimeSpan InfiniteTimeSpan
            = new TimeSpan(0, 0, 0, 0, Timeout.Infinite);
    }
}
