/*
 * Keeps a live table of nearby Bluetooth association endpoints reported by a Windows
 * DeviceWatcher, and pairs with one of them chosen by name. Start creates the watcher once. Its
 * Added, Updated and Removed events feed a dictionary keyed by device id, and each helper that
 * touches the dictionary locks on the dictionary itself. PairWithDevice looks the device up in
 * that table, so it can only find devices the watcher has reported since Start. Pairing uses a
 * confirm-only custom ceremony that the class answers itself, and the outcome goes back through a
 * PairCompletion callback.
 */
using System;
using NLog;
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Enumeration;
using Tinker.Kit;

namespace Tinker.BluetoothLink
{
    public class BLEBrowser
    {
        /// <summary>
        /// Receives the outcome, a name and the matched device. The name is the requested one when
        /// nothing matched and the device's own name otherwise. The device is null for
        /// DeviceNotFound.
        /// </summary>
        public delegate void PairCompletion(BLEPairResult pairResult, string name, DeviceInformation deviceInfo);

        private static BLEBrowser instance;
        private static object instanceLock = new object();
        /// <summary>
        /// Lazily created shared instance. The second null check inside the lock stops two threads
        /// that both saw null from building two objects.
        /// </summary>
        public static BLEBrowser Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (instanceLock)
                    {
                        if (instance == null)
                        {
                            instance = new BLEBrowser();
                        }
                    }
                }

                return instance;
            }
        }

        private static NLog.Logger logger = NLog.LogManager.GetLogger("BLECore." + typeof(BLEBrowser).Name);

        /// <summary>
        /// Guards only the started flag and watcher creation; the device table uses its own lock.
        /// </summary>
        private object syncLock = new object();
        private DeviceWatcher deviceWatcher;
        private bool isStarted;

        /// <summary>
        /// Keyed by DeviceInformation.Id. Watcher event threads write it while PairWithDevice reads
        /// it.
        /// </summary>
        private Dictionary<string, DeviceInformation> discoveredDevices = new Dictionary<string, DeviceInformation>();

        public BLEBrowser()
        {
        }

        /// <summary>
        /// Calls after the first return at once, so the watcher is created and its handlers are
        /// subscribed only once.
        /// </summary>
        public void Start()
        {
            lock (syncLock)
            {
                if (isStarted)
                {
                    return;
                }

                string[] requestedProperties = {
                    "System.Devices.Aep.DeviceAddress",
                    "System.Devices.Aep.IsConnected",
                };

                // The handlers are attached before Start so that events from the first enumeration
                // reach them.
                deviceWatcher = DeviceInformation.CreateWatcher("(System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\")", requestedProperties, DeviceInformationKind.AssociationEndpoint);
                deviceWatcher.Added += DeviceWatcher_Added;
                deviceWatcher.Updated += DeviceWatcher_Updated;
                deviceWatcher.Removed += DeviceWatcher_Removed;
                deviceWatcher.EnumerationCompleted += DeviceWatcher_EnumerationCompleted;
                deviceWatcher.Stopped += DeviceWatcher_Stopped;
                deviceWatcher.Start();

                isStarted = true;

                logger.Debug("Started");
            }
        }

        /// <summary>
        /// Resolves the name by prefix against the device table and reports DeviceNotFound if
        /// nothing matches. An already paired device is reported as Successful without pairing
        /// again; otherwise a confirm-only pairing runs. Being async void, the method gives its
        /// outcome only through completion, which may run on another thread after the await.
        /// </summary>
        public async void PairWithDevice(string deviceName, PairCompletion completion)
        {
            DeviceInformation deviceInfo = DeviceWithName(deviceName);
            if (deviceInfo == null)
            {
                completion?.Invoke(BLEPairResult.DeviceNotFound, deviceName, null);
                return;
            }

            if (deviceInfo.Pairing.IsPaired)
            {
                logger.Info("Already paired with device ({0})", deviceInfo.Name);
                completion?.Invoke(BLEPairResult.Successful, deviceInfo.Name, deviceInfo);
                return;
            }

            DeviceInformationCustomPairing deviceCustomPairing = deviceInfo.Pairing.Custom;
            // The handler is attached only for this PairAsync call and removed afterwards, so it
            // does not linger on the device's pairing object.
            deviceCustomPairing.PairingRequested += PairingRequestedHandler;
            DevicePairingResult pairingResult = await deviceCustomPairing.PairAsync(DevicePairingKinds.ConfirmOnly);
            deviceCustomPairing.PairingRequested -= PairingRequestedHandler;

            // Only Paired counts as success; every other status is logged and reported as Failed.
            if (pairingResult.Status == DevicePairingResultStatus.Paired)
            {
                logger.Info("Pairing with device ({0}) successful", deviceInfo.Name);
                completion?.Invoke(BLEPairResult.Successful, deviceInfo.Name, deviceInfo);
            }
            else
            {
                logger.Warn("Did not pair with device ({0}) due to reason ({1})", deviceInfo.Name, pairingResult.Status);
                completion?.Invoke(BLEPairResult.Failed, deviceInfo.Name, deviceInfo);
            }
        }

        /// <summary>
        /// Answers the system's pairing prompt. A confirm-only request is accepted; any other kind
        /// is logged and not accepted.
        /// </summary>
        private void PairingRequestedHandler(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            switch (args.PairingKind)
            {
                case DevicePairingKinds.ConfirmOnly:
                    args.Accept();
                    break;
                default:
                    logger.Error("Rejected pairing request due to unsupported pairing kind ({0}) from device ({1})",
                        args.PairingKind, args.DeviceInformation.Name);
                    break;
            }
        }

        /// <summary>
        /// Stores the entry under deviceID with the kit's Set helper. Empty ids and null devices
        /// are ignored.
        /// </summary>
        private void AddDevice(string deviceID, DeviceInformation deviceInformation)
        {
            if (string.IsNullOrEmpty(deviceID) || deviceInformation == null)
            {
                return;
            }

            lock (discoveredDevices)
            {
                discoveredDevices.Set(deviceID, deviceInformation);
            }
        }

        private void RemoveDevice(string deviceID)
        {
            if (string.IsNullOrEmpty(deviceID))
            {
                return;
            }

            lock (discoveredDevices)
            {
                discoveredDevices.Remove(deviceID);
            }
        }

        private DeviceInformation DeviceWithID(string deviceID)
        {
            if (string.IsNullOrEmpty(deviceID))
            {
                return null;
            }

            DeviceInformation deviceInformation = null;
            lock (discoveredDevices)
            {
                discoveredDevices.TryGetValue(deviceID, out deviceInformation);
            }

            return deviceInformation;
        }

        /// <summary>
        /// Returns the first discovered device whose name is a case-insensitive prefix of the
        /// requested name, not the other way round. Asking for "Tinker-01 Desk" matches a device
        /// named "Tinker-01", while asking for "Tinker" does not. Table order decides between
        /// several matches.
        /// </summary>
        private DeviceInformation DeviceWithName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            DeviceInformation deviceInformation = null;
            List<DeviceInformation> devices;
            lock (discoveredDevices)
            {
                // The values are copied under the lock so the loop can run without holding it
                // while watcher events change the table.
                devices = discoveredDevices.Values.ToList();
            }

            // partial match
            foreach (DeviceInformation info in devices)
            {
                // An empty device name would prefix-match any request; DeviceWatcher_Added keeps
                // such devices out of the table.
                if (name.StartsWith(info.Name, StringComparison.OrdinalIgnoreCase))
                {
                    deviceInformation = info;
                    break;
                }
            }

            return deviceInformation;
        }

        /// <summary>
        /// Applies a watcher update in place to the stored object, so a DeviceInformation already
        /// handed out by PairWithDevice keeps changing. Updates for ids never added, such as
        /// nameless devices, are dropped.
        /// </summary>
        private void UpdateDevice(string deviceID, DeviceInformationUpdate deviceinfoUpdate)
        {
            if (string.IsNullOrEmpty(deviceID) || deviceinfoUpdate == null)
            {
                return;
            }

            DeviceInformation deviceInformation = DeviceWithID(deviceID);
            if (deviceInformation == null)
            {
                return;
            }

            lock (discoveredDevices)
            {
                deviceInformation.Update(deviceinfoUpdate);
            }
        }

        private void RemoveAllDevices()
        {
            lock (discoveredDevices)
            {
                discoveredDevices.Clear();
            }
        }

        /// <summary>
        /// Ignores events from any watcher other than the current one, devices with an empty name,
        /// and ids already in the table. The first DeviceInformation reported for an id is
        /// therefore the one kept.
        /// </summary>
        private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation deviceInfo)
        {
            if (sender == deviceWatcher)
            {
                if (deviceInfo.Name != string.Empty &&
                    DeviceWithID(deviceInfo.Id) == null)
                {
                    AddDevice(deviceInfo.Id, deviceInfo);
                    logger.Debug("Added device (Name: {0}, ID: {1})", deviceInfo.Name, deviceInfo.Id);
                }
            }
        }

        private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            if (sender == deviceWatcher)
            {
                UpdateDevice(deviceInfoUpdate.Id, deviceInfoUpdate);
            }
        }

        /// <summary>
        /// The log line is written even when the id was not in the table.
        /// </summary>
        private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            if (sender == deviceWatcher)
            {
                RemoveDevice(deviceInfoUpdate.Id);
                logger.Debug("Removed device (ID: {0})", deviceInfoUpdate.Id);
            }
        }

        private void DeviceWatcher_EnumerationCompleted(DeviceWatcher sender, object e)
        {
            if (sender == deviceWatcher)
            {
                logger.Debug("Enumeration completed");
            }
        }

        /// <summary>
        /// Only logs. isStarted stays true, so Start will not create a new watcher after this.
        /// </summary>
        private void DeviceWatcher_Stopped(DeviceWatcher sender, object e)
        {
            if (sender == deviceWatcher)
            {
                logger.Debug("Stopped with status: {0}", sender.Status);
            }
        }
    }
}
