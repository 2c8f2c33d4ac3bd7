/*
 * Persisted per aspect so that a restarted actor can find its OS process and the active run.
 */
using System;

namespace Pipefish.Async
{
    public class CaptiveProcessState
    {
        public int? ProcessId { get; set; }
        public Guid? CaptiveProcessId { get; set; }
        public Guid? CurrentOperation { get; set; }
        public CaptiveProcessStatus Status { get; set; }
    }
}
