// Stand-in for the Windows Runtime Bluetooth API, not Windows code: one simulated adapter and the
// LE peripherals (rovers) in its range, in memory. This file is its control surface.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Enumeration;

namespace StandIn {
    public enum AdapterState {
        None,
        Off,
        On
    }

    public static class Radio {
        // the radio's events, raised later on another thread, in the order they happened
        internal static readonly TaskFactory Events = new TaskFactory(new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler);

        internal static readonly List<Peripheral> InRange = new List<Peripheral>();
        internal static readonly List<DeviceWatcher> Watchers = new List<DeviceWatcher>();
        internal static readonly List<BluetoothLEAdvertisementPublisher> Publishers = new List<BluetoothLEAdvertisementPublisher>();

        static AdapterState adapter;
        public static AdapterState Adapter {
            get {
                return adapter;
            }

            set {
                lock (Publishers) {
                    adapter = value;
                    if (value != AdapterState.On) {
                        foreach (BluetoothLEAdvertisementPublisher publisher in Publishers) {
                            publisher.Report(BluetoothLEAdvertisementPublisherStatus.Aborted, Error);
                        }
                        Publishers.Clear();
                    }
                }
            }
        }

        internal static BluetoothError Error {
            get {
                return adapter == AdapterState.Off ? BluetoothError.RadioNotAvailable : BluetoothError.NotSupported;
            }
        }

        internal static List<T> Copy<T>(List<T> list) {
            lock (list) {
                return list.ToList();
            }
        }

        internal static Peripheral Find(string id) {
            return Copy(InRange).FirstOrDefault(p => p.Id == id);
        }

        // a peripheral left range (removed) or its connection changed
        internal static void Changed(Peripheral peripheral, bool removed, bool connected) {
            var update = new DeviceInformationUpdate(peripheral.Id, connected);
            foreach (DeviceWatcher watcher in Copy(Watchers)) {
                watcher.OnChanged(update, removed);
            }
        }
    }

    public class Peripheral {
        public string Name { get; set; }
        public string Id { get; set; } = "BluetoothLE#" + Guid.NewGuid();
        public Dictionary<Guid, Guid[]> Services { get; } = new Dictionary<Guid, Guid[]>();
        public bool IsPaired { get; set; }
        public DevicePairingKinds PairingKind { get; set; } = DevicePairingKinds.ConfirmOnly;
        public ConcurrentQueue<(Guid Characteristic, byte[] Value)> Written { get; } = new ConcurrentQueue<(Guid, byte[])>();

        public Peripheral(string name) {
            Name = name;
        }

        public bool InRange {
            get {
                return Radio.Copy(Radio.InRange).Contains(this);
            }
        }

        public void EnterRange() {
            lock (Radio.InRange) {
                Radio.InRange.Add(this);
            }
            foreach (DeviceWatcher watcher in Radio.Copy(Radio.Watchers)) {
                watcher.OnAdded(this);
            }
        }

        public void LeaveRange() {
            lock (Radio.InRange) {
                Radio.InRange.Remove(this);
            }
            Radio.Changed(this, true, false);
        }
    }
}
