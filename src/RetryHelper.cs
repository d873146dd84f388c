/*
 * Runs an action once right away and, if the action reports failure through its ref flag, repeats
 * it every retryInterval milliseconds until it succeeds or the failure limit is reached. It then
 * calls the completion with the final result. Only one timer exists at a time. The action, the
 * completion and the failure count stay on the instance between ticks.
 */
using System.Threading.Tasks;
using System.Timers;

namespace Tinker.BluetoothLink {
    internal class RetryHelper {
        /// <summary>
        /// The action reports success by setting the flag to true; leaving it false asks for
        /// another attempt.
        /// </summary>
        public delegate void RetryAction(ref bool success);

        public delegate void RetryCompletionAction(bool success);

        private int retryInterval;
        private int failureCounter;
        private int maxRetryCounter;

        private Timer timer;

        private RetryAction retryAction;
        private RetryCompletionAction retryCompletionAction;

        public RetryHelper(int retryInterval, int maxRetryCounter) {
            this.retryInterval = retryInterval;
            this.maxRetryCounter = maxRetryCounter;
        }

        /// <summary>
        /// Null arguments make the call a no-op with no completion. An immediate success completes
        /// synchronously on the caller's thread, while later results arrive on timer threads.
        /// </summary>
        public void ExecuteAction(RetryAction retryAction, RetryCompletionAction retryCompletionAction) {
            if (retryAction == null || retryCompletionAction == null) {
                return;
            }
            
            this.retryAction = retryAction;
            this.retryCompletionAction = retryCompletionAction;
            
            bool success = false;
            this.retryAction(ref success);
            if (success) {
                this.retryCompletionAction?.Invoke(true);
            }
            else {
                StartTimer();
            }
        }

        void StartTimer() {
            // Any earlier timer is disposed first, so only one timer fires the action.
            StopTimer();
            timer = new Timer(retryInterval);
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        void StopTimer() {
            if (timer != null) {
                timer.Dispose();
                timer.Elapsed -= Timer_Elapsed;
                timer = null;
            }
        }

        void Timer_Elapsed(object sender, ElapsedEventArgs e) {
            bool success = false;
            retryAction(ref success);
            
            bool shouldStopRetry = false;
            if (!success) {
                // Trace with maxRetryCounter 2: failing ticks at counts 0 and 1 raise the count to
                // 2, and the third failing tick stops, so the action runs four times in all.
                if (failureCounter == maxRetryCounter) {
                    shouldStopRetry = true;
                }
                else {
                    failureCounter++;
                }
            }
            else {
                shouldStopRetry = true;
            }

            if (shouldStopRetry) {
                // The timer is torn down and the count is reset for the next ExecuteAction on a
                // task separate from this tick.
                Task.Run(() => {
                    StopTimer();
                    failureCounter = 0;
                });
                
                retryCompletionAction?.Invoke(success);
            }
        }
    }
}
