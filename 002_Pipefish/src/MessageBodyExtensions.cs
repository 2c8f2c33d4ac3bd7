using System;
using Pipefish.Core;

namespace Pipefish
{
    /// <summary>
    /// Extensions to easily interrogate a message and retrieve certain properties.
    /// </summary>
    public static class MessageBodyExtensions
    {
        /// <summary>
        /// Weak keys let a body's attached Message be collected together with the body, and with no
        /// changes to the body type.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IMessage, Message> MessageDetails
            = new System.Runtime.CompilerServices.ConditionalWeakTable<IMessage, Message>();

        /// <summary>
        /// Finds the pipeline message reference for the given message body.
        /// </summary>
        /// <param name="messageBody">The message body provided to an instance method.</param>
        /// <returns>A message containing the correspondence data for the given body.</returns>
        public static Message GetMessage(this IMessage messageBody)
        {
            if (messageBody == null)
                throw new ArgumentNullException("messageBody");
            // The factory throws, so lookup fails for bodies that never passed through GetBody
            // instead of adding an entry.
            return MessageDetails.GetValue(messageBody, m => { throw new InvalidOperationException("This message does not have any message properties attached."); });
        }

        /// <summary>
        /// Returns the message body from the original message.
        /// </summary>
        /// <param name="original">The original typed message.</param>
        /// <returns>A wrapper containing the pipeline message and the actual body.</returns>
        public static TMessage GetBody<TMessage>(this Message original) where TMessage : IMessage
        {
            // This registers the original as the body's Message on first use; if the body is
            // already registered, the existing entry is kept and its body is returned.
            var message = MessageDetails.GetValue(original.Body, key => original);
            return (TMessage)message.Body;
        }
    }
}
