using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StandIn;
using Windows.Devices.Enumeration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tinker.BluetoothLink.Tests {
    // BLEManager, BLEBrowser and the stand-in radio are one each: the tests run one at a time
    public class BluetoothLinkTests : IDisposable, IBLECoreDelegate {
        /// <summary>
        /// Service and Characteristic are shared by every rover that Rover builds and every BLEInfo
        /// that Info builds, so any test's info matches any of its rovers.
        /// </summary>
        static readonly Guid Service = Guid.NewGuid();
        static readonly Guid Characteristic = Guid.NewGuid();
        /// <summary>
        /// One keep-alive write, in the dash-separated hex that Packets produces; every check on
        /// written data compares against it.
        /// </summary>
        const string Packet = "00-00-00-01-00-01-56";

        /// <summary>
        /// Dispose calls LeaveRange on each of these, even on rovers that never entered range. For
        /// those, InRange is unchanged, but the watchers are still told of a removal.
        /// </summary>
        readonly List<Peripheral> rovers = new List<Peripheral>();
        /// <summary>
        /// Delegate calls in arrival order as "start NAME" or "stop NAME". A concurrent queue lets
        /// the delegate enqueue from any thread while the test reads.
        /// </summary>
        readonly ConcurrentQueue<string> told = new ConcurrentQueue<string>();

        public BluetoothLinkTests() {
            Radio.Adapter = AdapterState.On;
            BLEManager.Instance.Start();
            BLEBrowser.Instance.Start();
            // The test fails here if the manager has not reported StateOn within 6 seconds.
            Eventually(() => BLEManager.Instance.State == BLEManager.BLEState.StateOn, 6);
        }

        public void Dispose() {
            rovers.ForEach(rover => rover.LeaveRange());
        }

        void IBLECoreDelegate.BLECoreDidStartBackgroundKeepAlive(BLECore core, BLEInfo info) {
            told.Enqueue("start " + info.Name);
        }

        void IBLECoreDelegate.BLECoreDidStopBackgroundKeppAlive(BLECore core, BLEInfo info) {
            told.Enqueue("stop " + info.Name);
        }

        /// <summary>
        /// With inRange false, the rover exists but is undiscoverable until the test calls
        /// EnterRange, which J6 and J8 use to exercise retries.
        /// </summary>
        Peripheral Rover(string name, bool inRange = true) {
            var rover = new Peripheral(name);
            rover.Services[Service] = new[] { Characteristic };
            rovers.Add(rover);
            if (inRange) {
                rover.EnterRange();
            }
            return rover;
        }

        /// <summary>
        /// ServiceId is the hex of Guid.ToByteArray, whose first three fields are little-endian.
        /// For example, 00112233-4455-6677-8899-aabbccddeeff gives
        /// "33221100554477668899AABBCCDDEEFF". J4 shows that FindService accepts this form and
        /// refuses Guid.ToString.
        /// </summary>
        static BLEInfo Info(string name) {
            return new BLEInfo { Name = name, ServiceId = Convert.ToHexString(Service.ToByteArray()), CharacteristicId = Characteristic.ToString() };
        }

        /// <summary>
        /// Snapshot of the writes in the order they arrived, each value formatted like Packet.
        /// </summary>
        static string[] Packets(Peripheral rover) {
            return rover.Written.Select(write => BitConverter.ToString(write.Value)).ToArray();
        }

        /// <summary>
        /// Polls every 50 ms. The condition is checked before the deadline, so a condition that
        /// turns true on the last poll still passes.
        /// </summary>
        static void Eventually(Func<bool> condition, int seconds) {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition()) {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The callback passed to start must complete the given source. A result that arrives after
        /// the wait has timed out is never seen, because the assertion has already failed.
        /// </summary>
        static T Result<T>(Action<TaskCompletionSource<T>> start, int seconds = 5) {
            var done = new TaskCompletionSource<T>();
            start(done);
            Assert.True(done.Task.Wait(seconds * 1000), "no completion");
            return done.Task.Result;
        }

        /// <summary>
        /// The device name passed to the callback is dropped. DeviceInformation is kept so that
        /// BLEClient and BackgroundKeepAlive can be built from it.
        /// </summary>
        static (BLEPairResult, DeviceInformation) Pair(string name) {
            return Result<(BLEPairResult, DeviceInformation)>(done => BLEBrowser.Instance.PairWithDevice(name, (result, deviceName, deviceInfo) => done.SetResult((result, deviceInfo))));
        }

        /// <summary>
        /// Yields only the error string of the start callback. The seconds parameter is raised by
        /// tests that wait through retries.
        /// </summary>
        static string Start(BLECore core, BLEInfo info, int seconds = 5) {
            return Result<string>(done => core.StartBackgroundKeepAlive(info, (error, newInfo) => done.SetResult(error)), seconds);
        }

        [Fact]
        public void J1_StateFollowsTheRadio_AndKeepAliveNeedsBluetoothOn() {
            Thread.Sleep(200); // lets an earlier report of StateOn pass
            // TryTake blocks until the next reported state or the timeout, so each check sees
            // states in order.
            var states = new BlockingCollection<BLEManager.BLEState>();
            EventHandler<BLEManagerStateChangedEventArgs> handler = (sender, e) => states.Add(e.State);
            BLEManager.Instance.BLEManagerStateChanged += handler;
            try {
                // The stub maps Off to RadioNotAvailable. The manager must report StateOff, and a
                // keep-alive cannot start meanwhile.
                Radio.Adapter = AdapterState.Off;
                Assert.True(states.TryTake(out var state, 2000));
                Assert.Equal(BLEManager.BLEState.StateOff, state);
                Assert.Equal("failed to start background keep alive as bluetooth is not ON", Start(new BLECore(this), Info("Alpha")));

                Radio.Adapter = AdapterState.On; // found by the restart every 5 seconds
                // Allows 2 seconds beyond the 5-second restart.
                Assert.True(states.TryTake(out state, 7000));
                Assert.Equal(BLEManager.BLEState.StateOn, state);

                // The stub reports NotSupported for any state but Off, which the manager surfaces
                // as StateNotSupported.
                Radio.Adapter = AdapterState.None;
                Assert.True(states.TryTake(out state, 2000));
                Assert.Equal(BLEManager.BLEState.StateNotSupported, state);

                Radio.Adapter = AdapterState.On;
                // An explicit Stop and Start reports StateOn within 2 seconds without waiting for
                // the restart, and leaves the manager on for later tests.
                BLEManager.Instance.Stop();
                BLEManager.Instance.Start();
                Assert.True(states.TryTake(out state, 2000));
                Assert.Equal(BLEManager.BLEState.StateOn, state);
            }
            finally {
                // Detached so that later tests' state changes do not reach this test's collection.
                BLEManager.Instance.BLEManagerStateChanged -= handler;
            }
        }

        [Fact]
        public void J2_DiscoveryAddsUpdatesAndRemovesNamedDevices() {
            // A rover in range whose name is empty still leaves Bravo not found.
            Rover("");
            Assert.Equal(BLEPairResult.DeviceNotFound, Pair("Bravo").Item1);

            Peripheral rover = Rover("Bravo");
            (BLEPairResult result, DeviceInformation deviceInfo) = Pair("Bravo");
            Assert.Equal(BLEPairResult.Successful, result);

            var client = new BLEClient(deviceInfo);
            Assert.Equal(BLEClient.BLEConnectResult.Successful, Result<BLEClient.BLEConnectResult>(done => client.Connect(done.SetResult)));
            // After the connect, the IsConnected property on the paired DeviceInformation is
            // expected to turn true within 2 seconds.
            Eventually(() => deviceInfo.Properties.TryGetValue("System.Devices.Aep.IsConnected", out var connected) && (bool)connected, 2);
            client.Disconnect();

            // Once the rover is out of range, a lookup by the same name fails again.
            rover.LeaveRange();
            Assert.Equal(BLEPairResult.DeviceNotFound, Pair("Bravo").Item1);
        }

        [Fact]
        public void J3_PairingAcceptsConfirmOnlyAndRejectsOtherKinds() {
            // A rover that is already paired counts as a success.
            Rover("Charlie").IsPaired = true;
            Peripheral confirm = Rover("Delta");
            Peripheral pin = Rover("Echo");
            pin.PairingKind = DevicePairingKinds.ProvidePin;

            Assert.Equal(BLEPairResult.Successful, Pair("Charlie").Item1);
            // The asked name Delta-7 differs from the rover's name Delta, yet pairing succeeds, so
            // the name match is looser than equality.
            Assert.Equal(BLEPairResult.Successful, Pair("Delta-7").Item1);
            Assert.True(confirm.IsPaired);
            // ProvidePin is refused, and the rover stays unpaired.
            Assert.Equal(BLEPairResult.Failed, Pair("Echo").Item1);
            Assert.False(pin.IsPaired);
            Assert.Equal(BLEPairResult.DeviceNotFound, Pair("Foxtrot").Item1);
        }

        [Fact]
        public void J4_ClientWritesTheKeepAlivePacket() {
            Peripheral rover = Rover("Golf");
            var client = new BLEClient(Pair("Golf").Item2);
            BLEInfo info = Info("Golf");

            Assert.Equal(BLEClient.BLEConnectResult.Successful, Result<BLEClient.BLEConnectResult>(done => client.Connect(done.SetResult)));
            // The service id in Guid string form is not found; only the hex form from Info is.
            Assert.False(Result<bool>(done => client.FindService(Service.ToString(), done.SetResult)));
            Assert.True(Result<bool>(done => client.FindService(info.ServiceId, done.SetResult)));
            Assert.True(Result<bool>(done => client.FindCharacteristic(info.CharacteristicId, done.SetResult)));
            Assert.True(Result<bool>(done => client.WriteCharacteristic(info.CharacteristicId, (success, error) => done.SetResult(success))));
            client.Disconnect();

            // A single write sends exactly one Packet, to Characteristic.
            Assert.Equal(new[] { Packet }, Packets(rover));
            Assert.Equal(Characteristic, rover.Written.Single().Characteristic);
        }

        [Fact]
        public void J5_KeepAliveWritesEveryThreeSecondsUntilStopped() {
            Peripheral rover = Rover("Hotel");
            var keepAlive = new BackgroundKeepAlive(Info("Hotel"), Pair("Hotel").Item2);

            // On success, the start callback reports an empty string, not null.
            Assert.Equal("", Result<string>(done => keepAlive.Start((error, info) => done.SetResult(error))));
            Assert.Equal(BackgroundKeepAlive.KeepAliveState.StateStarted, keepAlive.State);
            // Two writes within 4 seconds means the first comes soon after Start and the second
            // about 3 seconds later.
            Eventually(() => rover.Written.Count == 2, 4);

            // A null callback is accepted, and the state is already StateStopped when Stop
            // returns.
            keepAlive.Stop(null);
            Assert.Equal(BackgroundKeepAlive.KeepAliveState.StateStopped, keepAlive.State);
            Thread.Sleep(3500);
            // After 3.5 seconds there is still no third write.
            Assert.Equal(new[] { Packet, Packet }, Packets(rover));
        }

        [Fact]
        public void J5_WritesFailingAfterTheRoverLeftRange_Reconnect() {
            Peripheral rover = Rover("India");
            var keepAlive = new BackgroundKeepAlive(Info("India"), Pair("India").Item2);
            Result<string>(done => keepAlive.Start((error, info) => done.SetResult(error)));

            // Once the rover is out of range, each write fails.
            rover.LeaveRange();
            // three failed writes, then the reconnect finds no device
            Eventually(() => keepAlive.State == BackgroundKeepAlive.KeepAliveState.StateUnknown, 15);
            // Stops it so that it does not outlive the test.
            keepAlive.Stop(null);
        }

        [Fact]
        public void J6_StartKeepAlivePairsOnceTheRoverIsFound() {
            Peripheral rover = Rover("Juliett", false);
            var core = new BLECore(this);
            // The first attempt finds no rover. The 8-second wait in Start covers the retry.
            Task.Delay(1000).ContinueWith(t => rover.EnterRange()); // found by the retry after 5 seconds

            Assert.True(string.IsNullOrEmpty(Start(core, Info("Juliett"), 8)));
            // Exactly one delegate call, made for the successful start.
            Assert.Equal(new[] { "start Juliett" }, told);
            Eventually(() => rover.Written.Count == 2, 4);
            Assert.Equal(new[] { Packet, Packet }, Packets(rover));
            // Ends the keep-alive before the next test begins.
            core.Terminate();
        }

        [Fact]
        public void J6_GivesUpOnADeviceNeverFound() {
            var core = new BLECore(this);
            // No rover named Kilo ever exists. The 20-second wait lets the retries run out, and
            // the delegate is never told of a start.
            Assert.Equal("failed to pair with device (Kilo) due to retry exhausted", Start(core, Info("Kilo"), 20));
            Assert.Empty(told);
        }

        [Fact]
        public void J6_J7_InvalidInfoIsRefused() {
            var core = new BLECore(this);
            Assert.Equal("failed to start background keep alive due to missing/invalid bluetooth info", Start(core, null));
            // This info lacks a CharacteristicId, so it is refused like the null one.
            Assert.Equal("failed to start background keep alive due to missing/invalid bluetooth info", Start(core, new BLEInfo { Name = "Lima", ServiceId = "00" }));
            Assert.Equal("failed to stop background keep alive due to missing/invalid bluetooth info",
                Result<string>(done => core.StopBackgroundKeepAlive(new BLEInfo(), (error, info) => done.SetResult(error))));
        }

        [Fact]
        public void J7_StopKeepAlive() {
            Peripheral rover = Rover("Mike");
            var core = new BLECore(this);
            Start(core, Info("Mike"));

            BLEInfo info = Info("Mike");
            // The stop callback hands back the very instance it was given, not a copy.
            Assert.Same(info, Result<BLEInfo>(done => core.StopBackgroundKeepAlive(info, (error, stoppedInfo) => done.SetResult(stoppedInfo))));
            Eventually(() => told.Count == 2, 1);
            Assert.Equal(new[] { "start Mike", "stop Mike" }, told);
            Thread.Sleep(3500);
            // Only the write made at start reaches the rover. None follows the stop.
            Assert.Equal(new[] { Packet }, Packets(rover));
        }

        [Fact]
        public void J8_TerminateStopsKeepAlivesAndDropsPairing() {
            Peripheral near = Rover("November");
            Peripheral far = Rover("Oscar", false);
            var core = new BLECore(this);
            Start(core, Info("November"));
            // Oscar is out of range, so this start is still retrying when Terminate runs. Its
            // callback is null.
            core.StartBackgroundKeepAlive(Info("Oscar"), null);
            Thread.Sleep(500);

            core.Terminate();
            far.EnterRange();
            // The wait covers a 5-second retry after Oscar enters range. Oscar receives nothing,
            // and November keeps only its first packet.
            Thread.Sleep(6000);
            Assert.Equal(new[] { Packet }, Packets(near));
            Assert.Empty(far.Written);
        }
    }
}
