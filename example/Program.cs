/*
 * Checks once whether a device is connected, printing the WMI error and exiting if that check
 * fails. It then prints each connection state change until Enter is pressed, and stops detection
 * afterwards.
 */
using System;
using System.Management;
using USBDetector;

namespace Example
{
    public class Program
    {
        public static void Main()
        {
            UsbWatcher watcher = new UsbWatcher();
            try
            {
                watcher.CheckConnectedDevices();
            }
            catch (ManagementException ex)
            {
                Console.WriteLine(ex.Message);
                return;
            }
            Console.WriteLine("IsConnected: {0}", watcher.IsConnected);

            watcher.OnUsbConnected += (sender, e) => Console.WriteLine(e.ConnectionState);
            watcher.OnUsbDisconnected += (sender, e) => Console.WriteLine(e.ConnectionState);
            watcher.ActivateDetectionOfNewDevices();
            // Detection keeps running while this call blocks on input.
            Console.ReadLine();
            watcher.DeactivateDetectionOfNewDevices();
        }
    }
}
