// Sustituye a System.Management (WMI) de Windows: solo lo que usa EscPort.FindEscPorts.
// Contesta "SELECT ... FROM Win32_PnPEntity WHERE DeviceID LIKE '...'" con la tabla
// dispositivos.txt de la carpeta actual (una línea por dispositivo: DeviceID<TAB>Name).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        internal ManagementObject(string deviceId, string name) { props["DeviceID"] = deviceId; props["Name"] = name; }
        public object this[string propertyName] { get { return props[propertyName]; } }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;
        public ManagementObjectSearcher(string queryString) { query = queryString; }

        public ManagementObjectCollection Get()
        {
            // LIKE de WQL: % cualquier tramo, _ un carácter, sin distinguir mayúsculas.
            Match m = Regex.Match(query, @"WHERE\s+DeviceID\s+LIKE\s+'(.*)'", RegexOptions.IgnoreCase);
            string patron = "^" + Regex.Escape(m.Groups[1].Value).Replace("%", ".*").Replace("_", ".") + "$";
            var res = new List<ManagementObject>();
            if (File.Exists("dispositivos.txt"))
                foreach (string linea in File.ReadAllLines("dispositivos.txt"))
                {
                    string[] c = linea.Split('\t');
                    if (c.Length == 2 && Regex.IsMatch(c[0], patron, RegexOptions.IgnoreCase))
                        res.Add(new ManagementObject(c[0], c[1]));
                }
            return new ManagementObjectCollection(res);
        }

        public void Dispose() { }
    }
}
