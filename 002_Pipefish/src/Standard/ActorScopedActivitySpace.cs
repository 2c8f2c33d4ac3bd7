using System;
using System.Threading.Tasks;
using Pipefish.Core;

namespace Pipefish.Standard
{
    /// <summary>
    /// Provides an overridden activity space supporting messages through associated aspects.
    /// </summary>
    internal class ActorScopedActivitySpace : IActivitySpace, IActivitySpaceDecorator
    {
        private readonly IAspect aspects;
        private readonly IActivitySpace activitySpace;

        /// <summary>
        /// Initializes a new instance of <see cref="ActorScopedActivitySpace"/>.
        /// </summary>
        /// <param name="aspects">The aspects to be propagated through an inserted message.</param>
        /// <param name="activitySpace">The activity space to delegate events to.</param>
        public ActorScopedActivitySpace(IAspect aspects, IActivitySpace activitySpace)
        {
            this.aspects = aspects;
            this.activitySpace = activitySpace;
        }

        #region [IActivitySpace]

        /// <summary>
        /// Gets the name of the current processing domain, for the purpose of mutual discoverability (uses the activity space name).
        /// </summary>
        public string Name
        {
            get { return this.activitySpace.Name; }
        }

        /// <summary>
        /// Sends the given message to its destination.
        /// </summary>
        /// <param name="message">A fully formed message with source and destination information, to be sent non-blockingly.</param>
        public void Send(Message message)
        {
            // OnSent runs even when the send throws, so aspects always see a completed pair of
            // calls.
            try
            {
                this.aspects.OnSending(message);
                this.activitySpace.Send(message);
            }
            finally
            {
                this.aspects.OnSent(message);
            }
        }

        /// <summary>
        /// Returns a task object containing the reply to the given message in a certain duration.
        /// </summary>
        /// <param name="message">The message to be sent.</param>
        /// <param name="waitTimeout">The duration (with respect to expiry of the containing message) within which to wait for a response.</param>
        /// <returns>A task to be completed with the reply to the incoming message.</returns>
        public Task<Message> RequestAsync(Message message, TimeSpan waitTimeout)
        {
            // Here OnSending runs outside the try block, so if it throws, OnSent is skipped, which
            // is unlike Send.
            this.aspects.OnSending(message);
            try
            {
                // OnSent runs once the request is issued, not once the reply arrives.
                return this.activitySpace.RequestAsync(message, waitTimeout);
            }
            finally
            {
                this.aspects.OnSent(message);
            }
        }

        /// <summary>
        /// Attaches an actor to the local space.
        /// </summary>
        /// <param name="name">The stable named state of the attached entity.</param>
        /// <param name="actor">The actor to be attached.</param>
        /// <param name="shutDownAction">An action invoked following a shut down instruction.</param>
        public void Attach(string name, IActor actor, Action shutDownAction)
        {
            this.activitySpace.Attach(name, actor, shutDownAction);
        }

        /// <summary>
        /// Detaches an agent from the local space in situations when it should no longer receive messages.
        /// </summary>
        /// <param name="actor">The actor to be shut down.</param>
        public void Detach(IActor actor)
        {
            this.activitySpace.Detach(actor);
        }

        /// <summary>
        /// Attempts to revoke, or cancel a pending outgoing message.
        /// </summary>
        /// <param name="messageId">The <see cref="Message.Id"/> of the message to revoke.</param>
        /// <param name="revokedMessage">This will be set to the message instance that was created or <c>null</c>.</param>
        /// <returns><c>true</c> if the message was found and revoked; otherwise <c>false</c>.</returns>
        public bool TryRevoke(Guid messageId, out Message revokedMessage)
        {
            return this.activitySpace.TryRevoke(messageId, out revokedMessage);
        }

        #endregion

        #region [IActivitySpaceDecorator]

        /// <summary>
        /// Gets the inherited activity space instance.
        /// </summary>
        public IActivitySpace DecoratedActivitySpace
        {
            get { return activitySpace; }
        }

        #endregion
    }
}
