/*
 * Creates an actor for a message type, paired with an accompanying action.
 */
using Pipefish.Core;
using System;

namespace Pipefish.WellKnown.Dispatch
{
    public interface IActorFactory
    {
        Tuple<IActor, Action> CreateActorFor(string messageType);
    }
}
