/*
 * Tracks whether Bluetooth LE is usable by trying to advertise. A single shared instance starts a
 * BluetoothLEAdvertisementPublisher carrying a fixed manufacturer-data payload and turns the
 * publisher's status events into BLEState values. When the publisher stops because the radio is
 * not available, the state becomes StateOff and a full restart is scheduled after the polling
 * interval, so the check repeats until advertising starts. Each state change raises
 * BLEManagerStateChanged from a queued task, not on the thread that saw the change. BLECore reads
 * State before it tries to pair.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;
using Tinker.Kit;

namespace Tinker.BluetoothLink {
    // uses BluetoothLEAdvertisementPublisher to check if bluetoothle is powered on/off
    public partial class BLEManager {
        public enum BLEState {
            StateOff,
            StateOn,
            StateNotSupported
        }

        public event EventHandler<BLEManagerStateChangedEventArgs> BLEManagerStateChanged;

        private static readonly object instanceLock = new object();
        private static BLEManager instance;

        private static NLog.Logger logger = NLog.LogManager.GetLogger(typeof(BLEManager).Name);

        /// <summary>
        /// The outer null check skips the lock once the instance exists. The inner check stops two
        /// callers racing on first access from each constructing one.
        /// </summary>
        public static BLEManager Instance {
            get {
                // double-checked locking
                if (instance == null) {
                    lock (instanceLock) {
                        if (instance == null) {
                            instance = new BLEManager();
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// The delay in milliseconds between a radio-not-available stop and the next Restart.
        /// </summary>
        static int POLLING_INTERVAL = 5000; // 5 seconds

        BLEState state;
        public BLEState State {
            get {
                return state;
            }

            private set {
                // Setting the current value again raises nothing, so repeated events with the same
                // outcome do not reach subscribers.
                if (state != value) {
                    state = value;

                    logger.Debug("BluetoothLE state: {0}", state);
                    // Subscribers are called on stateChangedReportQueue, not on the publisher's
                    // event thread or the caller's thread.
                    Task.Factory.StartNew(() => {
                        BLEManagerStateChangedEventArgs args = new BLEManagerStateChangedEventArgs(state);
                        OnBLEManagerStateChanged(args);
                    }, stateChangedCancelSource.Token, TaskCreationOptions.None, stateChangedReportQueue);
                }
            }
        }

        BluetoothLEAdvertisementPublisher publisher;
        BluetoothLEManufacturerData manufacturerData;
        bool isStarted;

        QueuedTaskScheduler stateChangedReportQueue;
        TaskCancellationSource stateChangedCancelSource;
        readonly object syncLock = new object();

        private BLEManager() {
            this.state = BLEState.StateOff;

            // State-change reports are queued here and run with the token below.
            this.stateChangedReportQueue = new QueuedTaskScheduler(TaskScheduler.Default, 1);
            this.stateChangedCancelSource = new TaskCancellationSource();

            manufacturerData = new BluetoothLEManufacturerData();

            // Set ManufactureID to 43605(0xAA55)
            // https://www.bluetooth.org/en-us/specification/assigned-numbers/company-identifiers
            var writer = new DataWriter();
            const UInt16 manufactureId = 0xAA55;
            writer.WriteUInt16(manufactureId);

            // Finally set the data payload within the manufacturer portion of the advertisement packet
            manufacturerData.Data = writer.DetachBuffer();
        }

        /// <summary>
        /// The flag is flipped under syncLock so that repeated or concurrent calls build only one
        /// publisher. The publisher itself is created outside the lock.
        /// </summary>
        public void Start() {
            lock (syncLock) {
                if (this.isStarted)
                    return;

                this.isStarted = true;
            }

            try {
                // Create publisher from advertisment
                publisher = new BluetoothLEAdvertisementPublisher();

                publisher.Advertisement.ManufacturerData.Add(manufacturerData);

                // Status changed event handler
                publisher.StatusChanged += Publisher_StatusChanged;
                publisher.Start();
            } catch (Exception e) {
                logger.Warn("Problem creating BluetoothLEAdvertisementPublisher due to {0}", e.Message);
                // Any exception while creating or starting the publisher sets StateNotSupported.
                State = BLEState.StateNotSupported;
            }
        }

        public void Stop() {
            lock (syncLock) {
                if (!this.isStarted)
                    return;

                this.isStarted = false;
            }

            if (publisher != null) {
                // The handler is detached before stopping, so a deliberate Stop is not handled as
                // a status change.
                publisher.StatusChanged -= Publisher_StatusChanged;
                publisher.Stop();
                publisher = null;
            }
        }

        /// <summary>
        /// Stop clears isStarted first, otherwise Start would return early, so the pair always
        /// produces a fresh publisher.
        /// </summary>
        private void Restart() {
            Stop();
            Start();
        }

        private void Publisher_StatusChanged(BluetoothLEAdvertisementPublisher sender, BluetoothLEAdvertisementPublisherStatusChangedEventArgs args) {
            logger.Info("BLE published status: {0} error: {1}", args.Status, args.Error);
            // Other statuses, and errors other than those checked below, leave the state
            // unchanged.
            switch (args.Status) {
                case BluetoothLEAdvertisementPublisherStatus.Started:
                    if (args.Error == BluetoothError.Success) {
                        State = BLEState.StateOn;
                    }
                    break;
                case BluetoothLEAdvertisementPublisherStatus.Stopped:
                case BluetoothLEAdvertisementPublisherStatus.Aborted: // access revoked
                    if (args.Error == BluetoothError.RadioNotAvailable) {
                        State = BLEState.StateOff;
                        // The restart runs on a pool thread after the delay. If the new publisher
                        // also stops with RadioNotAvailable, this branch schedules another
                        // restart.
                        Task.Delay(POLLING_INTERVAL).ContinueWith((Task t) => {
                            Restart();
                        });
                    }
                    if (args.Error == BluetoothError.NotSupported) {
                        State = BLEState.StateNotSupported;
                    }
                    break;
            }
        }

        protected virtual void OnBLEManagerStateChanged(BLEManagerStateChangedEventArgs e) {
            // The handler is copied to a local so a subscriber removed between the null check and
            // the call cannot cause a null invocation.
            var handler = BLEManagerStateChanged;
            if (handler != null) {
                handler(this, e);
            }
        }
    }

    public class BLEManagerStateChangedEventArgs : EventArgs {
        public readonly BLEManager.BLEState State;

        public BLEManagerStateChangedEventArgs(BLEManager.BLEState state) {
            this.State = state;
        }
    }
}
