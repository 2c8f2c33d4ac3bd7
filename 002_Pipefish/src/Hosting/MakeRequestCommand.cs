namespace Pipefish.Hosting
{
    /// <summary>
    /// Typed [internal] message type used to asynchronously initiate a request (outside of receipt of a normal message).
    /// </summary>
    /// <remarks>This flavour of <see cref="IMessage"/> is used internally for anonymous requests.</remarks>
    public class MakeRequestCommand : IMessage
    {
    }
}
