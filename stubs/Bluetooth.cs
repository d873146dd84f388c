// Stand-in for the Windows Runtime Bluetooth API (Windows.Devices.Bluetooth and its GATT profile),
// not Windows code: connects to the simulated peripherals of StandIn.Radio and keeps what is written.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using StandIn;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth {
    public enum BluetoothError {
        Success,
        RadioNotAvailable,
        NotSupported
    }

    public class BluetoothLEDevice : IDisposable {
        internal readonly Peripheral Peripheral;
        internal bool Disposed;

        BluetoothLEDevice(Peripheral peripheral) {
            Peripheral = peripheral;
            GattServices = peripheral.Services.Keys.Select(uuid => new GattDeviceService(this, uuid)).ToList();
        }

        public IReadOnlyList<GattDeviceService> GattServices { get; }

        // throws (the device is not ready) unless the adapter is on; null when no peripheral has the id
        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId) {
            return Task.Run(() => {
                if (Radio.Adapter != AdapterState.On) {
                    throw new COMException("The device is not ready for use.", -2147020577);
                }

                Peripheral peripheral = Radio.Find(deviceId);
                if (peripheral == null) {
                    return null;
                }

                Radio.Changed(peripheral, false, true);
                return new BluetoothLEDevice(peripheral);
            });
        }

        public void Dispose() {
            Disposed = true;
            Radio.Changed(Peripheral, false, false);
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile {
    public enum GattCommunicationStatus {
        Success,
        Unreachable
    }

    public enum GattWriteOption {
        WriteWithResponse,
        WriteWithoutResponse
    }

    public class GattDeviceService {
        readonly BluetoothLEDevice device;

        internal GattDeviceService(BluetoothLEDevice device, Guid uuid) {
            this.device = device;
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        public IReadOnlyList<GattCharacteristic> GetAllCharacteristics() {
            return device.Peripheral.Services[Uuid].Select(uuid => new GattCharacteristic(device, uuid)).ToList();
        }
    }

    public class GattCharacteristic {
        readonly BluetoothLEDevice device;

        internal GattCharacteristic(BluetoothLEDevice device, Guid uuid) {
            this.device = device;
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        /// <summary>
        /// writeOption is ignored, and value must be this stub's ByteBuffer, so any other IBuffer
        /// fails the cast; Windows takes any IBuffer and honours the option. A write to a disposed
        /// device or an out-of-range peripheral gives Unreachable.
        /// </summary>
        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption) {
            return Task.Run(() => {
                if (device.Disposed || !device.Peripheral.InRange) {
                    return GattCommunicationStatus.Unreachable;
                }

                device.Peripheral.Written.Enqueue((Uuid, ((ByteBuffer)value).Bytes));
                return GattCommunicationStatus.Success;
            });
        }
    }
}
