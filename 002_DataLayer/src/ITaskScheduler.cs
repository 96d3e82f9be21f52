/*
 * Queues background work that takes a CancellationToken and returns a Task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ExtensionModule;

namespace DataLayer
{
	public interface ITaskScheduler
	{
		void QueueBackgroundWorkItem(Func<CancellationToken, Task> workItem);
	}
}
