namespace Pipefish
{
    /// <summary>
    /// Marks a type as a message body that actors exchange.
    /// </summary>
    public interface IMessage
    {
    }
}
