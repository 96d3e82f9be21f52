/*
 * Adapts a Task to the Begin/End asynchronous pattern: the returned task serves as the
 * IAsyncResult and carries the caller's state object as AsyncState, and the callback receives it
 * once it has been completed from the source task.
 */
using System;
using System.Threading.Tasks;

namespace SaaS.Shared.Extensions
{
	public static class TaskExtensions
	{
		public static IAsyncResult ToApm(this Task task, AsyncCallback callback, object state)
		{
			if (task == null)
			{
				throw new ArgumentNullException(nameof(task));
			}

			var completion = new TaskCompletionSource<object>(state);
			task.ContinueWith(t =>
			{
				if (t.IsFaulted)
				{
					// The inner exceptions are passed on unwrapped, so the outer
					// AggregateException is not nested inside another one.
					completion.TrySetException(t.Exception.InnerExceptions);
				}
				else if (t.IsCanceled)
				{
					completion.TrySetCanceled();
				}
				else
				{
					completion.TrySetResult(null);
				}

				// The callback runs only after the completion is set, so an End method called from
				// it finds the result ready.
				callback?.Invoke(completion.Task);
			}, TaskScheduler.Default);

			return completion.Task;
		}

		public static IAsyncResult ToApm<TResult>(this Task<TResult> task, AsyncCallback callback, object state)
		{
			if (task == null)
			{
				throw new ArgumentNullException(nameof(task));
			}

			var completion = new TaskCompletionSource<TResult>(state);
			task.ContinueWith(t =>
			{
				if (t.IsFaulted)
				{
					completion.TrySetException(t.Exception.InnerExceptions);
				}
				else if (t.IsCanceled)
				{
					completion.TrySetCanceled();
				}
				else
				{
					completion.TrySetResult(t.Result);
				}

				callback?.Invoke(completion.Task);
			}, TaskScheduler.Default);

			return completion.Task;
		}
	}
}
