// Plays the RenneRia app's part: keeps rovers awake over the Bluetooth LE link, on the stand-in
// radio of stubs/ with two simulated rovers in range.
// dotnet run --project example -- NAME...   (both rovers when no NAME is given)
using System;
using System.Linq;
using System.Threading;
using NLog;
using StandIn;
using Tinker.BluetoothLink;

namespace Tinker.BluetoothLink.Example {
    class Program : IBLECoreDelegate {
        public void BLECoreDidStartBackgroundKeepAlive(BLECore core, BLEInfo info) {
            Console.WriteLine("delegate: did start background keep alive for ({0})", info.Name);
        }

        public void BLECoreDidStopBackgroundKeppAlive(BLECore core, BLEInfo info) {
            Console.WriteLine("delegate: did stop background keep alive for ({0})", info.Name);
        }

        static void Main(string[] args) {
            LogManager.Setup().LoadConfiguration(builder => builder.ForLogger(LogLevel.Info).WriteToConsole());

            Guid service = Guid.NewGuid();
            Guid characteristic = Guid.NewGuid();
            Radio.Adapter = AdapterState.On;
            Peripheral[] rovers = { new Peripheral("Rover-1"), new Peripheral("Rover-2") };
            foreach (Peripheral rover in rovers) {
                rover.Services[service] = new[] { characteristic };
                rover.EnterRange();
            }

            var bluetoothOn = new ManualResetEventSlim();
            BLEManager.Instance.BLEManagerStateChanged += (sender, e) => {
                if (e.State == BLEManager.BLEState.StateOn) {
                    bluetoothOn.Set();
                }
            };
            BLEManager.Instance.Start();
            BLEBrowser.Instance.Start();
            bluetoothOn.Wait();

            // the service id is the hex of the service Guid's bytes, the characteristic id the Guid itself
            BLEInfo[] infos = (args.Length > 0 ? args : rovers.Select(rover => rover.Name).ToArray())
                .Select(name => new BLEInfo { Name = name, ServiceId = Convert.ToHexString(service.ToByteArray()), CharacteristicId = characteristic.ToString() })
                .ToArray();

            var core = new BLECore(new Program());
            var started = new CountdownEvent(infos.Length);
            foreach (BLEInfo info in infos) {
                core.StartBackgroundKeepAlive(info, (error, newInfo) => {
                    Console.WriteLine("start ({0}): {1}", info.Name, string.IsNullOrEmpty(error) ? "started" : error);
                    started.Signal();
                });
            }
            started.Wait();
            Thread.Sleep(7000); // a few keep-alive writes, one every 3 seconds

            foreach (Peripheral rover in rovers) {
                Console.WriteLine("{0} received: {1}", rover.Name, string.Join(" ", rover.Written.Select(write => BitConverter.ToString(write.Value))));
            }

            var stopped = new CountdownEvent(infos.Length);
            foreach (BLEInfo info in infos) {
                core.StopBackgroundKeepAlive(info, (error, newInfo) => {
                    Console.WriteLine("stop ({0}): {1}", info.Name, error ?? "stopped");
                    stopped.Signal();
                });
            }
            stopped.Wait();
            core.Terminate();
        }
    }
}
