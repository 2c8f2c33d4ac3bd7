using System;
using System.Reflection;
using System.Threading.Tasks;
using Pipefish.Core;
using Pipefish.Errors;
using Pipefish.Messages;
using Pipefish.Messages.Delivery;
using Pipefish.Messages.Timing;
using Pipefish.Standard;
using Pipefish.Transport;

namespace Pipefish
{
    /// <summary>
    /// Base for actors. Bodies are routed to the <see cref="IReceive{T}"/> or
    /// <see cref="IReceiveAsync{T}"/> this instance implements for their runtime type, after the
    /// registered aspects have seen them.
    /// </summary>
    public abstract class Actor : IActor
    {
        private static readonly MethodInfo ReceiveTypedMethod = typeof(Actor).GetMethod(nameof(ReceiveTypedAsync), BindingFlags.Instance | BindingFlags.NonPublic);

        private readonly AspectCollection aspects = new AspectCollection();

        public ActorId Id { get; private set; }

        /// <summary>
        /// Gets the space this actor is attached to, as seen through its aspects.
        /// </summary>
        protected IActivitySpace Space { get; private set; }

        /// <summary>
        /// Adds an aspect; all aspects must be registered before the actor is attached.
        /// </summary>
        protected void RegisterAspect(IAspect aspect)
        {
            if (aspect == null)
                throw new ArgumentNullException("aspect");

            this.aspects.Add(aspect);
        }

        public virtual void OnAttaching(IActivitySpace space, ActorId id)
        {
            this.Id = id;
            this.Space = new ActorScopedActivitySpace(this.aspects, space);
            this.aspects.Attach(this, this.Space);
        }

        public virtual async Task OnReceivingAsync(Message message)
        {
            Exception error = null;
            try
            {
                if (this.aspects.OnReceiving(message) != Intervention.Handled)
                    await this.ReceiveAsync(message);
            }
            catch (Exception ex)
            {
                error = ex;
                if (this.aspects.OnError(message, ex) != Intervention.Handled)
                    throw;
            }
            finally
            {
                this.aspects.OnReceived(message, error);
            }
        }

        public virtual void OnDetaching()
        {
            this.aspects.OnDetaching();
        }

        private async Task ReceiveAsync(Message message)
        {
            var receiveTyped = ReceiveTypedMethod.MakeGenericMethod(message.Body.GetType());
            var received = await (Task<bool>)receiveTyped.Invoke(this, BindingFlags.DoNotWrapExceptions, null, new object[] { message }, null);
            if (received || this.aspects.OnReceiveMethodMissing(message) == Intervention.Handled)
                return;

            if (message.Body is DeliveryFailureEvent deliveryFailure)
            {
                await this.OnHandleFailedAsync(message, deliveryFailure.FailedMessage, deliveryFailure.Error);
                return;
            }

            throw new PipefishException("Actor " + this.Id + " has no handler for message type " + message.MessageType);
        }

        private async Task<bool> ReceiveTypedAsync<TBody>(Message message) where TBody : class, IMessage
        {
            if (this is IReceiveAsync<TBody> asyncHandler)
            {
                await asyncHandler.ReceiveAsync(message.GetBody<TBody>());
                return true;
            }

            if (this is IReceive<TBody> handler)
            {
                handler.Receive(message.GetBody<TBody>());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Called for a delivery failure that no handler takes; by default it raises the error.
        /// </summary>
        protected virtual Task OnHandleFailedAsync(Message deliveryFailure, Message failedMessage, Error error)
        {
            throw error.ToException();
        }

        /// <summary>
        /// Sends a body without waiting for a reply, and returns the message as sent.
        /// </summary>
        protected Message Send(ActorId to, IMessage body, TimeSpan? ttl = null, DeliveryMode deliveryMode = DeliveryMode.Persistent)
        {
            var message = new Message(this.Id, to, body);
            if (deliveryMode == DeliveryMode.Ephemeral)
                message.SetIsEphemeral(true);
            this.Space.SendWithExpiry(message, ttl);
            return message;
        }

        /// <summary>
        /// Sends a request that expires after <paramref name="timeout"/> and waits as long for the
        /// reply; a delivery failure in reply is raised as an exception.
        /// </summary>
        protected async Task<TReply> RequestAsync<TReply>(ActorId to, IMessage body, TimeSpan timeout) where TReply : IMessage
        {
            var request = new Message(this.Id, to, body);
            request.SetIsEphemeral(true);
            request.SetExpiresAt(DateTime.UtcNow + timeout);

            var reply = await this.Space.RequestAsync(request, timeout);
            if (reply.Body is DeliveryFailureEvent deliveryFailure && !(reply.Body is TReply))
                throw deliveryFailure.Error.ToException();

            return reply.GetBody<TReply>();
        }

        /// <summary>
        /// Asks the space's clock for a <see cref="TimeoutElapsedEvent"/> carrying the reminder.
        /// </summary>
        protected void SetTimeout(TimeSpan after, object reminder)
        {
            this.Send(this.Space.WellKnownActorId("Clock"), new SetTimeoutCommand(DateTime.UtcNow + after, reminder));
        }

        /// <summary>
        /// Detaches this actor from its space.
        /// </summary>
        protected void Complete()
        {
            this.Space.Detach(this);
        }
    }
}
