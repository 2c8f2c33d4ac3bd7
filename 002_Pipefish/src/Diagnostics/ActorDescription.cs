using System;
using System.Collections.Generic;
using System.Linq;
using Pipefish.Core;
using Pipefish.Persistence;

namespace Pipefish.Diagnostics
{
    /// <summary>
    /// A snapshot of an actor and its input queue; it does not change once taken.
    /// </summary>
    public class ActorDescription
    {
        public ActorDescription(ActorId id, Type actorType, IEnumerable<Message> inputQueue, IEnumerable<Guid> pendingRequests, Message inProgressMessage, DateTime? inProgressSince, ActorStateDictionary state)
        {
            this.Id = id;
            this.ActorType = actorType;
            this.InputQueue = inputQueue.ToList().AsReadOnly();
            this.PendingRequests = pendingRequests.ToList().AsReadOnly();
            this.InProgressMessage = inProgressMessage;
            this.InProgressSince = inProgressSince;
            this.State = state;
        }

        public ActorId Id { get; private set; }

        public Type ActorType { get; private set; }

        public IList<Message> InputQueue { get; private set; }

        /// <summary>
        /// Gets the ids of the requests whose replies the actor is awaiting.
        /// </summary>
        public IList<Guid> PendingRequests { get; private set; }

        public Message InProgressMessage { get; private set; }

        public DateTime? InProgressSince { get; private set; }

        /// <summary>
        /// Gets the stored state of a persistent actor, or null.
        /// </summary>
        public ActorStateDictionary State { get; private set; }
    }
}
