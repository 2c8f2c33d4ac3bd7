using System;

namespace Pipefish
{
    /// <summary>
    /// Names the well-known name under which an actor type is attached in every space.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class WellKnownActorAttribute : Attribute
    {
        public WellKnownActorAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }
}
