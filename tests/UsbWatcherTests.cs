/*
 * xUnit tests run UsbWatcher against a temporary folder of fake USB devices, which USB_DEVICES_DIR
 * makes System.Management list in place of the system's. Attach writes a device folder with
 * idVendor and idProduct files and Remove deletes it, so detection sees devices come and go. Both
 * events feed one BlockingCollection, and Next takes from it with a timeout, so each test reads
 * states in the order they were raised.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Management;
using Xunit;

namespace USBDetector.Tests
{
    public class UsbWatcherTests : IDisposable
    {
        private readonly string devices = Directory.CreateTempSubdirectory().FullName;
        private readonly UsbWatcher watcher = new UsbWatcher();
        private readonly BlockingCollection<ConnectionState> events = new BlockingCollection<ConnectionState>();

        public UsbWatcherTests()
        {
            Environment.SetEnvironmentVariable("USB_DEVICES_DIR", devices);
            watcher.OnUsbConnected += (sender, e) => events.Add(e.ConnectionState);
            watcher.OnUsbDisconnected += (sender, e) => events.Add(e.ConnectionState);
        }

        public void Dispose()
        {
            watcher.DeactivateDetectionOfNewDevices();
            Directory.Delete(devices, true);
        }

        private void Attach(string name, string vendor = "0525", string product = "a49a")
        {
            Directory.CreateDirectory(Path.Combine(devices, name));
            File.WriteAllText(Path.Combine(devices, name, "idVendor"), vendor);
            File.WriteAllText(Path.Combine(devices, name, "idProduct"), product);
        }

        private void Remove(string name)
        {
            Directory.Delete(Path.Combine(devices, name), true);
        }

        private ConnectionState Next()
        {
            // A timeout fails the assertion instead of blocking the test, and ten seconds leaves
            // room for the polling delay.
            Assert.True(events.TryTake(out ConnectionState state, TimeSpan.FromSeconds(10)));
            return state;
        }

        [Fact]
        public void CheckConnectedDevicesSetsIsConnected()
        {
            Attach("1-2", "046d", "c52b");
            watcher.CheckConnectedDevices();
            // A device with IDs other than Attach's defaults leaves IsConnected false, and one
            // with the defaults turns it true.
            Assert.False(watcher.IsConnected);
            Attach("1-1");
            watcher.CheckConnectedDevices();
            Assert.True(watcher.IsConnected);
        }

        [Fact]
        public void AttachingRaisesOnUsbConnectedForTheDeviceOnly()
        {
            watcher.ActivateDetectionOfNewDevices();
            Attach("1-2", "046d", "c52b");
            Attach("1-1");
            // If attaching 1-2 had also raised an event, the second Next would take a queued
            // connected state instead of disconnected.
            Assert.Equal(ConnectionState.connected, Next());
            Remove("1-1");
            Assert.Equal(ConnectionState.disconnected, Next());
        }

        [Fact]
        public void RemovingRaisesOnUsbDisconnectedForTheDeviceOnly()
        {
            Attach("1-2", "046d", "c52b");
            Attach("1-1");
            watcher.ActivateDetectionOfNewDevices();
            Remove("1-2");
            Remove("1-1");
            // An event for removing 1-2 would likewise be taken first and break the expected
            // order.
            Assert.Equal(ConnectionState.disconnected, Next());
            Attach("1-1");
            Assert.Equal(ConnectionState.connected, Next());
        }

        [Fact]
        public void DeactivationStopsBothWatchers()
        {
            // Deactivating before any activation must not throw.
            watcher.DeactivateDetectionOfNewDevices();
            Attach("1-1");
            watcher.ActivateDetectionOfNewDevices();
            watcher.DeactivateDetectionOfNewDevices();
            Remove("1-1");
            Attach("1-3");
            // Three seconds with no event shows the removal and the attach went unreported.
            Assert.False(events.TryTake(out _, TimeSpan.FromSeconds(3)));
        }

        [Fact]
        public void AMissingDeviceFolderIsAWmiFailure()
        {
            Environment.SetEnvironmentVariable("USB_DEVICES_DIR", Path.Combine(devices, "missing"));
            Assert.Throws<ManagementException>(() => watcher.CheckConnectedDevices());
            var console = new StringWriter();
            Console.SetOut(console);
            watcher.ActivateDetectionOfNewDevices();
            // Activation reports the failed listing on the console instead of throwing.
            Assert.StartsWith("Error ", console.ToString());
        }
    }
}
