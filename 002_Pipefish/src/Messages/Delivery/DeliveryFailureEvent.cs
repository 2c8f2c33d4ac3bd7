using System;
using Pipefish.Core;

namespace Pipefish.Messages.Delivery
{
    /// <summary>
    /// Signals that a message meant for the actor could not be handled successfully.
    /// </summary>
    public class DeliveryFailureEvent : IMessage
    {
        /// <summary>
        /// Initializes a new instance of <see cref="DeliveryFailureEvent"/>.
        /// </summary>
        /// <param name="failedMessage">The message that could not be handled.</param>
        /// <param name="error">The error describing the failure.</param>
        public DeliveryFailureEvent(Message failedMessage, Error error)
        {
            // Both arguments are required, so handlers can rely on FailedMessage and Error being
            // set.
            if (failedMessage == null)
                throw new ArgumentNullException("failedMessage");
            if (error == null)
                throw new ArgumentNullException("error");

            this.FailedMessage = failedMessage;
            this.Error = error;
        }

        /// <summary>
        /// Gets the message that could not be handled.
        /// </summary>
        public Message FailedMessage { get; private set; }

        /// <summary>
        /// Gets the error describing the failure.
        /// </summary>
        public Error Error { get; private set; }
    }
}
