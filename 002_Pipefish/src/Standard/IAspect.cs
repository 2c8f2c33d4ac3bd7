/*
 * Hooks into an actor's message handling. The hooks for receiving, a missing receive method and
 * errors return an Intervention, which lets the aspect steer what happens next.
 */
using Pipefish.Core;
using System;

namespace Pipefish.Standard
{
    public interface IAspect
    {
        void Attach(IActor actor, IActivitySpace space);
        Intervention OnReceiving(Message message);
        Intervention OnReceiveMethodMissing(Message message);
        void OnReceived(Message message, Exception exceptionIfThrown);
        void OnSending(Message message);
        void OnSent(Message message);
        Intervention OnError(Message message, Exception ex);
        void OnDetaching();
    }
}
