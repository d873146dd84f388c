/*
 * Names the device and the service and characteristic to use. BLECore accepts it only when all
 * three strings are non-empty.
 */
using Tinker.Kit;

namespace Tinker.BluetoothLink {
    public class BLEInfo {
        public string Name { get; set;  }
        public string ServiceId { get; set; }
        public string CharacteristicId { get; set; }
        
        public bool IsValid() {
            if (string.IsNullOrEmpty(Name) || string.IsNullOrEmpty(ServiceId) || string.IsNullOrEmpty(CharacteristicId)) {
                return false;
            }
            return true;
        }
    }
}
