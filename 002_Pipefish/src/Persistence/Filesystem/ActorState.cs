/*
 * Groups an actor's name, initiating message type and state dictionary into one record for JSON
 * serialization.
 */
namespace Pipefish.Persistence.Filesystem
{
    class ActorState
    {
        public string ActorName { get; set; }

        public string InitiatingMessageType { get; set; }

        public ActorStateDictionary Data { get; set; }
    }
}
