/*
 * Reports whether a USB device with a fixed hardware ID is present, using Windows Management
 * Instrumentation (WMI). CheckConnectedDevices runs a one-off query and stores the answer in
 * IsConnected. ActivateDetectionOfNewDevices starts two watchers for Plug and Play devices being
 * added or removed. Their handlers keep only events whose DeviceID contains DEVICE_ID and raise
 * OnUsbConnected or OnUsbDisconnected. The handlers do not update IsConnected, so it changes only
 * when CheckConnectedDevices runs again.
 */
using System;
using System.Management;

namespace USBDetector
{

    public enum ConnectionState
    {
        connected = 1,
        disconnected = 2
    }

    public class UsbWatcher
    {
        /// <summary>
        /// Matched as a substring of DeviceID in both event handlers; the query in
        /// CheckConnectedDevices repeats the same text inline, so both must change together.
        /// </summary>
        private const string DEVICE_ID = "VID_0525&PID_A49A";

        public class UsbDetectionEventArgs : EventArgs
        {
            public UsbDetectionEventArgs(ConnectionState connectionState)
            {
                ConnectionState = connectionState;
                // Derived from the state: true only for connected, false for disconnected.
                IsConnected = connectionState == ConnectionState.connected;
            }

            public ConnectionState ConnectionState { get; private set; }

            public bool IsConnected { get; private set; }
        }

        public delegate void UsbDeviceEventHandler(object sender, UsbDetectionEventArgs e);
        public event UsbDeviceEventHandler OnUsbConnected;
        public event UsbDeviceEventHandler OnUsbDisconnected;

        /// <summary>
        /// Contains the active connection state of the given usb device.
        /// </summary>
        public bool IsConnected { get; set; } = false;

        /// <summary>
        /// Assigned only by ActivateDetectionOfNewDevices; it stays null until then.
        /// </summary>
        private ManagementEventWatcher deviceConnectedWatcher = null;
        private ManagementEventWatcher deviceDisconnectedWatcher = null;

        public UsbWatcher() { }

        public void CheckConnectedDevices()
        {
            try
            {
                // The % wildcards make LIKE match any DeviceID that contains the ID text. A device
                // listed as two entities gives a count of 2, which still sets IsConnected to true.
                string wmiQuery = "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_0525&PID_A49A%'";
                ObjectQuery objectQuery = new ObjectQuery(wmiQuery);
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(objectQuery);
                using ManagementObjectCollection collection = searcher.Get();
                IsConnected = collection.Count > 0;
            }
            catch (ManagementException ex)
            {
                // A WMI failure propagates to the caller, and IsConnected keeps its previous
                // value.
                throw ex;
            }
        }

        private void UsbConnected()
        {
            UsbDetectionEventArgs e = new UsbDetectionEventArgs(ConnectionState.connected);
            // With no subscribers the null-conditional call does nothing.
            OnUsbConnected?.Invoke(this, e);
        }

        private void UsbDisconnected()
        {
            UsbDetectionEventArgs e = new UsbDetectionEventArgs(ConnectionState.disconnected);
            OnUsbDisconnected?.Invoke(this, e);
        }

        public void ActivateDetectionOfNewDevices()
        {
            var scope = new ManagementScope(@"root\CIMV2");
            scope.Options.EnablePrivileges = true;

            try
            {
                var connectedQuery = new WqlEventQuery();
                connectedQuery.EventClassName = "__InstanceCreationEvent";
                connectedQuery.Condition = @"TargetInstance ISA 'Win32_PnPEntity'";
                // WMI polls for changes at this interval, so an event can arrive up to about one
                // second after the device is plugged in or removed.
                connectedQuery.WithinInterval = new TimeSpan(0, 0, 1);
                deviceConnectedWatcher = new ManagementEventWatcher(scope, connectedQuery);
                deviceConnectedWatcher.EventArrived += new EventArrivedEventHandler(deviceConnectedWatcher_EventArrived);
                deviceConnectedWatcher.Start();

                var disconnectedQuery = new WqlEventQuery();
                disconnectedQuery.EventClassName = "__InstanceDeletionEvent";
                disconnectedQuery.Condition = @"TargetInstance ISA 'Win32_PnPEntity'";
                disconnectedQuery.WithinInterval = new TimeSpan(0, 0, 1);
                deviceDisconnectedWatcher = new ManagementEventWatcher(scope, disconnectedQuery);
                deviceDisconnectedWatcher.EventArrived += new EventArrivedEventHandler(deviceDisconnectedWatcher_EventArrived);
                deviceDisconnectedWatcher.Start();
            }
            catch (Exception e)
            {
                // Startup errors are only written to the console, and a watcher already running is
                // stopped.
                Console.WriteLine("Error {0}, at {1}", e.Message, e.StackTrace);
                DeactivateDetectionOfNewDevices();
            }
        }

        private void deviceDisconnectedWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                var deviceName = string.Empty;

                // The event's embedded object, the affected Win32_PnPEntity, supplies the
                // DeviceID. If more than one property holds an object, the last one wins.
                foreach (PropertyData pd in e.NewEvent.Properties)
                {
                    var o = pd.Value as ManagementBaseObject;

                    if (o != null)
                        deviceName = o.GetPropertyValue("DeviceID").ToString();
                }

                // If no embedded object was found, deviceName stays empty, Contains returns false,
                // and no event is raised.
                if (deviceName.Contains(DEVICE_ID))
                {
                    UsbDisconnected();
                }
            }
            catch (Exception)
            {
                return;
            }
        }

        private void deviceConnectedWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                var deviceName = string.Empty;

                foreach (PropertyData pd in e.NewEvent.Properties)
                {
                    var o = pd.Value as ManagementBaseObject;

                    if (o != null)
                        deviceName = o.GetPropertyValue("DeviceID").ToString();
                }

                // Uses the same filter as the removal handler, so only the device with DEVICE_ID
                // raises OnUsbConnected.
                if (deviceName.Contains(DEVICE_ID))
                {
                    UsbConnected();
                }
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Stops any watcher that was created and skips a null one. The fields keep their
        /// references after Stop.
        /// </summary>
        public void DeactivateDetectionOfNewDevices()
        {
            if (deviceConnectedWatcher != null)
                deviceConnectedWatcher.Stop();

            if (deviceDisconnectedWatcher != null)
                deviceDisconnectedWatcher.Stop();
        }
    }
}
