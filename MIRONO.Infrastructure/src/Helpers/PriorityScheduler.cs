using MIRONO.Infrastructure.Diagnostics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>Provides a task scheduler that dedicates a set of threads to running tasks at a specified priority.</summary>
    public class PriorityScheduler : TaskScheduler
    {
        /// <summary>
        /// Shared instances. Each one creates its threads only when its first task is queued.
        /// </summary>
        public static PriorityScheduler AboveNormal = new PriorityScheduler(ThreadPriority.AboveNormal);
        public static PriorityScheduler BelowNormal = new PriorityScheduler(ThreadPriority.BelowNormal);
        public static PriorityScheduler Lowest = new PriorityScheduler(ThreadPriority.Lowest);
        private readonly BlockingCollection<Task> _tasks = new BlockingCollection<Task>();
        /// <summary>
        /// One thread per processor, with at least one.
        /// </summary>
        private readonly int _maximumConcurrencyLevel = Math.Max(1, Environment.ProcessorCount);
        private Thread[] _threads;
        private readonly ThreadPriority _priority;

        /// <summary>Initializes a scheduler whose threads run at the given priority.</summary>
        /// <param name="priority">The priority of the threads created and used by this scheduler.</param>
        public PriorityScheduler(ThreadPriority priority)
        {
            _priority = priority;
        }

        public override int MaximumConcurrencyLevel
        {
            get
            {
                return _maximumConcurrencyLevel;
            }
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return _tasks;
        }

        /// <summary>Queues a Task to be executed by this scheduler.</summary>
        /// <param name="task">The task to be executed.</param>
        protected override void QueueTask(Task task)
        {
            _tasks.Add(task);

            // If we don't have our threads yet, create them, lazily.
            if (_threads == null)
            {
                _threads = new Thread[_maximumConcurrencyLevel];
                for (int i = 0; i < _threads.Length; i++)
                {
                    _threads[i] = new Thread(() => 
                        {
                            TraceHelper.WriteInfo("QueueTask; Queuing up {0} tasks", _tasks.Count);
                            // Each thread blocks on the queue. CompleteAdding is never called in
                            // this class, so these threads run for the life of the process.
                            foreach (var t in _tasks.GetConsumingEnumerable()) TryExecuteTask(t);
                        })
                    { 
                        Name = String.Format("QueueTask; {0}", i), 
                        Priority = _priority, 
                        IsBackground = true 
                    };
                    _threads[i].Start();
                }
            }
        }

        /// <summary>Never executes the task on the current thread.</summary>
        /// <param name="task">The task to be executed.</param>
        /// <param name="taskWasPreviouslyQueued"></param>
        /// <returns>Always false.</returns>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // Refusing inline execution keeps every task, including awaited ones, on this
            // scheduler's priority threads.
            return false;
        }

        /// <summary>
        /// Runs func on a new STA thread, for work such as WPF objects that require single-threaded
        /// apartments. Exceptions go to the returned task instead of the thread. The thread is a
        /// foreground thread, so the process waits for func to finish.
        /// </summary>
        public static Task<T> StartStaTask<T>(Func<T> func)
        {
            var tcs = new TaskCompletionSource<T>();
            var thread = new Thread(() =>
            {
                try
                {
                    tcs.SetResult(func());
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return tcs.Task;
        }
    }
}
