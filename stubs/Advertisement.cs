// Stand-in for the Windows Runtime Bluetooth API (Windows.Devices.Bluetooth.Advertisement), not
// Windows code: a publisher that StandIn.Radio starts, or aborts when its adapter is off or missing.
using System.Collections.Generic;
using StandIn;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement {
    public enum BluetoothLEAdvertisementPublisherStatus {
        Started,
        Stopped,
        Aborted
    }

    public class BluetoothLEManufacturerData {
        public IBuffer Data { get; set; }
    }

    public class BluetoothLEAdvertisement {
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
    }

    public class BluetoothLEAdvertisementPublisherStatusChangedEventArgs {
        internal BluetoothLEAdvertisementPublisherStatusChangedEventArgs(BluetoothLEAdvertisementPublisherStatus status, BluetoothError error) {
            Status = status;
            Error = error;
        }

        public BluetoothLEAdvertisementPublisherStatus Status { get; }
        public BluetoothError Error { get; }
    }

    public class BluetoothLEAdvertisementPublisher {
        public event TypedEventHandler<BluetoothLEAdvertisementPublisher, BluetoothLEAdvertisementPublisherStatusChangedEventArgs> StatusChanged;

        public BluetoothLEAdvertisement Advertisement { get; } = new BluetoothLEAdvertisement();

        /// <summary>
        /// The status goes straight to Started, or to Aborted while the adapter is not on, where
        /// Windows reports Waiting before Started.
        /// </summary>
        public void Start() {
            lock (Radio.Publishers) {
                if (Radio.Adapter == AdapterState.On) {
                    Radio.Publishers.Add(this);
                    Report(BluetoothLEAdvertisementPublisherStatus.Started, BluetoothError.Success);
                }
                else {
                    Report(BluetoothLEAdvertisementPublisherStatus.Aborted, Radio.Error);
                }
            }
        }

        /// <summary>
        /// Stop reports Stopped at once, skipping the Stopping status that Windows reports first.
        /// </summary>
        public void Stop() {
            lock (Radio.Publishers) {
                Radio.Publishers.Remove(this);
            }
            Report(BluetoothLEAdvertisementPublisherStatus.Stopped, BluetoothError.Success);
        }

        internal void Report(BluetoothLEAdvertisementPublisherStatus status, BluetoothError error) {
            var args = new BluetoothLEAdvertisementPublisherStatusChangedEventArgs(status, error);
            Radio.Events.StartNew(() => StatusChanged?.Invoke(this, args));
        }
    }
}
