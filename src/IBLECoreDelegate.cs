/*
 * Declares the pairing results reported to BLECore and the callbacks it makes when a keep-alive
 * starts or stops.
 */
namespace Tinker.BluetoothLink {
    public enum BLEPairResult {
        Successful,
        Failed,
        DeviceNotFound
    }

    public interface IBLECoreDelegate {
        void BLECoreDidStartBackgroundKeepAlive(BLECore core, BLEInfo info);
        void BLECoreDidStopBackgroundKeppAlive(BLECore core, BLEInfo info);
    }
}
