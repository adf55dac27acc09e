// A stand-in for WMI, which these machines lack: it serves Win32_PnPEntity from Linux's USB device
// list, /sys/bus/usb/devices, or the folder that USB_DEVICES_DIR names.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    /// <summary>
    /// A device, of one property DeviceID, or an event, of one property TargetInstance.
    /// </summary>
    public class ManagementBaseObject
    {
        private readonly string name;
        private readonly object value;

        internal ManagementBaseObject(string name, object value)
        {
            this.name = name;
            this.value = value;
        }

        public PropertyData[] Properties => new[] { new PropertyData(value) };

        public object GetPropertyValue(string propertyName)
        {
            if (propertyName != name)
                throw new ManagementException("Not found: " + propertyName);
            return value;
        }

        /// <summary>
        /// Lists the devices by DeviceID: the entries of the folder that hold idVendor and idProduct.
        /// </summary>
        internal static Dictionary<string, ManagementBaseObject> List(string className)
        {
            if (className != "Win32_PnPEntity")
                throw new ManagementException("Invalid class: " + className);

            var instances = new Dictionary<string, ManagementBaseObject>();
            try
            {
                foreach (string entry in Directory.GetFileSystemEntries(Environment.GetEnvironmentVariable("USB_DEVICES_DIR") ?? "/sys/bus/usb/devices"))
                {
                    string[] ids = { Path.Combine(entry, "idVendor"), Path.Combine(entry, "idProduct") };
                    if (!ids.All(File.Exists))
                        continue;

                    ids = ids.Select(file => File.ReadAllText(file).Trim().ToUpperInvariant()).ToArray();
                    string deviceId = $@"USB\VID_{ids[0]}&PID_{ids[1]}\{Path.GetFileName(entry)}";
                    instances[deviceId] = new ManagementBaseObject("DeviceID", deviceId);
                }
            }
            catch (SystemException e)
            {
                throw new ManagementException(e.Message, e);
            }
            return instances;
        }
    }

    public class ManagementObjectCollection : IDisposable
    {
        /// <summary>
        /// In this stub Count is fixed when Get runs, while in System.Management reading Count
        /// enumerates the query results.
        /// </summary>
        internal ManagementObjectCollection(int count)
        {
            Count = count;
        }

        public int Count { get; private set; }

        public void Dispose() { }
    }

    public class ObjectQuery
    {
        internal readonly string QueryString;

        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ObjectQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// Evaluates SELECT * FROM class [WHERE property LIKE 'pattern'], % any text, _ any character.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match m = Regex.Match(query.QueryString, @"^SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s+LIKE\s+'([^']*)')?$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ManagementException("Invalid query: " + query.QueryString);

            var like = new Regex("^" + Regex.Escape(m.Groups[3].Value).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase);
            return new ManagementObjectCollection(ManagementBaseObject.List(m.Groups[1].Value).Values
                .Count(o => !m.Groups[2].Success || like.IsMatch(o.GetPropertyValue(m.Groups[2].Value).ToString())));
        }

        public void Dispose() { }
    }

    public class ConnectionOptions
    {
        /// <summary>
        /// Nothing reads this flag in this stub, while in System.Management it enables privileges
        /// on the WMI connection.
        /// </summary>
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        /// <summary>
        /// The path is ignored in this stub, unlike System.Management, where it names the WMI
        /// namespace the scope connects to.
        /// </summary>
        public ManagementScope(string path) { }

        public ConnectionOptions Options { get; private set; } = new ConnectionOptions();
    }

    public class WqlEventQuery
    {
        public string EventClassName { get; set; }

        public string Condition { get; set; }

        public TimeSpan WithinInterval { get; set; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private readonly WqlEventQuery query;
        private CancellationTokenSource stopping;

        /// <summary>
        /// The scope is ignored in this stub, while System.Management subscribes to events through
        /// it.
        /// </summary>
        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            this.query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        /// <summary>
        /// Lists the instances every WithinInterval, raising EventArrived for each that came or went.
        /// </summary>
        public void Start()
        {
            // This stub takes only the class after ISA from Condition, whereas WMI evaluates the
            // whole WQL condition.
            string className = Regex.Match(query.Condition, @"ISA\s+'(\w+)'", RegexOptions.IgnoreCase).Groups[1].Value;
            bool creation = query.EventClassName == "__InstanceCreationEvent";
            var known = ManagementBaseObject.List(className);
            var stop = stopping = new CancellationTokenSource();
            new Thread(() =>
            {
                while (!stop.Token.WaitHandle.WaitOne(query.WithinInterval))
                {
                    Dictionary<string, ManagementBaseObject> now;
                    try
                    {
                        now = ManagementBaseObject.List(className);
                    }
                    catch (ManagementException)
                    {
                        continue;
                    }

                    var newer = creation ? now : known;
                    foreach (string deviceId in newer.Keys.Except((creation ? known : now).Keys))
                        EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject("TargetInstance", newer[deviceId])));
                    known = now;
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            stopping?.Cancel();
        }
    }
}
