using System;
using System.Collections.Generic;

namespace Pipefish.Persistence
{
    /// <summary>
    /// A string->object dictionary to be serialized/deserialized for persistence.
    /// </summary>
    public class ActorStateDictionary : Dictionary<string, object>
    {
        /// <summary>
        /// Initializes a new instance of <see cref="ActorStateDictionary"/>.
        /// </summary>
        public ActorStateDictionary() : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }
    }
}
