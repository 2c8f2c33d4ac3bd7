using System;
using Pipefish.Messages;
using Pipefish.Util;

namespace Pipefish.Supervision
{
	/// <summary>
	/// Holds the handlers of one operation of a supervisor. Every handler starts as a no-op.
	/// </summary>
	public class OperationConfiguration
	{
		private Func<Guid, Error, Intervention> onItemFailureAction = (id, er) => Intervention.NotHandled;
		private Action<Guid> onItemCompletionAction = id => { };
		private Action onCompletionAction = () => { };

		/// <summary>
		/// Earlier handlers run first; the first one to return Handled stops the chain.
		/// </summary>
		public void OnItemFailure(Func<Guid, Error, Intervention> onItemFailure)
		{
			if (onItemFailure == null)
			{
				throw new ArgumentNullException("onItemFailure");
			}

			var previous = onItemFailureAction;
			onItemFailureAction = (id, er) =>
			{
				if (previous(id, er) == Intervention.Handled) return Intervention.Handled;
				return onItemFailure(id, er);
			};
		}

		public void OnItemCompletion(Action<Guid> onItemCompletion)
		{
			if (onItemCompletion == null)
			{
				throw new ArgumentNullException("onItemCompletion");
			}

			onItemCompletionAction = DelegateUtil.Combine(onItemCompletionAction, onItemCompletion);
		}

		public void OnCompletion(Action onCompletion)
		{
			if (onCompletion == null)
			{
				throw new ArgumentNullException("onCompletion");
			}

			onCompletionAction = DelegateUtil.Combine(onCompletionAction, onCompletion);
		}

		internal Func<Guid, Error, Intervention> GetItemFailureHandler()
		{
			return onItemFailureAction;
		}

		internal Action<Guid> GetItemCompletionHandler()
		{
			return onItemCompletionAction;
		}

		internal Action GetCompletionHandler()
		{
			return onCompletionAction;
		}
	}
}
