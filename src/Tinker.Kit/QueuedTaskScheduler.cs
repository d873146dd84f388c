/*
 * Forwards each queued task to the concurrent scheduler of a ConcurrentExclusiveSchedulerPair
 * built over target, which caps how many run together; no task runs inline, and GetScheduledTasks
 * always reports none.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Tinker.Kit {
    // runs the tasks queued to it in order on target, at most maxConcurrency at once
    public class QueuedTaskScheduler : TaskScheduler {
        readonly TaskFactory queue;

        public QueuedTaskScheduler(TaskScheduler target, int maxConcurrency) {
            this.queue = new TaskFactory(new ConcurrentExclusiveSchedulerPair(target, maxConcurrency).ConcurrentScheduler);
        }

        protected override void QueueTask(Task task) {
            queue.StartNew(() => TryExecuteTask(task));
        }

        /// <summary>
        /// Refusing inline execution sends every task, even one being waited on, through QueueTask,
        /// so the cap still holds.
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) {
            return false;
        }

        protected override IEnumerable<Task> GetScheduledTasks() {
            return Enumerable.Empty<Task>();
        }
    }
}
