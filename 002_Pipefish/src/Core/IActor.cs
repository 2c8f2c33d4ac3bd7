using System.Threading.Tasks;

namespace Pipefish.Core
{
    /// <summary>
    /// An actor that exchanges messages through an activity space.
    /// </summary>
    public interface IActor
    {
        /// <summary>
        /// Gets the identifier of this actor.
        /// </summary>
        /// <value>
        /// The identifier of this actor.
        /// </value>
        ActorId Id { get; }

        /// <summary>
        /// Called when the actor is attaching to the specified
        /// activity <paramref name="space" /> with the specified
        /// local actor <paramref name="id" />.
        /// </summary>
        /// <param name="space">The activity space.</param>
        /// <param name="id">The local identifier.</param>
        void OnAttaching(IActivitySpace space, ActorId id);
        /// <summary>
        /// Called when the actor is receiving the specified <paramref name="message" />.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>Receive task</returns>
        Task OnReceivingAsync(Message message);
        /// <summary>
        /// Called when the actor is detaching itself from its current activity space.
        /// </summary>
        void OnDetaching();
    }
}
