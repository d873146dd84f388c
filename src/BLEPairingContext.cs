/*
 * Holds one device's pairing retry timer, whose interval is in milliseconds, and its retry count.
 */
using System.Timers;

namespace Tinker.BluetoothLink {
    class BLEPairingContext {
        public Timer timer;
        public int RetryCounter;

        public BLEPairingContext(int timerInterval) {
            timer = new Timer(timerInterval);
        }
    }
}
