using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pipefish.Core;
using Pipefish.Util;

namespace Pipefish.Hosting
{
    /// <summary>
    /// This is the runtime wrapper for a single actor; it holds incoming messages, awaits replies
    /// and schedules when the actor should process the next incoming message.
    /// </summary>
    internal sealed class ActorControlBlock
    {
        /// <summary>
        /// A single lock guards the input queue, the pending request table and the in-progress
        /// fields, so the check-then-dequeue in ScheduleNext and the reply matching in Enqueue see
        /// one consistent state.
        /// </summary>
        private readonly object sync = new object();

        /// <summary>
        /// Keyed by the id of the outgoing request; an entry exists only while AwaitReply is still
        /// waiting for that reply.
        /// </summary>
        private readonly IDictionary<Guid, TaskCompletionSource<Message>> pendingRequests = new Dictionary<Guid, TaskCompletionSource<Message>>();

        private readonly Queue<Message> inputQueue = new Queue<Message>();

        private readonly IActor actor;

        private readonly ActivitySpace space;

        private readonly IMessageInspector inspector;

        private readonly Action shutdownAction;

        /// <summary>
        /// Non-null exactly while a message is being handled; this is what keeps the actor to one
        /// message at a time.
        /// </summary>
        private Message inProgressMessage;

        private DateTime? inProgressSince;

        /// <summary>
        /// Initialises a new instance of the <see cref="ActorControlBlock"/> class.
        /// </summary>
        /// <param name="actor">The actor runtime state hold on behalf of. Must have an <see cref="IActor.Id"/> already assigned.</param>
        /// <param name="space">The space in which messages are exchanged.</param>
        /// <param name="inspector">An inspector that handles diagnostics notifications.</param>
        /// <param name="shutdownAction">A shutdown callback.</param>
        public ActorControlBlock(IActor actor, ActivitySpace space, IMessageInspector inspector, Action shutdownAction)
        {
            if (actor == null)
                throw new ArgumentNullException("actor");
            if (space == null)
                throw new ArgumentNullException("space");
            if (inspector == null)
                throw new ArgumentNullException("inspector");
            if (shutdownAction == null)
                throw new ArgumentNullException("shutdownAction");
            if (actor.Id == ActorId.Empty)
                throw new ArgumentException("Actor must have an ID assigned before creating control block.");
            this.actor = actor;
            this.space = space;
            this.inspector = inspector;
            this.shutdownAction = shutdownAction;
        }

        /// <summary>
        /// Gets the related actor.
        /// </summary>
        public IActor Actor { get { return actor; } }

        /// <summary>
        /// Gets a description containing the current internal state of the actor and its input queue.
        /// </summary>
        /// <returns>A snapshot of the actor state, which should never be null.</returns>
        public Diagnostics.ActorDescription GetDescription()
        {
            lock (sync)
            {
                var state = default(Persistence.ActorStateDictionary);
                var storageActor = Actor as Standard.IPersistentActor;
                if (storageActor != null)
                    state = storageActor.GetStorage().TryLoad();
                return new Diagnostics.ActorDescription(
                    Actor.Id,
                    Actor.GetType(),
                    new Queue<Message>(inputQueue),
                    pendingRequests.Keys,
                    inProgressMessage,
                    inProgressSince,
                    state);
            }
        }

        /// <summary>
        /// Accepts an input message and queues it for later inspection.
        /// </summary>
        /// <param name="message">The message to be processed.</param>
        public void Enqueue(Message message)
        {
            lock (sync)
            {
                // A reply to a pending request bypasses the input queue and completes the awaiting
                // task directly, so it is not held behind the message that is waiting on it.
                var requestId = message.TryGetInReplyTo();
                if (requestId.HasValue && this.pendingRequests.TryGetValue(requestId.Value, out var tcs))
                {
                    this.space.ConfirmAccepted(message);
                    // SetResult is called under the lock, so continuations that run inline on this
                    // thread run with the lock held.
                    tcs.SetResult(message);
                }
                else
                {
                    this.inputQueue.Enqueue(message);
                }
            }
        }

        /// <summary>
        /// If the actor is idle, schedules the next message and executes the actor on a separate task.
        /// </summary>
        /// <returns>A value indicating whether the next message was scheduled.</returns>
        public bool ScheduleNext()
        {
            lock (sync)
            {
                // Returning false here is not a failure: the caller may retry once the current
                // message completes.
                if (this.inProgressMessage != null)
                    return false;
                if (this.inputQueue.Count == 0)
                    return false;
                // The message is claimed under the lock before the task starts, so a second
                // ScheduleNext call cannot pick up a second message in the meantime.
                this.inProgressMessage = this.inputQueue.Dequeue();
                this.inProgressSince = DateTime.UtcNow;
            }
            // StartNew with an async lambda returns a task of a task; the inner work is neither
            // awaited nor observed here, so every error must be handled inside the lambda.
            Task.Factory.StartNew(async () =>
            {
                Message message;
                Exception receiveError = null;
                lock (sync)
                {
                    message = this.inProgressMessage;
                    Diagnostics.Log.DebugFormat("Actor {0} processing message: {1}", actor.Id, message.MessageType);
                } 
                try
                {
                    this.space.ConfirmAccepted(message);
                    this.inspector.OnReceiving(this.actor, message);

                    // Ensure any current stack trace is captured in exceptions thrown.
                    await this.actor.OnReceivingAsync(message).WithFullStackTrace();
                }
                catch (Exception x)
                {
                    receiveError = x;
                    Diagnostics.Log.Error(x, "Caught exception while receiving: " + message);
                    // A handler failure is rerouted rather than rethrown, so the actor keeps
                    // processing later messages.
                    this.space.RerouteOnDeliveryFailure(message, "The message could not be handled", x);
                }
                finally
                {
                    Diagnostics.Log.DebugFormat("Actor {0} completed message: {1}", actor.Id, message.MessageType);
                    // An inspector failure is only logged, so that the in-progress fields below
                    // are always cleared; otherwise the actor would never schedule again.
                    try
                    {
                        this.inspector.OnReceived(this.actor, message, receiveError);
                    }
                    catch (Exception exc)
                    {
                        Diagnostics.Log.ErrorFormat(exc, "Exception raised by inspector 'on received': {0}", message);
                    }
                    // Clearing these last makes the actor schedulable again and releases a waiting
                    // ShutDown.
                    lock (sync)
                    {
                        this.inProgressMessage = null;
                        this.inProgressSince = null;
                    }
                }
            });
            return true;
        }

        /// <summary>
        /// Awaits the completion of a reply to an earlier request.
        /// </summary>
        /// <param name="originatingMessageId">The id of the related request.</param>
        /// <param name="waitTimeout">The maximum amount of time to wait for the reply before a timeout will occur.</param>
        /// <returns>A task that will be completed with the response.</returns>
        public Task<Message> AwaitReply(Guid originatingMessageId, TimeSpan waitTimeout)
        {
            Diagnostics.Log.Debug("Awaiting  reply for "+originatingMessageId+" for actor "+this.actor);
            var tcs = new TaskCompletionSource<Message>();
            // Dictionary.Add throws if a reply to the same request id is already being awaited.
            lock (sync)
                this.pendingRequests.Add(originatingMessageId, tcs);
            // The entry is removed whether the reply arrives, times out or faults, so late replies
            // fall through to the input queue instead.
            return tcs.Task.WithTimeout(waitTimeout).ContinueWith(t =>
            {
                lock (sync)
                    this.pendingRequests.Remove(originatingMessageId);
                if (t.IsFaulted)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(t.Exception.InnerException).Throw();
                return t.Result;
            });
        }

        /// <summary>
        /// Shuts down the agent when the current message has been processed.
        /// </summary>
        public void ShutDown()
        {
            // Polls every 20 ms until no message is in progress; this blocks the calling thread
            // and never returns while a handler keeps running.
            while (true)
            {
                lock (sync)
                {
                    if (this.inProgressMessage == null)
                    {
                        // Invoked under the lock so that no new message can be scheduled between
                        // the idle check and shutdown.
                        this.shutdownAction();
                        break;
                    }
                }
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Attempts to revoke, or cancel a pending outgoing message.
        /// </summary>
        /// <param name="messageId">The id of the message to revoke.</param>
        /// <param name="revokedMessage">This will be set to the message instance that was created or <c>null</c>.</param>
        /// <returns><c>true</c> if the message was found and revoked; otherwise <c>false</c>.</returns>
        public bool TryRevoke(Guid messageId, out Message revokedMessage)
        {
            lock (sync)
            {
                // SingleOrDefault throws if the queue holds more than one message with the same
                // id.
                var revoked = this.inputQueue.SingleOrDefault(m => m.Id == messageId);
                if (revoked != null)
                {
                    // Queue has no removal by item, so the queue is rebuilt without the revoked
                    // message, keeping the order of the rest.
                    var requeue = new Queue<Message>(this.inputQueue.Where(m => m != revoked));
                    this.inputQueue.Clear();
                    while (requeue.Count > 0)
                        this.inputQueue.Enqueue(requeue.Dequeue());
                    revokedMessage = revoked;
                    return true;
                }
                else
                {
                    revokedMessage = null;
                    return false;
                }
            }
        }
    }
}
