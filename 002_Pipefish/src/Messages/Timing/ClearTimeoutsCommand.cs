using System.Diagnostics.CodeAnalysis;

namespace Pipefish.Messages.Timing
{
    /// <summary>
    /// Asks the clock (well-known named: <c>"Clock"</c>) to cancel any alarm requests with the same <see cref="Reminder"/>.
    /// </summary>
    public class ClearTimeoutsCommand : IMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClearTimeoutsCommand"/> class.
        /// </summary>
        /// <param name="reminder">
        /// The timeout events to clear.
        /// </param>
        public ClearTimeoutsCommand(object reminder)
        {
            // Every alarm whose reminder matches is cancelled, not just the latest one.
            this.Reminder = reminder;
        }

        /// <summary>
        /// Gets the timeout events to clear.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "object",
            Justification = "Defers to arbitrary usage.")]
        public object Reminder { get; private set; }
    }
}
