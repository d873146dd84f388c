/*
 * Holds a BLE connection to one device open by writing a small packet to a chosen characteristic
 * every few seconds. Start moves State from Stopped or Unknown to Starting and runs a callback
 * chain on a BLEClient: connect, find service, find characteristic, then a first write. Only a
 * successful first write sets Started and starts the timer. Failed lookups retry after a delay,
 * repeated timer write failures go back to Starting and reconnect, and Stop halts the timer and
 * disconnects. The lock covers only the state checks at the top of Start and Stop; the rest of the
 * chain reads and writes State from callback threads.
 */
using System.Threading.Tasks;
using System.Timers;
using Windows.Devices.Enumeration;
using NLog;

namespace Tinker.BluetoothLink
{
    public class BackgroundKeepAlive
    {
        public delegate void CompletionAction(string error, BLEInfo info);

        public enum KeepAliveState
        {
            StateUnknown = 0,
            StateStopped = 1,
            StateStopping = 2,
            StateStarting = 3,
            StateStarted = 4,
        }

        private const double BACKGROUND_KEEP_ALIVE_INTERVAL = 3000d; //3s
        /// <summary>
        /// Consecutive timer write failures tolerated. With 2, the first and second failures only
        /// count up, and the third triggers a reconnect.
        /// </summary>
        private const int MAX_WRITE_FAILURE = 2;

        public BLEInfo Info { get; }
        /// <summary>
        /// Starts as StateUnknown, so a new object can be started without a prior Stop.
        /// </summary>
        public KeepAliveState State { get; set; }

        private readonly object syncLock = new object();
        private BLEClient client;
        private Timer timer;
        private int writeFailureCounter;

        private static NLog.Logger logger = NLog.LogManager.GetLogger(typeof(BackgroundKeepAlive).Name);

        public BackgroundKeepAlive(BLEInfo info, DeviceInformation deviceInfo)
        {
            Info = info;
            client = new BLEClient(deviceInfo);
        }

        /// <summary>
        /// Proceeds only from Stopped or Unknown. A call while starting, stopping or started
        /// returns without invoking the callback.
        /// </summary>
        public void Start(CompletionAction action)
        {
            lock (syncLock)
            {
                if (State == KeepAliveState.StateStarting ||
                    State == KeepAliveState.StateStopping ||
                    State == KeepAliveState.StateStarted)
                {
                    return;
                }

                State = KeepAliveState.StateStarting;
            }

            Connect(action);
        }

        /// <summary>
        /// Allowed from any state except Stopped and Stopping, including Starting. In that state it
        /// also makes a pending retry give up, because Connect checks for Starting. The callback
        /// always gets a null error.
        /// </summary>
        public void Stop(CompletionAction action)
        {
            lock (syncLock)
            {
                if (State == KeepAliveState.StateStopped ||
                    State == KeepAliveState.StateStopping)
                {
                    return;
                }

                State = KeepAliveState.StateStopping;
            }

            StopTimer();
            client.Disconnect();
            logger.Info("Disconnected from {0} via BLE", Info.Name);
            State = KeepAliveState.StateStopped;

            action?.Invoke(null, Info);
        }

        /// <summary>
        /// Runs only while State is still Starting, which is how a delayed Reconnect notices that
        /// Stop was called in the meantime.
        /// </summary>
        private void Connect(CompletionAction action)
        {
            if (State == KeepAliveState.StateStarting)
            {
                _Connect(action);
            }
        }

        /// <summary>
        /// A failed connect ends in StateUnknown and reports "Connection failed" without retrying.
        /// A missing service or characteristic goes to Reconnect instead, and the callback waits
        /// until a later attempt ends. These retries have no count limit here.
        /// </summary>
        private void _Connect(CompletionAction action)
        {
            client.Connect(result =>
            {
                if (result == BLEClient.BLEConnectResult.Successful)
                {
                    logger.Info("Connected to {0} via BLE", Info.Name);

                    client.FindService(Info.ServiceId, success =>
                    {
                        if (success)
                        {
                            client.FindCharacteristic(Info.CharacteristicId, found =>
                            {
                                if (found)
                                {
                                    client.WriteCharacteristic(Info.CharacteristicId, (written, error) =>
                                    {
                                        if (written)
                                        {
                                            State = KeepAliveState.StateStarted;
                                            StartTimer();
                                        }
                                        else
                                        {
                                            logger.Warn("Problem writing to {0}:{1}:{2} due to error {3}", Info.Name,
                                                Info.ServiceId, Info.CharacteristicId, error);
                                            State = KeepAliveState.StateUnknown;
                                        }

                                        // On success, error is the empty string from
                                        // WriteCharacteristic, not null.
                                        action?.Invoke(error, Info);
                                    });
                                }
                                else
                                {
                                    logger.Warn("Problem finding characteristic {0}:{1}:{2}", Info.Name,
                                        Info.ServiceId, Info.CharacteristicId);
                                    Reconnect(action);
                                }
                            });
                        }
                        else
                        {
                            logger.Warn("Problem finding service {0}:{1}:{2}", Info.Name, Info.ServiceId,
                                Info.CharacteristicId);
                            Reconnect(action);
                        }
                    });
                }
                else
                {
                    logger.Warn("Problem connecting to {0} due to error {1}", Info.Name, result);
                    State = KeepAliveState.StateUnknown;
                    action?.Invoke("Connection failed", Info);
                }
            });
        }

        private void Reconnect(CompletionAction action)
        {
            logger.Info("Will reconnect to {0} via BLE", Info.Name);
            // Disconnect also drops the cached service and characteristic, so the next attempt
            // looks both up from scratch.
            client.Disconnect();

            // The retry is scheduled 1000 ms later on a continuation, so Reconnect returns at
            // once.
            Task.Delay(1000).ContinueWith(t =>
            {
                Connect(action);
            });
        }

        /// <summary>
        /// Runs on each timer tick on a thread-pool thread. A successful write resets the failure
        /// count to zero.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            client.WriteCharacteristic(Info.CharacteristicId, (success, error) =>
            {
                if (!success)
                {
                    logger.Warn("Problem writing to {0}:{1}:{2} due to error {3}", Info.Name, Info.ServiceId,
                        Info.CharacteristicId, error);

                    if (writeFailureCounter == MAX_WRITE_FAILURE)
                    {
                        logger.Warn("Problem writing to {0}:{1}:{2} due to retry exhausted", Info.Name,
                            Info.ServiceId, Info.CharacteristicId);
                        Task.Run(() =>
                        {
                            StopTimer();

                            writeFailureCounter = 0;
                            // Setting Starting lets the Connect inside Reconnect proceed.
                            // Reconnect gets no callback, so a recovered link shows only as State
                            // becoming Started again.
                            State = KeepAliveState.StateStarting;

                            Reconnect(null);
                        });
                    }
                    else
                    {
                        writeFailureCounter++;
                    }
                }
                else
                {
                    writeFailureCounter = 0;
                }
            });
        }

        /// <summary>
        /// Stops any earlier timer first, so ticks never come from two timers at once.
        /// </summary>
        private void StartTimer()
        {
            StopTimer();

            timer = new Timer(BACKGROUND_KEEP_ALIVE_INTERVAL);
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        /// <summary>
        /// Clearing the reference lets StopTimer be called repeatedly without effect.
        /// </summary>
        private void StopTimer()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer.Elapsed -= Timer_Elapsed;
                timer = null;
            }
        }
    }
}
