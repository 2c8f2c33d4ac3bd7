using System;
using System.Threading.Tasks;
using Pipefish.Core;
using Pipefish.Messages.Timing;

namespace Pipefish.Hosting
{
    /// <summary>
    /// An actor used when making a request that does not expect a send-back response correspondence.
    /// The actor is attached for the duration of the operation awaiting the return of the same message.
    /// </summary>
    /// <typeparam name="TReply">The message type to be returned.</typeparam>
    [System.ComponentModel.Description("Internal Request")]
    public class AnonymousRequestProxy<TReply> : Actor,
        IReceiveAsync<MakeRequestCommand>,
        IReceive<TimeoutElapsedEvent>
        where TReply : class, IMessage
    {
        private const string CleanupReminder = "Cleanup";

        private readonly ActorId to;
        private readonly IMessage messageToSend;
        private readonly TimeSpan timeout;
        private readonly TaskCompletionSource<TReply> completionSource;

        /// <summary>
        /// Initializes a new instance of <see cref="AnonymousRequestProxy{TReply}"/>.
        /// </summary>
        /// <param name="to">The actor to which the message is to be sent.</param>
        /// <param name="messageToSend">The message to be sent.</param>
        /// <param name="timeout">A timeout related to a previously initiated request.</param>
        /// <param name="completionSource">The task completion source to be updated in response to a receipt or timeout.</param>
        public AnonymousRequestProxy(ActorId to, IMessage messageToSend, TimeSpan timeout, TaskCompletionSource<TReply> completionSource)
        {
            this.to = to;
            this.messageToSend = messageToSend;
            this.timeout = timeout;
            this.completionSource = completionSource;
        }

        /// <summary>
        /// Asynchronously makes the initial request.
        /// </summary>
        /// <param name="message">Indicates that the actor should make the initial request now.</param>
        public async Task ReceiveAsync(MakeRequestCommand message)
        {
            // The cleanup reminder fires one hour after the request timeout, so the proxy detaches
            // even if the request never completes; for a 30 s timeout that is 1 h 0 min 30 s
            // later.
            this.SetTimeout(this.timeout.Add(TimeSpan.FromHours(1)), CleanupReminder);
            try
            {
                var response = await this.RequestAsync<TReply>(this.to, this.messageToSend, this.timeout);
                this.completionSource.SetResult(response);
            }
            catch (Exception x)
            {
                // A timeout or a delivery failure reaches the caller as a faulted task rather than
                // being thrown here.
                this.completionSource.SetException(x);
            }
            // Completes on both paths, so the proxy never outlives a single request.
            this.Complete();
        }

        #region [IReceive members]

        public void Receive(TimeoutElapsedEvent message)
        {
            if (CleanupReminder.Equals(message.Reminder))
            {
                this.Complete();
                return;
            }
            // Any reminder other than the cleanup one is unexpected for this proxy and is treated
            // as an error.
            throw new ArgumentException("Unrecognised timeout reminder: " + message.Reminder);
        }

        #endregion

        public override void OnDetaching()
        {
            // Cancels the pending cleanup alarm so that the clock does not later send an event to
            // a detached actor.
            this.Send(Space.WellKnownActorId("Clock"), new ClearTimeoutsCommand(CleanupReminder));
            base.OnDetaching();
        }
    }
}
