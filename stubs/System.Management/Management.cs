// Stand-in for Windows' volume query (System.Management over WMI's Win32_Volume), which Mono
// doesn't implement: one object per volume that System.IO.DriveInfo lists on this machine.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Management {
    public class ManagementException : Exception {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementBaseObject {
        readonly Dictionary<string, object> _properties;
        internal ManagementBaseObject(Dictionary<string, object> properties) { _properties = properties; }

        /// <summary>A property the volume doesn't have throws, as WMI does.</summary>
        public object GetPropertyValue(string propertyName) {
            object value;
            if (!_properties.TryGetValue(propertyName, out value)) throw new ManagementException("Not found");
            return value;
        }
    }

    public class ManagementObject : ManagementBaseObject {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties) { }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject> {
        readonly List<ManagementObject> _items;
        internal ManagementObjectCollection(List<ManagementObject> items) { _items = items; }
        public IEnumerator<ManagementObject> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ManagementObjectSearcher {
        /// <summary>
        /// The query string is ignored: Get lists every drive DriveInfo reports, unlike WMI, which
        /// runs the query it is given.
        /// </summary>
        public ManagementObjectSearcher(string queryString) { }

        [DllImport("libc", SetLastError = true)]
        static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>The file system UUID of the device mounted at root, from /dev/disk/by-uuid.</summary>
        static string Uuid(string root) {
            string device = null;
            foreach (string line in File.ReadAllLines("/proc/mounts")) {
                string[] f = line.Split(' ');
                if (f.Length > 1 && f[1] == root) device = f[0];
            }
            if (device == null || !Directory.Exists("/dev/disk/by-uuid")) return null;
            byte[] buffer = new byte[4096];
            foreach (string link in Directory.GetFiles("/dev/disk/by-uuid")) {
                int n = readlink(link, buffer, buffer.Length);
                if (n > 0 && Path.GetFullPath(Path.Combine("/dev/disk/by-uuid", Encoding.UTF8.GetString(buffer, 0, n))) == device)
                    return Path.GetFileName(link);
            }
            return null;
        }

        public ManagementObjectCollection Get() {
            List<ManagementObject> volumes = new List<ManagementObject>();
            foreach (DriveInfo drive in DriveInfo.GetDrives()) {
                string root = drive.RootDirectory.FullName;
                var properties = new Dictionary<string, object> {
                    { "DriveType", (uint)drive.DriveType },
                    { "DriveLetter", root.TrimEnd('/', '\\') },
                };
                // SerialNumber here is the file system UUID as a string, and only on Unix, while
                // Win32_Volume gives the volume serial as a number; elsewhere the property is
                // absent, so GetPropertyValue throws for it.
                string serial = Environment.OSVersion.Platform == PlatformID.Unix ? Uuid(root) : null;
                if (serial != null) properties["SerialNumber"] = serial;
                volumes.Add(new ManagementObject(properties));
            }
            return new ManagementObjectCollection(volumes);
        }
    }
}
