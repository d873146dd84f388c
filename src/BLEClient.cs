/*
 * Wraps one discovered device for a connect, look-up and write cycle over GATT. Connect opens a
 * BluetoothLEDevice from the stored device id. FindService and then FindCharacteristic resolve and
 * cache a service and a characteristic on it, and WriteCharacteristic sends a fixed packet to the
 * cached characteristic. The calls must run in that order, since each step uses what the previous
 * one cached. Disconnect, which also runs at the start of Connect, drops all cached objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using NLog;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace Tinker.BluetoothLink
{
    public class BLEClient
    {
        public delegate void ConnectCompleteAction(BLEConnectResult result);
        public delegate void FoundServiceAction(bool success);
        public delegate void FoundCharacteristicAction(bool success);
        public delegate void WriteCompleteAction(bool success, String error);

        public enum BLEConnectResult
        {
            Successful = 0,
            Failed = 1,
            DeviceNotAvailable = 2
        };

        public enum BLEWriteResult
        {
            Successful = 0,
            Failed = 1,
            InvalidParameter = 2,
            DeviceNotAvailable = 3,
            ServiceNotFound = 4,
            CharacteristicNotFound = 5
        };

        private static NLog.Logger logger =
            NLog.LogManager.GetLogger("BLECore." + typeof(BLEClient).Name);

        private readonly DeviceInformation deviceInfo;
        private BluetoothLEDevice bluetoothLeDevice;

        private GattDeviceService gattService;
        private GattCharacteristic gattCharacteristic;

        public BLEClient(DeviceInformation deviceInfo)
        {
            this.deviceInfo = deviceInfo;
        }

        /// <summary>
        /// Always starts from a clean state. It reports DeviceNotAvailable when the open throws
        /// with that one HResult; any other exception, or a null device, gives Failed. The callback
        /// runs after both the success and the failure paths.
        /// </summary>
        public async void Connect(ConnectCompleteAction action)
        {
            Disconnect();

            BLEConnectResult result = BLEConnectResult.Failed;
            String error = String.Empty;
            try
            {
                bluetoothLeDevice = await BluetoothLEDevice.FromIdAsync(deviceInfo.Id);

                if (bluetoothLeDevice != null)
                {
                    result = BLEConnectResult.Successful;
                }
                else
                {
                    error = "bluetooth le device is null";
                }
            }
            catch (Exception ex)
            {
                if (ex.HResult == -2147020577)
                {
                    result = BLEConnectResult.DeviceNotAvailable;
                }

                error = String.Format("status({0})) ex:{1}", result, ex.ToString());
            }

            if (!String.IsNullOrEmpty(error))
            {
                logger.Error("Failed to connect with device ({0}) due to {1}", deviceInfo.Name, error);
            }

            action?.Invoke(result);
        }

        public void Disconnect()
        {
            gattService = null;
            gattCharacteristic = null;

            ClearBluetoothLEDevice();
        }

        /// <summary>
        /// Looks the service up only while none is cached. After a success, a later call with a
        /// different id still reports the first service until Disconnect or a disposed-object
        /// failure clears it.
        /// </summary>
        public void FindService(String serviceId, FoundServiceAction action)
        {
            if (gattService == null)
            {
                gattService = GattServiceWithUuid(serviceId);
            }

            action?.Invoke(gattService != null);
        }

        /// <summary>
        /// Uses the same caching as FindService. It needs a cached service first; otherwise the
        /// lookup returns null and the callback gets false.
        /// </summary>
        public void FindCharacteristic(String characteristicId, FoundCharacteristicAction action)
        {
            if (gattCharacteristic == null)
            {
                gattCharacteristic = GattCharacteristicWithUuid(characteristicId);
            }

            action?.Invoke(gattCharacteristic != null);
        }

        /// <summary>
        /// Sends a fixed seven-byte packet: three big-endian 16-bit words 0, 1 and 1, then the
        /// UTF-8 byte of "V", giving 00 00 00 01 00 01 56. It writes without waiting for a response
        /// to the cached characteristic. A non-success status or any exception, including one
        /// thrown when no characteristic is cached, gives false with a text error. On success the
        /// error is an empty string.
        /// </summary>
        public async void WriteCharacteristic(String characteristicId, WriteCompleteAction action)
        {
            List<byte> packet = new List<byte>();
            packet.AddRange(DataFromInteger16(0));
            packet.AddRange(DataFromInteger16(1));
            packet.AddRange(DataFromInteger16(1)); //length
            packet.AddRange(Encoding.UTF8.GetBytes("V")); //data

            bool success = false;
            String error = String.Empty;
            try
            {
                GattCommunicationStatus status =
                    await gattCharacteristic.WriteValueAsync(packet.ToArray().AsBuffer(), GattWriteOption.WriteWithoutResponse);
                if (status == GattCommunicationStatus.Success)
                {
                    success = true;
                }
                else
                {
                    error = "write status: Unreachable";
                }
            }
            catch (Exception ex)
            {
                error = String.Format("write exception: {0}", ex.ToString());
            }

            action?.Invoke(success, error);
        }

        /// <summary>
        /// Returns the first service whose id matches. It returns null for an empty id, no open
        /// device, an empty list or a failure while listing.
        /// </summary>
        private GattDeviceService GattServiceWithUuid(String uuid)
        {
            if (String.IsNullOrEmpty(uuid) || bluetoothLeDevice == null)
            {
                return null;
            }

            // Dashes are removed so the id can be compared with the plain hex built below.
            String findUuid = uuid.Replace("-", String.Empty);
            List<GattDeviceService> services;
            try
            {
                services = bluetoothLeDevice.GattServices.ToList();
                if (services == null || services.Count == 0)
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to get all services for device ({0}) due to {1}", deviceInfo.Name, ex.ToString());
                return null;
            }

            GattDeviceService serviceFound = null;
            foreach (GattDeviceService info in services)
            {
                // The hex comes from Guid.ToByteArray, which stores the first three fields
                // little-endian. For example, 12345678-9abc-def0-... is rendered as
                // 78563412BC9AF0DE..., so the requested id must be written in that byte order to
                // match.
                String iUuid = GuidStringFromBytes(info.Uuid.ToByteArray());
                if (!String.IsNullOrEmpty(iUuid) && iUuid.Equals(findUuid, StringComparison.OrdinalIgnoreCase))
                {
                    serviceFound = info;
                    break;
                }
            }

            return serviceFound;
        }

        private GattCharacteristic GattCharacteristicWithUuid(String uuid)
        {
            if (String.IsNullOrEmpty(uuid) || bluetoothLeDevice == null || gattService == null)
            {
                return null;
            }

            List<GattCharacteristic> characteristics;
            try
            {
                characteristics = gattService.GetAllCharacteristics().ToList();
                if (characteristics == null)
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to get all characteristics for device ({0}), service ({1}) due to {2}",
                    deviceInfo.Name, gattService.Uuid.ToString(), ex.ToString());
                // Clearing the cached service here lets the next FindService look it up again
                // instead of reusing the disposed object.
                if (ex is ObjectDisposedException)
                {
                    // unable to get characteristic due to object is disposed
                    gattService = null;
                }
                return null;
            }

            GattCharacteristic characteristicFound = null;
            foreach (GattCharacteristic info in characteristics)
            {
                // Characteristics compare against Guid.ToString, the dashed form, ignoring case,
                // so here the id must keep its dashes.
                String iUuid = info.Uuid.ToString();
                if (!String.IsNullOrEmpty(iUuid) && iUuid.Equals(uuid, StringComparison.OrdinalIgnoreCase))
                {
                    characteristicFound = info;
                    break;
                }
            }

            return characteristicFound;
        }

        /// <summary>
        /// Renders each byte as two uppercase hex digits in array order; for example, {0x0A, 0xFF}
        /// gives "0AFF". Null or empty input gives null.
        /// </summary>
        private String GuidStringFromBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Count() == 0)
            {
                return null;
            }

            String res = String.Empty;
            foreach (byte singleByte in bytes)
            {
                res += String.Format("{0:X2}", singleByte);
            }

            return res;
        }

        /// <summary>
        /// Splits a 16-bit value high byte first: 1 gives {0x00, 0x01} and 0x0102 gives {0x01,
        /// 0x02}.
        /// </summary>
        private byte[] DataFromInteger16(Int16 integer)
        {
            return new byte[] { (byte)((integer & 0xFF00) >> 8), (byte)(integer & 0xFF) };
        }

        private void ClearBluetoothLEDevice()
        {
            if (bluetoothLeDevice != null)
            {
                bluetoothLeDevice.Dispose();
                bluetoothLeDevice = null;
            }
        }
    }
}
