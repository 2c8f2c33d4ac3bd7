using System;

namespace Pipefish.Core
{
    /// <summary>
    /// Helpers over any activity space.
    /// </summary>
    public static class ActivitySpaceExtensions
    {
        /// <summary>
        /// Gets the id of the actor attached under <paramref name="name"/> in this space.
        /// </summary>
        public static ActorId WellKnownActorId(this IActivitySpace space, string name)
        {
            return new ActorId(name + "@" + space.Name);
        }

        /// <summary>
        /// Sends the message, expiring <paramref name="ttl"/> from now when a ttl is given.
        /// </summary>
        public static void SendWithExpiry(this IActivitySpace space, Message message, TimeSpan? ttl)
        {
            if (ttl.HasValue)
                message.SetExpiresAt(DateTime.UtcNow + ttl.Value);
            space.Send(message);
        }

        /// <summary>
        /// Gets the innermost space that this one decorates.
        /// </summary>
        public static IActivitySpace UnwrapDecorators(this IActivitySpace space)
        {
            while (space is IActivitySpaceDecorator decorator)
                space = decorator.DecoratedActivitySpace;
            return space;
        }
    }
}
