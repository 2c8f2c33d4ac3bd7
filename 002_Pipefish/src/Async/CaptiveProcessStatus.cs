namespace Pipefish.Async
{
    /// <summary>
    /// Whether a captive process aspect has a process running.
    /// </summary>
    public enum CaptiveProcessStatus
    {
        Idle,
        Running
    }
}
