using System;
using System.Collections.Generic;

namespace Pipefish.Core
{
    /// <summary>
    /// A header string->string dictionary.
    /// </summary>
    public class MessageHeaderDictionary : Dictionary<string, string>
    {
        /// <summary>
        /// Initializes a new instance of <see cref="MessageHeaderDictionary"/>.
        /// </summary>
        public MessageHeaderDictionary() : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }

        /// <summary>
        /// Returns the value for the given key, or <c>null</c> if the key does not exist.
        /// </summary>
        /// <param name="name">Data item name</param>
        /// <returns>Data item value</returns>
        public string Get(string name)
        {
            return Get(name, null);
        }

        /// <summary>
        /// Returns the value corresponding to the given name or a default value if it does not exist.
        /// </summary>
        /// <param name="name">Data item name</param>
        /// <param name="defaultValue">Default value if not found</param>
        /// <returns>Data item value</returns>
        public string Get(string name, string defaultValue)
        {
            string value;
            // A key that is present with a null value returns null, not the default.
            return (this.TryGetValue(name, out value)) ? value : defaultValue;
        }
    }
}
