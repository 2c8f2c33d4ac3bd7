using System;
using Newtonsoft.Json;

namespace Pipefish.Core
{
    /// <summary>
    /// Identifies an actor as <c>Name@Space</c>.
    /// </summary>
    public struct ActorId : IEquatable<ActorId>
    {
        public static readonly ActorId Empty = new ActorId();

        private readonly string value;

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
            get { return this.value == null ? null : this.value.Split('@')[0]; }
        }

        [JsonIgnore]
        public string Space
        {
            get
            {
                var at = this.value == null ? -1 : this.value.LastIndexOf('@');
                return at < 0 ? null : this.value.Substring(at + 1);
            }
        }

        [JsonIgnore]
        public bool HasValue
        {
            get { return !string.IsNullOrEmpty(this.value); }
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
