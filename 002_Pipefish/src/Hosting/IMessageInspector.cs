/*
 * Observes an actor's message traffic through paired hooks before and after receiving and sending,
 * plus a separate hook for a revoked send.
 */
using Pipefish.Core;
using System;

namespace Pipefish.Hosting
{
    public interface IMessageInspector
    {
        void OnReceiving(IActor actor, Message message);
        void OnReceived(IActor actor, Message message, Exception exceptionIfThrown);

        void OnSending(IActor actor, Message message);
        void OnSent(IActor actor, Message message);
        void OnSendRevoked(IActor actor, Message message);
    }
}
