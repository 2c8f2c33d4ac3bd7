/*
 * Wraps one string of the form Name@Space, splitting it at the last '@' and comparing it
 * ordinally.
 */
using System;
using Newtonsoft.Json;

namespace Pipefish.Core
{
    /// <summary>
    /// Identifies an actor as <c>Name@Space</c>.
    /// </summary>
    public struct ActorId : IEquatable<ActorId>
    {
        /// <summary>
        /// Its value is null, so HasValue is false and Name, Space and ToString all give null.
        /// </summary>
        public static readonly ActorId Empty = new ActorId();

        private readonly string value;

        /// <summary>
        /// Newtonsoft.Json builds ids through this constructor, and only Value is serialized.
        /// </summary>
        [JsonConstructor]
        public ActorId(string value)
        {
            this.value = value;
        }

        public string Value
        {
            get { return this.value; }
        }

        [JsonIgnore]
        public string Name
        {
            // Splitting at the last '@' means "a@b@Example" gives Name "a@b" and Space "Example";
            // with no '@', Name is the whole value and Space is null.
            get { return this.SeparatorIndex < 0 ? this.value : this.value.Substring(0, this.SeparatorIndex); }
        }

        [JsonIgnore]
        public string Space
        {
            get { return this.SeparatorIndex < 0 ? null : this.value.Substring(this.SeparatorIndex + 1); }
        }

        [JsonIgnore]
        public bool HasValue
        {
            // An empty string counts as no value, just as null does.
            get { return !string.IsNullOrEmpty(this.value); }
        }

        private int SeparatorIndex
        {
            get { return this.value == null ? -1 : this.value.LastIndexOf('@'); }
        }

        public bool Equals(ActorId other)
        {
            return string.Equals(this.value, other.value, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is ActorId other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            // A null value hashes to 0, which agrees with Equals treating two null values as
            // equal.
            return this.value == null ? 0 : StringComparer.Ordinal.GetHashCode(this.value);
        }

        public override string ToString()
        {
            return this.value;
        }

        public static bool operator ==(ActorId left, ActorId right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ActorId left, ActorId right)
        {
            return !left.Equals(right);
        }
    }
}
