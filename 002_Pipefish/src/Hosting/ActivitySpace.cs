using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pipefish.Core;
using Pipefish.Diagnostics;
using Pipefish.Errors;
using Pipefish.Messages.Delivery;
using Pipefish.Transport;

namespace Pipefish.Hosting
{
    /// <summary>
    /// Runs the actors attached to it, one message at a time each, and exchanges their messages
    /// through a message store. Attach the actors, then <see cref="Start"/> the space, so that
    /// messages the store still holds from an earlier run reach them.
    /// </summary>
    public class ActivitySpace : IActivitySpace, IMessageStoreSubscription, IDisposable
    {
        private static readonly TimeSpan SchedulingInterval = TimeSpan.FromMilliseconds(10);

        private readonly IMessageStore messageStore;
        private readonly MessageInspectorCollection inspectors;
        private readonly object sync = new object();
        private readonly Dictionary<ActorId, ActorControlBlock> blocks = new Dictionary<ActorId, ActorControlBlock>();

        /// <summary>
        /// Messages that arrive for an actor while it is attaching, held until its block exists.
        /// </summary>
        private readonly Dictionary<ActorId, List<Message>> attaching = new Dictionary<ActorId, List<Message>>();

        private readonly AutoResetEvent messageArrived = new AutoResetEvent(false);
        private volatile bool disposed;

        public ActivitySpace(string name, IMessageStore messageStore, params IMessageInspector[] inspectors)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            if (messageStore == null)
                throw new ArgumentNullException("messageStore");

            this.Name = name;
            this.messageStore = messageStore;
            this.inspectors = new MessageInspectorCollection(inspectors);
            new Thread(this.ScheduleLoop) { IsBackground = true, Name = "Pipefish scheduler " + name }.Start();
        }

        public string Name { get; private set; }

        public bool CanAccept
        {
            get { return true; }
        }

        /// <summary>
        /// Subscribes to the message store, which then delivers what it holds for this space.
        /// </summary>
        public void Start()
        {
            this.messageStore.Subscribe(this);
        }

        public void Attach(string name, IActor actor, Action shutDownAction)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            if (actor == null)
                throw new ArgumentNullException("actor");

            var id = new ActorId(name + "@" + this.Name);
            lock (this.sync)
            {
                if (this.blocks.ContainsKey(id) || this.attaching.ContainsKey(id))
                    throw new InvalidOperationException("An actor is already attached as " + id);
                this.attaching.Add(id, new List<Message>());
            }

            ActorControlBlock block = null;
            try
            {
                actor.OnAttaching(this, id);
                block = new ActorControlBlock(actor, this, this.inspectors, shutDownAction ?? (() => { }));
            }
            finally
            {
                lock (this.sync)
                {
                    if (block != null)
                    {
                        foreach (var message in this.attaching[id])
                            block.Enqueue(message);
                        this.blocks.Add(id, block);
                    }
                    this.attaching.Remove(id);
                }
            }

            block.ScheduleNext();
        }

        /// <summary>
        /// Stops delivery to the actor and lets it detach; the actor's block shuts down once the
        /// message in progress, which may be the one detaching it, has been handled.
        /// </summary>
        public void Detach(IActor actor)
        {
            if (actor == null)
                throw new ArgumentNullException("actor");

            ActorControlBlock block;
            lock (this.sync)
            {
                if (!this.blocks.TryGetValue(actor.Id, out block))
                    return;
                this.blocks.Remove(actor.Id);
            }

            actor.OnDetaching();
            Task.Run(() => block.ShutDown());
        }

        public void Send(Message message)
        {
            if (message == null)
                throw new ArgumentNullException("message");

            var sender = this.FindActor(message.From);
            this.inspectors.OnSending(sender, message);
            this.messageStore.Store(message);
            this.inspectors.OnSent(sender, message);
        }

        public Task<Message> RequestAsync(Message message, TimeSpan waitTimeout)
        {
            if (message == null)
                throw new ArgumentNullException("message");

            ActorControlBlock block;
            lock (this.sync)
            {
                if (!this.blocks.TryGetValue(message.From, out block))
                    throw new InvalidOperationException("Only an attached actor can make a request; " + message.From + " is not attached");
            }

            var reply = block.AwaitReply(message.Id, waitTimeout);
            this.Send(message);
            return reply;
        }

        /// <summary>
        /// Sends <paramref name="body"/> to an actor from outside any actor, and returns its reply.
        /// </summary>
        public Task<TReply> RequestAsync<TReply>(ActorId to, IMessage body, TimeSpan timeout) where TReply : class, IMessage
        {
            var completionSource = new TaskCompletionSource<TReply>(TaskCreationOptions.RunContinuationsAsynchronously);
            var proxy = new AnonymousRequestProxy<TReply>(to, body, timeout, completionSource);
            this.Attach("Request-" + Guid.NewGuid().ToString("N"), proxy, null);
            this.Send(new Message(this.WellKnownActorId("Anonymous"), proxy.Id, new MakeRequestCommand()));
            return completionSource.Task;
        }

        public bool TryRevoke(Guid messageId, out Message revokedMessage)
        {
            if (!this.messageStore.TryRevoke(messageId, out revokedMessage))
                return false;

            this.inspectors.OnSendRevoked(this.FindActor(revokedMessage.From), revokedMessage);
            return true;
        }

        /// <summary>
        /// Describes each attached actor and its input queue.
        /// </summary>
        public IList<ActorDescription> DescribeActors()
        {
            return this.Blocks().Select(b => b.GetDescription()).ToList();
        }

        void IMessageStoreSubscription.Accept(Message message)
        {
            ActorControlBlock block;
            lock (this.sync)
            {
                List<Message> held;
                if (this.attaching.TryGetValue(message.To, out held))
                {
                    held.Add(message);
                    return;
                }

                this.blocks.TryGetValue(message.To, out block);
            }

            if (block == null)
            {
                this.ConfirmAccepted(message);
                this.RerouteOnDeliveryFailure(message, "The actor " + message.To + " is not attached to the activity space", null);
                return;
            }

            block.Enqueue(message);
            block.ScheduleNext();
            this.messageArrived.Set();
        }

        bool IMessageStoreSubscription.TryRevoke(Guid messageId, out Message revokedMessage)
        {
            foreach (var block in this.Blocks())
            {
                if (block.TryRevoke(messageId, out revokedMessage))
                    return true;
            }

            revokedMessage = null;
            return false;
        }

        internal void ConfirmAccepted(Message message)
        {
            this.messageStore.ConfirmAccepted(message);
        }

        /// <summary>
        /// Tells the sender that its message failed, unless the sender is anonymous or the message
        /// is itself a delivery failure.
        /// </summary>
        internal void RerouteOnDeliveryFailure(Message message, string reason, Exception exception)
        {
            Log.DebugFormat("Delivery of {0} failed: {1}", message, reason);
            if (message.Body is DeliveryFailureEvent || !message.From.HasValue || message.From.Name == "Anonymous")
                return;

            var error = (exception == null ? null : exception.GetBaseException()).ToError(reason);
            this.Send(message.Reply(new DeliveryFailureEvent(message, error)));
        }

        /// <summary>
        /// Stops delivery, then shuts down each actor still attached once its message in progress
        /// has been handled. The actors are not detached, so their saved state is kept.
        /// </summary>
        public void Dispose()
        {
            this.disposed = true;
            this.messageArrived.Set();
            this.messageStore.Unsubscribe(this.Name);
            foreach (var block in this.Blocks())
                block.ShutDown();
        }

        /// <summary>
        /// A block does not schedule itself once a message has been handled, so this loop
        /// schedules every block again while the space runs.
        /// </summary>
        private void ScheduleLoop()
        {
            while (!this.disposed)
            {
                var scheduled = false;
                foreach (var block in this.Blocks())
                    scheduled |= block.ScheduleNext();

                if (!scheduled)
                    this.messageArrived.WaitOne(SchedulingInterval);
            }
        }

        private IList<ActorControlBlock> Blocks()
        {
            lock (this.sync)
                return this.blocks.Values.ToList();
        }

        private IActor FindActor(ActorId id)
        {
            ActorControlBlock block;
            lock (this.sync)
                return this.blocks.TryGetValue(id, out block) ? block.Actor : null;
        }
    }
}
