namespace Pipefish
{
    /// <summary>
    /// Tells whether an aspect has handled a message, so that nothing else should.
    /// </summary>
    public enum Intervention
    {
        NotHandled,
        Handled
    }
}
