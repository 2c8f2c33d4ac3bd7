using System;

namespace Pipefish.Messages.Timing
{
    /// <summary>
    /// Asks the clock (well-known named: <c>"Clock"</c>) to publish a timeout event at a nominated timeout - if not cancelled.
    /// </summary>
    public class SetTimeoutCommand : IMessage
    {
        /// <summary>
        /// Initializes a new instance of <see cref="SetTimeoutCommand"/>.
        /// </summary>
        /// <param name="timeoutAtUtc">
        /// The UTC time at which to raise the timeout event.
        /// </param>
        /// <param name="reminder">
        /// An externally-significant property to be returned in related timeout or cancellation events.
        /// </param>
        public SetTimeoutCommand(DateTime timeoutAtUtc, object reminder)
        {
            // The time is stored as given; nothing here converts it or checks that it is UTC.
            TimeoutAtUtc = timeoutAtUtc;
            // The clock returns the reminder in the matching TimeoutElapsedEvent, and
            // ClearTimeoutsCommand uses it to select alarms to cancel.
            Reminder = reminder;
        }

        /// <summary>
        /// Gets the UTC time at which to raise the timeout event.
        /// </summary>
        public DateTime TimeoutAtUtc { get; private set; }

        /// <summary>
        /// Gets an externally-significant property to be returned in related timeout or cancellation events.
        /// </summary>
        public object Reminder { get; private set; }
    }
}
