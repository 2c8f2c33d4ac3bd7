/*
 * Chooses between persistent and ephemeral delivery; Persistent is the default value.
 */
namespace Pipefish.Transport
{
    public enum DeliveryMode
    {
        Persistent,
        Ephemeral
    }
}
