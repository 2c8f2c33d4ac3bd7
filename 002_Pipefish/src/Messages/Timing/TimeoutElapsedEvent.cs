using System;
using System.Diagnostics.CodeAnalysis;

namespace Pipefish.Messages.Timing
{
    /// <summary>
    /// Raised when a previously requested alarm (time-based event) has passed.
    /// </summary>
    public class TimeoutElapsedEvent : IMessage
    {
        /// <summary>
        /// Initializes a new instance of <see cref="TimeoutElapsedEvent"/>.
        /// </summary>
        /// <param name="timeoutAtUtc">
        /// The UTC time at which to raise the timeout event.
        /// </param>
        /// <param name="reminder">
        /// An externally-significant property to be returned in related timeout or cancellation events.
        /// </param>
        public TimeoutElapsedEvent(DateTime timeoutAtUtc, object reminder)
        {
            TimeoutAtUtc = timeoutAtUtc;
            // The reminder is carried back from the originating SetTimeoutCommand so that the
            // receiver can tell its alarms apart.
            Reminder = reminder;
        }

        /// <summary>
        /// Gets the UTC time at which to raise the timeout event.
        /// </summary>
        public DateTime TimeoutAtUtc { get; private set; }

        /// <summary>
        /// Gets an externally-significant property to be returned in related timeout or cancellation events.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "object",
            Justification = "Provides control over arbitrary requirements.")]
        public object Reminder { get; set; }
    }
}
