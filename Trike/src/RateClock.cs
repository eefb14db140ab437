/*
 * A bandwidth limit in KB/s. Every reader that shares a clock books its bytes on one timeline and
 * sleeps until its share is due, so all of them together keep to the limit.
 */
using System;
using System.Diagnostics;
using System.Threading;

class RateClock {
    volatile int limit;
    /// <summary>
    /// The Stopwatch time at which the bytes booked so far are all due.
    /// </summary>
    long due;

    /// <summary>
    /// 0 means no limit.
    /// </summary>
    public int Limit { get { return limit; } }

    public void Set(int kb) { limit = Math.Max(0, kb); }

    /// <summary>
    /// Returns at once when there is no limit; otherwise sleeps until the bytes are due, in short
    /// steps so that a cancel ends the wait. A clock left idle does not save up a burst.
    /// </summary>
    public void Wait(Transfer transfer, long bytes) {
        int kb = limit;
        if (kb <= 0) return;
        long now = Stopwatch.GetTimestamp(), until;
        lock (this) {
            if (due < now) due = now;
            due += (long)(bytes * (double)Stopwatch.Frequency / (kb * 1024.0));
            until = due;
        }
        while (!transfer.cancel) {
            long left = (until - Stopwatch.GetTimestamp()) * 1000 / Stopwatch.Frequency;
            if (left <= 0) return;
            Thread.Sleep((int)Math.Min(left, 100));
        }
    }
}
