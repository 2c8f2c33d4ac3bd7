using System;
using System.Threading.Tasks;

namespace Pipefish.Core
{
    /// <summary>
    /// A shared space for coordinating concurrent message exchange between actors.
    /// </summary>
    public interface IActivitySpace
    {
        /// <summary>
        /// Gets the name of this activity space.
        /// </summary>
        /// <value>
        /// The name of this activity space.
        /// </value>
        string Name { get; }

        /// <summary>
        /// Sends the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        void Send(Message message);

        /// <summary>
        /// Sends a message and returns a task for the reply message, bounded by the given wait
        /// timeout.
        /// </summary>
        Task<Message> RequestAsync(Message message, TimeSpan waitTimeout);

        /// <summary>
        /// The shut-down action is supplied by the caller at attach time, alongside the local name
        /// for the actor.
        /// </summary>
        void Attach(string name, IActor actor, Action shutDownAction);
        void Detach(IActor actor);

        /// <summary>
        /// Returns false when the message cannot be revoked; on success the revoked message is
        /// handed back.
        /// </summary>
        bool TryRevoke(Guid messageId, out Message revokedMessage);
    }
}
