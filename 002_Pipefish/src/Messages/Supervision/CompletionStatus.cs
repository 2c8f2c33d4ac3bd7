/*
 * Lists the outcomes an operation can report; Unknown, declared first, is the default value.
 */
namespace Pipefish.Messages.Supervision
{
    public enum CompletionStatus
    { 
        Unknown,
        Completed,
        Failed,
        Cancelled,
        CancellationTimedOut,
        FailureIgnored
    }
}   
