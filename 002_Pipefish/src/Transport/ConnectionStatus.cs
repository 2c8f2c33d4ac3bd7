/*
 * Immutable snapshot of one transport channel's connection state, exposed through read-only
 * properties with Newtonsoft.Json names. Besides the stored values, it derives IsConnected from
 * which kind of attempt came last, and HasStarted from whether any attempt was recorded.
 */
using System;
using Newtonsoft.Json;

namespace Pipefish.Transport
{
	[Serializable]
	public class ConnectionStatus
	{
		private readonly string channelDescription;
		private readonly string statusMessage;
		private readonly string lastConnectionLog;
		private readonly int bufferedMessageCount;
		private readonly int countExpiredSinceSuccessfulConnection;
		private readonly DateTimeOffset? lastSuccessfulConnectionAttempt;
		private readonly DateTimeOffset? lastFailedConnectionAttempt;
		private readonly Exception lastConnectionError;

		/// <summary>
		/// The three optional arguments default to null, meaning no attempt of that kind, or no
		/// error, has been recorded.
		/// </summary>
		public ConnectionStatus(string channelDescription, string statusMessage, string lastConnectionLog, int bufferedMessageCount, int countExpiredSinceSuccessfulConnection, DateTimeOffset? lastSuccessfulConnectionAttempt = null, DateTimeOffset? lastFailedConnectionAttempt = null, Exception lastConnectionError = null)
		{
			this.channelDescription = channelDescription;
			this.statusMessage = statusMessage;
			this.lastConnectionLog = lastConnectionLog;
			this.bufferedMessageCount = bufferedMessageCount;
			this.countExpiredSinceSuccessfulConnection = countExpiredSinceSuccessfulConnection;
			this.lastSuccessfulConnectionAttempt = lastSuccessfulConnectionAttempt;
			this.lastFailedConnectionAttempt = lastFailedConnectionAttempt;
			this.lastConnectionError = lastConnectionError;
		}

		[JsonProperty(PropertyName = "lastConnectionLog")]
		public string LastConnectionLog { get { return lastConnectionLog; } }

		[JsonProperty(PropertyName = "channelDescription")]
		public string ChannelDescription { get { return channelDescription; } }

		[JsonProperty(PropertyName = "statusMessage")]
		public string StatusMessage { get { return statusMessage; } }

		[JsonProperty(PropertyName = "lastSuccessfulConnectionAttempt")]
		public DateTimeOffset? LastSuccessfulConnectionAttempt { get { return lastSuccessfulConnectionAttempt; } }

		[JsonProperty(PropertyName = "lastFailedConnectionAttempt")]
		public DateTimeOffset? LastFailedConnectionAttempt { get { return lastFailedConnectionAttempt; } }

		[JsonProperty(PropertyName = "lastConnectionError")]
		public Exception LastConnectionError { get { return lastConnectionError; } }

		[JsonProperty(PropertyName = "bufferedMessageCount")]
		public int BufferedMessageCount { get { return bufferedMessageCount; } }

		[JsonProperty(PropertyName = "countExpiredSinceLastSuccessfulConnection")]
		public int CountExpiredSinceLastSuccessfulConnection { get { return countExpiredSinceSuccessfulConnection; } }

		[JsonProperty(PropertyName = "isConnected")]
		public bool IsConnected
		{
			get
			{
				// A success with no failure ever recorded counts as connected.
				if (lastSuccessfulConnectionAttempt != null && LastFailedConnectionAttempt == null)
				{
					return true;
				}
				// Past the first check, this holds only when no success is recorded, with or
				// without failures, and that means not connected.
				if (lastSuccessfulConnectionAttempt == null || lastFailedConnectionAttempt == null)
				{
					return false;
				}
				// Both are recorded, so the channel is connected only if the success is strictly
				// later. Example: a failure at 10:00 and a success at 10:05 give true, and equal
				// times give false.
				return lastSuccessfulConnectionAttempt.GetValueOrDefault() > lastFailedConnectionAttempt.GetValueOrDefault();
			}
		}

		[JsonProperty(PropertyName = "hasStarted")]
		public bool HasStarted
		{
			// True once either kind of attempt has been recorded, even if the channel never
			// connected.
			get { return lastSuccessfulConnectionAttempt != null || lastFailedConnectionAttempt != null; }
		}
	}
}
