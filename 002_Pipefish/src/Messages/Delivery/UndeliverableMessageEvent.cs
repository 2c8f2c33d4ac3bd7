using Pipefish.Core;

namespace Pipefish.Messages.Delivery
{
    /// <summary>
    /// Signals that a message could not be delivered to the actor.
    /// </summary>
    public class UndeliverableMessageEvent : IMessage
    {
        /// <summary>
        /// Initializes a new instance of <see cref="UndeliverableMessageEvent"/>.
        /// </summary>
        /// <param name="undeliverableMessage">The message that could not be delivered.</param>
        public UndeliverableMessageEvent(Message undeliverableMessage)
        {
            // No null check here, unlike DeliveryFailureEvent, so UndeliverableMessage may be
            // null.
            this.UndeliverableMessage = undeliverableMessage;
        }

        /// <summary>
        /// Gets the message that could not be delivered.
        /// </summary>
        public Message UndeliverableMessage { get; private set; }
    }
}
