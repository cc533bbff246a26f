// Stand-in for WMI (System.Management), for running Modem Doctor USB under Mono on Linux,
// whose own System.Management throws NotImplementedException. It has only the members the
// program calls, and answers only Win32_NetworkAdapterConfiguration, for this machine's (or
// this network namespace's) non-loopback interfaces: Description (the interface's alias,
// else its name), IPAddress, DefaultIPGateway (the default route through the interface) and
// DHCPServer (null: addresses here are static). Found before Mono's own through MONO_PATH.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            // An unknown property name throws KeyNotFoundException from the dictionary here, where
            // WMI throws ManagementException.
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : IEnumerable
    {
        internal List<ManagementObject> objects = new List<ManagementObject>();

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private List<ManagementObject> objects;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> objects)
            {
                this.objects = objects;
            }

            public ManagementBaseObject Current
            {
                get { return objects[index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return ++index < objects.Count;
            }

            public void Reset()
            {
                index = -1;
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementObjectSearcher
    {
        private string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Only the FROM clause is checked; a WHERE condition or property list is ignored, so
            // every non-loopback interface is returned, unlike WMI, which filters by the
            // condition.
            if (query.IndexOf("FROM Win32_NetworkAdapterConfiguration", StringComparison.OrdinalIgnoreCase) < 0)
                throw new NotSupportedException("This stand-in answers only Win32_NetworkAdapterConfiguration: " + query);
            ManagementObjectCollection collection = new ManagementObjectCollection();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                ManagementObject obj = new ManagementObject();
                string alias = ReadLine("/sys/class/net/" + adapter.Name + "/ifalias");
                List<string> addresses = new List<string>();
                // Only IPv4 addresses are kept, while WMI's IPAddress also lists IPv6 addresses.
                foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses)
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                        addresses.Add(address.Address.ToString());
                string gateway = DefaultGateway(adapter.Name);
                obj.properties["Description"] = alias != "" ? alias : adapter.Name;
                obj.properties["IPAddress"] = addresses.Count > 0 ? addresses.ToArray() : null;
                obj.properties["DefaultIPGateway"] = gateway != null ? new string[] { gateway } : null;
                obj.properties["DHCPServer"] = null;
                collection.objects.Add(obj);
            }
            return collection;
        }

        private static string ReadLine(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }

        // /proc/net/route: Iface, Destination, Gateway, ... in hex, little-endian.
        private static string DefaultGateway(string name)
        {
            foreach (string line in File.ReadAllLines("/proc/net/route"))
            {
                string[] fields = line.Split(new char[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 2 && fields[0] == name && fields[1] == "00000000")
                    return new IPAddress(BitConverter.GetBytes(Convert.ToUInt32(fields[2], 16))).ToString();
            }
            return null;
        }
    }
}
