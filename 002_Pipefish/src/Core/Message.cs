/*
 * Carries a body between two actors together with a fresh Guid id and a header dictionary; the
 * private setters and the private constructor let Newtonsoft.Json restore it.
 */
using System;
using Newtonsoft.Json;

namespace Pipefish.Core
{
    /// <summary>
    /// A body travelling from one actor to another, with its headers.
    /// </summary>
    public class Message
    {
        [JsonConstructor]
        private Message()
        {
        }

        public Message(ActorId from, ActorId to, IMessage body)
            : this(from, to, body, null)
        {
        }

        /// <summary>
        /// Every call gives a new id, and a null header dictionary becomes an empty one.
        /// </summary>
        public Message(ActorId from, ActorId to, IMessage body, MessageHeaderDictionary headers)
        {
            this.Id = Guid.NewGuid();
            this.From = from;
            this.To = to;
            this.Body = body;
            this.Headers = headers ?? new MessageHeaderDictionary();
        }

        [JsonProperty]
        public Guid Id { get; private set; }

        [JsonProperty]
        public ActorId From { get; private set; }

        [JsonProperty]
        public ActorId To { get; private set; }

        [JsonProperty]
        public IMessage Body { get; private set; }

        [JsonProperty]
        public MessageHeaderDictionary Headers { get; private set; }

        /// <summary>
        /// Gets the name of the body's type.
        /// </summary>
        [JsonIgnore]
        public string MessageType
        {
            // This is the short type name without its namespace, or null when there is no body.
            get { return this.Body == null ? null : this.Body.GetType().Name; }
        }

        public override string ToString()
        {
            // The "N" format writes the id as 32 hex digits without hyphens.
            return string.Format("{0} from {1} to {2} (id: {3:N})", this.MessageType, this.From, this.To, this.Id);
        }
    }
}
