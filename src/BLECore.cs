/*
 * Manages background keep-alives for individual devices. A start request is checked first and then
 * queued on a shared task scheduler. The queued work registers a pairing context and asks
 * BLEBrowser to pair by device name. A device-not-found result retries on the context's 5-second
 * timer up to a limit, a failure ends with an error, and a success creates and starts a
 * BackgroundKeepAlive stored under the device name. Both dictionaries are keyed by BLEInfo.Name
 * and locked on every access, because pairing callbacks and timer ticks run on other threads.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using Windows.Devices.Enumeration;
using Tinker.Kit;

namespace Tinker.BluetoothLink {
    public class BLECore {
        /// <summary>
        /// A null or empty error means success. The info is null only when validation fails before
        /// any work is queued.
        /// </summary>
        public delegate void BackgroundKeepAliveCompleteAction(string error, BLEInfo info);

        private static NLog.Logger logger = NLog.LogManager.GetLogger(typeof(BLECore).Name);

        IBLECoreDelegate coreDelegate;

        // keep alive
        Dictionary<string, BackgroundKeepAlive> keepAlives;
        /// <summary>
        /// Start and stop work for every device runs through this scheduler with the token below,
        /// never on the caller's thread.
        /// </summary>
        QueuedTaskScheduler backgroundKeepAliveQueue;
        TaskCancellationSource backgroundKeepAliveCancelSource;

        // pairing
        Dictionary<string, BLEPairingContext> pairingContexts;
        /// <summary>
        /// This is the number of retries allowed after the first device-not-found result, so with 3
        /// a device gets four pair attempts before the error callback.
        /// </summary>
        int MAX_PAIR_FAILURE = 3;

        public BLECore(IBLECoreDelegate coreDelegate) {
            this.coreDelegate = coreDelegate;

            this.keepAlives = new Dictionary<string, BackgroundKeepAlive>();

            this.backgroundKeepAliveQueue = new QueuedTaskScheduler(TaskScheduler.Default, 2);
            this.backgroundKeepAliveCancelSource = new TaskCancellationSource();

            this.pairingContexts = new Dictionary<string, BLEPairingContext>();
        }

        /// <summary>
        /// Validation failures are reported through Task.Run, so the completion is always invoked
        /// asynchronously and never from inside this call.
        /// </summary>
        public void StartBackgroundKeepAlive(BLEInfo info, BackgroundKeepAliveCompleteAction completionAction) {
            if (info == null || !info.IsValid()) {
                string error = "failed to start background keep alive due to missing/invalid bluetooth info";
                logger.Warn("Bluetooth Core ({0}) {1}", GetHashCode(), error);
                Task.Run(() => {
                    completionAction?.Invoke(error, null);
                });
                return;
            }

            // Pairing is attempted only while BLEManager reports StateOn, so StateOff and
            // StateNotSupported both fail here.
            if (BLEManager.Instance.State != BLEManager.BLEState.StateOn) {
                string error = "failed to start background keep alive as bluetooth is not ON";
                logger.Warn("Bluetooth Core ({0}) {1}", GetHashCode(), error);
                Task.Run(() => {
                    completionAction?.Invoke(error, null);
                });
                return;
            }

            Task.Factory.StartNew(() => {
                logger.Info("Bluetooth Core ({0}) will start background keep alive for ({1})", GetHashCode(), info.Name);

                // The timer is created stopped. PairWithDevice starts it only after a
                // device-not-found result, and each tick makes one new pair attempt.
                BLEPairingContext context = new BLEPairingContext(5000); // 5 seconds
                context.timer.Elapsed += (object sender, ElapsedEventArgs e) => { PairTimerElapsed(sender, e, info, completionAction); };

                // The context must be registered before pairing starts, because the
                // device-not-found branch treats a missing context as an error.
                AddPairingContext(info.Name, context);
                PairWithDevice(info, completionAction);
            }, backgroundKeepAliveCancelSource.Token, TaskCreationOptions.None, backgroundKeepAliveQueue);
        }

        public void StopBackgroundKeepAlive(BLEInfo info, BackgroundKeepAliveCompleteAction completionAction) {
            if (info == null || !info.IsValid()) {
                string error = "failed to stop background keep alive due to missing/invalid bluetooth info";
                logger.Warn("Bluetooth Core ({0}) {1}", GetHashCode(), error);
                Task.Run(() => {
                    completionAction?.Invoke(error, null);
                });
                return;
            }

            Task.Factory.StartNew(() => {
                logger.Info("Bluetooth Core ({0}) will stop background keep alive for ({1})", GetHashCode(), info.Name);

                // stop background keep alive
                {
                    BackgroundKeepAlive keepAlive = null;
                    lock (keepAlives) {
                        if (keepAlives.TryGetValue(info.Name, out keepAlive)) {
                            // The keep-alive is stopped and removed under one lock, so a
                            // concurrent success callback cannot store its entry between the two
                            // steps.
                            keepAlive.Stop(null);
                            keepAlives.Remove(info.Name);
                        }
                    }
                }

                // stop pair attempt
                {
                    // Dropping the context and disposing its timer makes a device-not-found result
                    // still in flight for this name end in the missing-context error instead of
                    // retrying.
                    RemovePairingContext(info.Name);
                }

                // The completion gets a null error even when no keep-alive or context existed for
                // the name.
                completionAction?.Invoke(null, info);

                logger.Info("Bluetooth Core ({0}) did stop background keep alive for ({1})", GetHashCode(), info.Name);
                coreDelegate?.BLECoreDidStopBackgroundKeppAlive(this, info);
            }, backgroundKeepAliveCancelSource.Token, TaskCreationOptions.None, backgroundKeepAliveQueue);
        }

        /// <summary>
        /// Stops all keep-alives and disposes all pairing timers synchronously. Unlike
        /// StopBackgroundKeepAlive, it neither calls completions nor notifies the delegate.
        /// </summary>
        public void Terminate() {
            lock (keepAlives) {
                foreach (BackgroundKeepAlive keepAlive in keepAlives.Values) {
                    keepAlive.Stop(null);
                }
                keepAlives.Clear();
            }

            lock (pairingContexts) {
                foreach (BLEPairingContext context in pairingContexts.Values) {
                    context.timer?.Dispose();
                }
                pairingContexts.Clear();
            }
        }

        // 
        // private 
        //
        void PairWithDevice(BLEInfo info, BackgroundKeepAliveCompleteAction completionAction) {
            // The callback's deviceName is not used; every branch keys on info.Name.
            BLEBrowser.Instance.PairWithDevice(info.Name, (BLEPairResult pairResult, string deviceName, DeviceInformation deviceInfo) => {
                if (pairResult == BLEPairResult.DeviceNotFound) {
                    var context = PairingContextWithDeviceName(info.Name);
                    if (context != null) {
                        // Trace: not-found results seen at counts 0, 1 and 2 each bump the count
                        // and restart the timer. The fourth not-found result sees 3 and gives up.
                        if (context.RetryCounter == MAX_PAIR_FAILURE) {
                            RemovePairingContext(info.Name);
                            string error = string.Format("failed to pair with device ({0}) due to retry exhausted", info.Name);
                            logger.Error("Bluetooth Core ({0}) {1}", GetHashCode(), error);
                            completionAction?.Invoke(error, info);
                        }
                        else {
                            logger.Warn("Bluetooth Core ({0}) failed to pair with device ({1}) due to device not found, will retry", GetHashCode(), info.Name);
                            context.RetryCounter += 1;
                            context.timer.Start();
                        }
                    }
                    else {
                        // Reached when StopBackgroundKeepAlive or Terminate removed the context
                        // while the pair attempt was running.
                        string error = string.Format("failed to pair with device ({0}) due to missing context after retry", info.Name);
                        logger.Error("Bluetooth Core ({0}) {1}", GetHashCode(), error);
                        completionAction?.Invoke(error, info);
                    }
                }
                else if (pairResult == BLEPairResult.Failed) {
                    logger.Debug("Bluetooth Core ({0}) failed to pair with device ({1}) due to error", GetHashCode(), info.Name);
                    // Removing the context disposes its timer, so no further retry tick can fire
                    // for this device.
                    RemovePairingContext(info.Name);
                    string error = string.Format("failed to pair with device ({0}) due to error", info.Name);
                    logger.Error("Bluetooth Core ({0}) {1}", GetHashCode(), error);
                    completionAction?.Invoke(error, info);
                }
                else if (pairResult == BLEPairResult.Successful) {
                    logger.Info("Bluetooth Core ({0}) successfully paired with device ({1})", GetHashCode(), info.Name);
                    // The context is no longer needed once pairing succeeds, so its timer is
                    // disposed before the keep-alive starts.
                    RemovePairingContext(info.Name);
                    
                    BackgroundKeepAlive keepAlive = new BackgroundKeepAlive(info, deviceInfo);
                    
                    // we don't expect to keep alive multiple times, we'd like to update the existing one as otherwise we will never release it
                    lock (keepAlives) {
                        keepAlives.Set(info.Name, keepAlive);
                    }
                    
                    // The completion fires only when Start reports back, and it receives Start's
                    // error and info. The delegate is told only about starts without an error.
                    keepAlive.Start((string error, BLEInfo newInfo) => {
                        if (string.IsNullOrEmpty(error)) {
                            logger.Info("Bluetooth Core ({0}) did start background keep alive for ({1})", GetHashCode(), newInfo.Name);
                            coreDelegate?.BLECoreDidStartBackgroundKeepAlive(this, newInfo);
                        }
                        else {
                            logger.Warn("Bluetooth Core ({0}) did fail to start background keep alive for ({1}) due to {2}", GetHashCode(), newInfo.Name, error);
                        }
                        
                        completionAction?.Invoke(error, newInfo);
                    });
                }
            });
        }

        /// <summary>
        /// System.Timers.Timer repeats by default, so the tick stops it first to make each Start
        /// yield one retry. The pair attempt still runs when the context is already gone.
        /// </summary>
        void PairTimerElapsed(object sender, ElapsedEventArgs e, BLEInfo info, BackgroundKeepAliveCompleteAction completionAction) {
            var context = PairingContextWithDeviceName(info.Name);
            if (context != null) {
                context.timer.Stop();
            }
            PairWithDevice(info, completionAction);
        }

        /// <summary>
        /// An empty name or a null context is ignored without any log entry.
        /// </summary>
        void AddPairingContext(string deviceName, BLEPairingContext context) {
            if (string.IsNullOrEmpty(deviceName) || context == null) {
                return;
            }

            lock (pairingContexts) {
                pairingContexts.Set(deviceName, context);
            }
            logger.Debug("Added pairing context for device ({0})", deviceName);
        }

        /// <summary>
        /// The lookup and the removal take the lock separately, and the timer is disposed between
        /// them, outside the lock.
        /// </summary>
        void RemovePairingContext(string deviceName) {
            if (string.IsNullOrEmpty(deviceName)) {
                return;
            }

            var pairingContext = PairingContextWithDeviceName(deviceName);
            if (pairingContext != null && pairingContext.timer != null) {
                pairingContext.timer.Dispose();
                pairingContext.timer = null;
            }

            lock (pairingContexts) {
                pairingContexts.Remove(deviceName);
            }
            logger.Debug("Removed pairing context for device ({0})", deviceName);
        }

        /// <summary>
        /// Returns null for an empty name or an unregistered device, and callers branch on null
        /// instead of throwing.
        /// </summary>
        BLEPairingContext PairingContextWithDeviceName(string deviceName) {
            if (string.IsNullOrEmpty(deviceName)) {
                return null;
            }

            BLEPairingContext context = null;
            lock (pairingContexts) {
                pairingContexts.TryGetValue(deviceName, out context);
            }

            return context;
        }
    }
}
