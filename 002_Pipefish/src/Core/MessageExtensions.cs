/*
 * Stores the framework's header values as invariant strings and reads them back. Each reader
 * returns null when the header's text does not parse, and Reply links a response to its request
 * through the request's id.
 */
using System;
using System.Globalization;

namespace Pipefish.Core
{
    /// <summary>
    /// Reads and writes the headers that the framework gives a meaning to.
    /// </summary>
    public static class MessageExtensions
    {
        private const string InReplyToHeader = "In-Reply-To";
        private const string ExpiresAtHeader = "Expires-At";
        private const string IsTrackedHeader = "Is-Tracked";
        private const string IsEphemeralHeader = "Is-Ephemeral";

        /// <summary>
        /// Builds a message back to the sender, marked as a reply to the original.
        /// </summary>
        public static Message Reply(this Message message, IMessage body)
        {
            // The reply goes back along the reversed route and gets its own new id.
            var reply = new Message(message.To, message.From, body);
            // Guid.ToString writes the hyphenated form, which Guid.TryParse reads back.
            reply.Headers[InReplyToHeader] = message.Id.ToString();
            return reply;
        }

        public static Guid? TryGetInReplyTo(this Message message)
        {
            Guid id;
            return Guid.TryParse(message.Headers.Get(InReplyToHeader), out id) ? id : (Guid?)null;
        }

        public static void SetExpiresAt(this Message message, DateTime expiresAtUtc)
        {
            // The "o" format keeps full precision; a UTC time of 09:00 is written ending in
            // "T09:00:00.0000000Z". An Unspecified kind is treated as local time.
            message.Headers[ExpiresAtHeader] = expiresAtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        public static DateTime? TryGetExpiresAt(this Message message)
        {
            DateTime expiresAt;
            // RoundtripKind keeps the trailing Z, so the parsed value is already UTC.
            return DateTime.TryParse(message.Headers.Get(ExpiresAtHeader), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expiresAt)
                ? expiresAt.ToUniversalTime()
                : (DateTime?)null;
        }

        public static void SetIsTracked(this Message message, bool isTracked)
        {
            // bool.ToString writes "True" or "False", and bool.TryParse reads either regardless of
            // case.
            message.Headers[IsTrackedHeader] = isTracked.ToString();
        }

        public static bool? TryGetIsTracked(this Message message)
        {
            return TryGetFlag(message, IsTrackedHeader);
        }

        public static void SetIsEphemeral(this Message message, bool isEphemeral)
        {
            message.Headers[IsEphemeralHeader] = isEphemeral.ToString();
        }

        public static bool? TryGetIsEphemeral(this Message message)
        {
            return TryGetFlag(message, IsEphemeralHeader);
        }

        private static bool? TryGetFlag(Message message, string header)
        {
            bool value;
            return bool.TryParse(message.Headers.Get(header), out value) ? value : (bool?)null;
        }
    }
}
