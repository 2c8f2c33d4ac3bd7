/*
 * Sent by Attach to the same actor when persisted state shows a run still active after a restart.
 */
using System;
using Pipefish.Core;

namespace Pipefish.Async
{
    public class CaptiveProcessRecoveryEvent : IMessage
    {
        public CaptiveProcessRecoveryEvent(Guid captiveProcessId, Guid operation)
        {
            this.CaptiveProcessId = captiveProcessId;
            this.Operation = operation;
        }

        public Guid CaptiveProcessId { get; private set; }
        public Guid Operation { get; private set; }
    }
}
