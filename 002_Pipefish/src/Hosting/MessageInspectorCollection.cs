using System;
using System.Collections.ObjectModel;
using Pipefish.Core;

namespace Pipefish.Hosting
{
    /// <summary>
    /// Aggregates a collection of inspectors with strict constructor taking an array.
    /// </summary>
    public class MessageInspectorCollection : Collection<IMessageInspector>, IMessageInspector
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="MessageInspectorCollection"/> class.
        /// </summary>
        public MessageInspectorCollection()
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="MessageInspectorCollection"/> class.
        /// </summary>
        /// <param name="inspectors">The inspectors to aggregate.</param>
        public MessageInspectorCollection(params IMessageInspector[] inspectors)
            : base(inspectors ?? new IMessageInspector[0])
        {
        }

        public void OnReceiving(IActor actor, Message message)
        {
            // Inspectors run in order; an exception from one stops the later ones and propagates
            // to the caller.
            foreach (var inspector in this)
                inspector.OnReceiving(actor, message);
        }

        public void OnSending(IActor actor, Message message)
        {
            foreach (var inspector in this)
                inspector.OnSending(actor, message);
        }

        public void OnSent(IActor actor, Message message)
        {
            foreach (var inspector in this)
                inspector.OnSent(actor, message);
        }

        public void OnSendRevoked(IActor actor, Message message)
        {
            foreach (var inspector in this)
                inspector.OnSendRevoked(actor, message);
        }

        public void OnReceived(IActor actor, Message message, Exception exceptionIfThrown)
        {
            foreach (var inspector in this)
                inspector.OnReceived(actor, message, exceptionIfThrown);
        }
    }
}
