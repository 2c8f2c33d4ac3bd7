/*
 * Base class for the aspects attached to an actor in an activity space. Attach stores the actor
 * and space. Send and RequestAsync depend on that stored state, so Attach must run before either
 * is called. OnReceiving uses reflection to route each message by the runtime type of its body to
 * a matching IAspectReceiving<TBody> implementation. Every other hook does nothing, or reports
 * NotHandled, until a subclass overrides it.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Pipefish.Core;
using Pipefish.Errors;
using Pipefish.Hosting;
using Pipefish.Messages.Delivery;
using Pipefish.Standard;
using Pipefish.Util;

namespace Pipefish
{
    public abstract class Aspect : IAspect
    {
        /// <summary>
        /// The open generic method is looked up once. OnReceiving then closes it over each
        /// message's body type.
        /// </summary>
        private static readonly MethodInfo OnReceivingTypedMethod = typeof(Aspect).GetMethod(nameof(OnReceivingTyped), BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(5);

        protected IActor Actor { get; private set; }
        protected IActivitySpace Space { get; private set; }

        public virtual void Attach(IActor actor, IActivitySpace space)
        {
            Actor = actor;
            Space = space;
        }
        
        public virtual Intervention OnReceiving(Message message)
        {
            // For a body of type CaptiveProcessCompletionEvent this builds
            // OnReceivingTyped<CaptiveProcessCompletionEvent>. A body type that is not a class
            // implementing IMessage fails the generic constraint, and MakeGenericMethod throws
            // ArgumentException.
            var onReceivingTyped = OnReceivingTypedMethod.MakeGenericMethod(message.Body.GetType());
            return (Intervention) onReceivingTyped.Invoke(this, new object[] { message });
        }

        private Intervention OnReceivingTyped<TBody>(Message message) where TBody : class, IMessage
        {
            // An aspect that does not implement the receiving interface for this body type leaves
            // the message NotHandled.
            if (this is IAspectReceiving<TBody> handler)
                return handler.Recieving(message.GetBody<TBody>());

            return Intervention.NotHandled;
        }
        
        public virtual void OnReceived(Message message, Exception exceptionIfThrown)
        {
        }

        public virtual void OnSending(Message message)
        {
        }

        public virtual void OnSent(Message message)
        {
        }

        public virtual Intervention OnReceiveMethodMissing(Message message)
        {
            return Intervention.NotHandled;
        }

        public virtual Intervention OnError(Message message, Exception ex)
        {
            return Intervention.NotHandled;
        }

        public virtual void OnDetaching()
        {
        }
        
        protected Message Send(ActorId to, IMessage message, TimeSpan? ttl = null, bool isTracked = false)
        {
            // Attach must have been called. Without it there is no space to send through and no
            // actor id to use as the sender.
            if (Space == null)
                throw new InvalidOperationException("This aspect has not been attached to the activity space");

            var request = new Message(Actor.Id, to, message);
            request.SetIsTracked(isTracked);
            Space.SendWithExpiry(request, ttl);

            return request;
        }

        protected async Task<TReply> RequestAsync<TReply>(ActorId to, IMessage message, TimeSpan? ttl = null, bool isTracked = false) where TReply : IMessage
        {
            if (Space == null)
                throw new InvalidOperationException("This aspect has not been attached to the activity space");

            // One timeout serves two purposes: it is the expiry stamped on the request and the
            // time spent waiting for the reply. With no ttl both are 5 seconds.
            var timeout = ttl ?? DefaultRequestTimeout;

            var request = new Message(Actor.Id, to, message);
            // The request is ephemeral and expires when the wait ends, so it is not delivered
            // after the caller has stopped waiting.
            request.SetIsEphemeral(true);
            request.SetExpiresAt(DateTime.UtcNow + timeout);
            request.SetIsTracked(isTracked);

            var reply = await Space.RequestAsync(request, timeout);

            // A reply of the expected type is returned. A delivery failure is rethrown as the
            // exception its error describes. Any other body raises InvalidCastException.
            if (reply.Body is TReply)
                return reply.GetBody<TReply>();

            if (reply.Body is DeliveryFailureEvent deliveryFailure)
                throw deliveryFailure.Error.ToException();

            throw new InvalidCastException($"The body of message type {reply.MessageType} is not assignable to reply type {typeof(TReply)}");
        }
    }
}
