/*
 * Sent by the exit thread once a run ends. The receiver compares its two ids with the persisted
 * CaptiveProcessId and CurrentOperation.
 */
using System;
using Pipefish.Core;

namespace Pipefish.Async
{
    public class CaptiveProcessCompletionEvent : IMessage
    {
        public CaptiveProcessCompletionEvent(Guid captiveProcessId, Guid operation)
        {
            this.CaptiveProcessId = captiveProcessId;
            this.Operation = operation;
        }

        public Guid CaptiveProcessId { get; private set; }
        public Guid Operation { get; private set; }
    }
}
