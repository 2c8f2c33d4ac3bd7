/*
 * Loads, saves and removes the persisted state dictionary of one named actor.
 */
namespace Pipefish.Persistence
{
    public interface IActorState
    {
        string ActorName { get; }
        string InitiatingMessageType { get; }

        ActorStateDictionary TryLoad();
        void Save(ActorStateDictionary state);
        void Remove();
    }
}
