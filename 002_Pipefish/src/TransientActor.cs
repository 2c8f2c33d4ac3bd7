namespace Pipefish
{
    /// <summary>
    /// An actor that exists for one message at a time: under supervision it completes after each
    /// message and is never detached.
    /// </summary>
    public abstract class TransientActor : Actor
    {
    }
}
