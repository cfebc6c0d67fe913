// Stand-in for System.Management (WMI), which Mono leaves unimplemented. Only the class and
// members that NetworkInterfaces uses: Win32_NetworkAdapterConfiguration has one instance per
// adapter of this machine (Description, IPEnabled when it has an IPv4 address); EnableStatic,
// EnableDHCP and SetDNSServerSearchOrder answer returnValue 0 and change no adapter here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            // A name that was never set throws KeyNotFoundException here. System.Management throws
            // a ManagementException for a property the object does not have.
            get { return properties[propertyName]; }
            set { properties[propertyName] = value; }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private static readonly string[] methods = { "EnableStatic", "EnableDHCP", "SetDNSServerSearchOrder" };

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            checkMethod(methodName);
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            checkMethod(methodName);
            ManagementBaseObject result = new ManagementBaseObject();
            result["returnValue"] = 0u;
            return result;
        }

        private static void checkMethod(string methodName)
        {
            if (!methods.Contains(methodName))
            {
                throw new ManagementException("Method not found: " + methodName);
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementClass
    {
        private readonly string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            if (path != "Win32_NetworkAdapterConfiguration")
            {
                throw new ManagementException("Not found: " + path);
            }
            List<ManagementObject> adapters = new List<ManagementObject>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                ManagementObject o = new ManagementObject();
                o["Description"] = adapter.Description;
                o["IPEnabled"] = adapter.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                adapters.Add(o);
            }
            return new ManagementObjectCollection(adapters);
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }
}
