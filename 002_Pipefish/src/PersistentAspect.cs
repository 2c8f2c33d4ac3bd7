using Pipefish.Standard;

namespace Pipefish
{
    /// <summary>
    /// An aspect with data of its own, kept in the actor's state when the actor is persistent, so
    /// that it is saved and reloaded with it, and in memory otherwise.
    /// </summary>
    public abstract class PersistentAspect<TData> : Aspect where TData : class
    {
        private TData data;

        private string StateKey
        {
            get { return "Aspect." + this.GetType(); }
        }

        protected TData AspectData
        {
            get
            {
                var persistentActor = this.Actor as IPersistentActor;
                if (persistentActor == null)
                    return this.data;

                object value;
                return persistentActor.State.TryGetValue(this.StateKey, out value) ? (TData)value : null;
            }
            set
            {
                var persistentActor = this.Actor as IPersistentActor;
                if (persistentActor == null)
                    this.data = value;
                else
                    persistentActor.State[this.StateKey] = value;
            }
        }
    }
}
