/*
 * Finds state storage by actor name and an optional message type, or lists every entry.
 */
using System.Collections.Generic;

namespace Pipefish.Persistence
{
    public interface IActorStorage
    {
        IActorState GetStorageFor(string actorName, string initiatingMessageType = null);
        IList<IActorState> GetAll();
    }
}
