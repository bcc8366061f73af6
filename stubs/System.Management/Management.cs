// Стенд WMI для Mono, где System.Management не умеет выполнять запросы.
// Знает только то, что зовет WmiUtils: серийный номер из Win32_BIOS. Его роль здесь играет
// серийный номер машины из DMI, а где его нет — /etc/machine-id. На прочие запросы — пустой ответ.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly string[] SerialFiles = { "/sys/class/dmi/id/product_serial", "/etc/machine-id" };

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var objects = new List<ManagementObject>();
            if (_query.IndexOf("Win32_BIOS", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var bios = new ManagementObject();
                bios.Properties["SerialNumber"] = MachineSerial();
                objects.Add(bios);
            }
            return new ManagementObjectCollection(objects);
        }

        private static string MachineSerial()
        {
            foreach (string file in SerialFiles)
            {
                string serial = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
                if (serial.Length > 0) return serial;
            }
            return "";
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count
        {
            get { return _objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A property name not in the object gives null in this stub, whereas System.Management
        /// throws a ManagementException for it.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                return Properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }
}
