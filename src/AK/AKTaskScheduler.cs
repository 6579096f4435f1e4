/*
 * Queues tasks into one blocking collection that a fixed set of background threads drain for as
 * long as the process runs.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Runs its tasks on a fixed pool of named background threads of the given priority
/// </summary>
public class AKTaskScheduler : TaskScheduler
{
	readonly BlockingCollection<Task> tasks = new BlockingCollection<Task>();
	readonly ThreadLocal<bool> isWorker = new ThreadLocal<bool>();

	public AKTaskScheduler(int threadCount, string name, ThreadPriority priority)
	{
		for (var i = 0; i < threadCount; i++)
		{
			var thread = new Thread(Work) { Name = name + "#" + i, Priority = priority, IsBackground = true };
			thread.Start();
		}
	}

	void Work()
	{
		// Marks this thread so that inline execution is allowed only on the pool's own threads.
		isWorker.Value = true;
		foreach (var task in tasks.GetConsumingEnumerable())
			TryExecuteTask(task);
	}

	protected override void QueueTask(Task task)
	{
		tasks.Add(task);
	}

	protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
	{
		// A task that was already queued is left for a worker to take from the queue.
		return isWorker.Value && !taskWasPreviouslyQueued && TryExecuteTask(task);
	}

	protected override IEnumerable<Task> GetScheduledTasks()
	{
		return tasks.ToArray();
	}
}
