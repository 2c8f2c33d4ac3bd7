/*
 * Gives an actor attached state storage and a State dictionary, with events raised before and
 * after saving.
 */
using Pipefish.Persistence;
using System;

namespace Pipefish.Standard
{
    public interface IPersistentActor
    {
        void AttachStorage(IActorState storage);
        IActorState GetStorage();

        ActorStateDictionary State { get; }

        event Action BeforeSaving;
        event Action AfterSaving;
    }
}
