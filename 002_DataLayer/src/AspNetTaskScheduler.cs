/*
 * Process-wide ITaskScheduler singleton built lazily and thread-safely on first read of Instance;
 * SetImpl swaps the factory, and this default hands work to the thread pool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DataLayer
{
	public class AspNetTaskScheduler : ITaskScheduler
	{
		public static ITaskScheduler Instance
		{
			get
			{
				return _instance.Value;
			}
		}

		public static void SetImpl(Func<ITaskScheduler> constructor)
		{
			_instance = new Lazy<ITaskScheduler>(constructor, true);
		}

		private static Lazy<ITaskScheduler> _instance = new Lazy<ITaskScheduler>(() => new AspNetTaskScheduler(), true);
		public void QueueBackgroundWorkItem(Func<CancellationToken, Task> workItem)
		{
			// The work item gets CancellationToken.None, and the returned Task is discarded, so
			// its faults go unobserved.
			Task.Run(() => workItem(CancellationToken.None));
		}
	}
}
