// Stand-in for the Windows Runtime Bluetooth API (Windows.Devices.Enumeration), not Windows code:
// the simulated peripherals of StandIn.Radio, as the device watcher and pairing see them.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using StandIn;
using Windows.Foundation;

namespace Windows.Foundation {
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Enumeration {
    public enum DeviceInformationKind {
        AssociationEndpoint
    }

    public enum DeviceWatcherStatus {
        Created,
        Started,
        EnumerationCompleted
    }

    [Flags]
    public enum DevicePairingKinds {
        ConfirmOnly = 1,
        ProvidePin = 4
    }

    public enum DevicePairingResultStatus {
        Paired,
        NotReadyToPair,
        RejectedByHandler
    }

    public class DeviceInformation {
        internal readonly Peripheral Peripheral;
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        internal DeviceInformation(Peripheral peripheral) {
            Peripheral = peripheral;
            Id = peripheral.Id;
            Name = peripheral.Name;
            Pairing = new DeviceInformationPairing(this);
        }

        public string Id { get; }
        public string Name { get; }
        public DeviceInformationPairing Pairing { get; }
        public IReadOnlyDictionary<string, object> Properties {
            get {
                return properties;
            }
        }

        // every simulated peripheral is an LE association endpoint, whatever the filter asks
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) {
            // additionalProperties is ignored too: Properties starts empty and is filled only by
            // Update, where Windows fills in the requested properties as each device is added.
            return new DeviceWatcher();
        }

        public void Update(DeviceInformationUpdate updateInfo) {
            foreach (KeyValuePair<string, object> property in updateInfo.Properties) {
                properties[property.Key] = property.Value;
            }
        }
    }

    public class DeviceInformationUpdate {
        internal DeviceInformationUpdate(string id, bool connected) {
            Id = id;
            Properties = new Dictionary<string, object> { ["System.Devices.Aep.IsConnected"] = connected };
        }

        public string Id { get; }
        public IReadOnlyDictionary<string, object> Properties { get; }
    }

    public class DeviceWatcher {
        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped; // the library never stops its watcher

        public DeviceWatcherStatus Status { get; private set; }

        /// <summary>
        /// Added and EnumerationCompleted are raised here, on the caller's thread, before Start
        /// returns, where Windows raises them later on another thread. There is also no status
        /// check, so a second Start adds the watcher again and repeats the enumeration, where
        /// Windows throws.
        /// </summary>
        public void Start() {
            lock (Radio.Watchers) {
                Radio.Watchers.Add(this);
            }
            Status = DeviceWatcherStatus.Started;
            foreach (Peripheral peripheral in Radio.Copy(Radio.InRange)) {
                OnAdded(peripheral);
            }
            Status = DeviceWatcherStatus.EnumerationCompleted;
            EnumerationCompleted?.Invoke(this, null);
        }

        internal void OnAdded(Peripheral peripheral) {
            Added?.Invoke(this, new DeviceInformation(peripheral));
        }

        internal void OnChanged(DeviceInformationUpdate update, bool removed) {
            (removed ? Removed : Updated)?.Invoke(this, update);
        }
    }

    public class DeviceInformationPairing {
        readonly DeviceInformation deviceInfo;

        internal DeviceInformationPairing(DeviceInformation deviceInfo) {
            this.deviceInfo = deviceInfo;
            Custom = new DeviceInformationCustomPairing(deviceInfo);
        }

        public bool IsPaired {
            get {
                return deviceInfo.Peripheral.IsPaired;
            }
        }

        public DeviceInformationCustomPairing Custom { get; }
    }

    public class DeviceInformationCustomPairing {
        readonly DeviceInformation deviceInfo;

        internal DeviceInformationCustomPairing(DeviceInformation deviceInfo) {
            this.deviceInfo = deviceInfo;
        }

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        // the peripheral asks for its own kind; the handler decides
        public Task<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported) {
            // pairingKindsSupported is never read, so the peripheral's kind is offered even when
            // the caller did not list it, where Windows offers only the kinds the caller supports.
            return Task.Run(() => {
                Peripheral peripheral = deviceInfo.Peripheral;
                if (!peripheral.InRange) {
                    return new DevicePairingResult(DevicePairingResultStatus.NotReadyToPair);
                }

                var args = new DevicePairingRequestedEventArgs(peripheral.PairingKind, deviceInfo);
                PairingRequested?.Invoke(this, args);
                if (!args.Accepted) {
                    return new DevicePairingResult(DevicePairingResultStatus.RejectedByHandler);
                }

                peripheral.IsPaired = true;
                return new DevicePairingResult(DevicePairingResultStatus.Paired);
            });
        }
    }

    public class DevicePairingRequestedEventArgs {
        internal bool Accepted;

        internal DevicePairingRequestedEventArgs(DevicePairingKinds pairingKind, DeviceInformation deviceInfo) {
            PairingKind = pairingKind;
            DeviceInformation = deviceInfo;
        }

        public DevicePairingKinds PairingKind { get; }
        public DeviceInformation DeviceInformation { get; }

        public void Accept() {
            Accepted = true;
        }
    }

    public class DevicePairingResult {
        internal DevicePairingResult(DevicePairingResultStatus status) {
            Status = status;
        }

        public DevicePairingResultStatus Status { get; }
    }
}
