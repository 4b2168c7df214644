// Stand-in for the framework's System.Management (WMI), which Mono only stubs: it answers the
// WQL queries of FindDevicesForm from a plain-text list of the attached disks, in the file that
// the environment variable WMI_DISKS names. Each line is one disk:
//   model|PNP device ID|interface type|file system|folder that stands for its drive
// With the variable unset there are no disks.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Runs a WQL query against the listed disks: SELECT * from a class WHERE a property equals
    /// a value, or ASSOCIATORS OF an object by its DeviceID.
    /// </summary>
    public class ManagementObjectSearcher
    {
        private string sQuery;

        public ManagementObjectSearcher(string queryString)
        {
            sQuery = queryString;
        }

        public ManagementObjectCollection Get()
        {
            List<ManagementObject> Found = new List<ManagementObject>();
            Match Select = Regex.Match(sQuery, @"^SELECT \* from (\w+) WHERE (\w+)\s*=\s*'([^']*)'$", RegexOptions.IgnoreCase);
            Match Associators = Regex.Match(sQuery, @"^ASSOCIATORS OF \{(\w+)\.DeviceID='([^']*)'\} WHERE AssocClass = (\w+)$", RegexOptions.IgnoreCase);
            foreach (ManagementObject[] Disk in ListedDisks())
            {
                for (int i = 0; i < Disk.Length; i++)
                {
                    if (Select.Success && Disk[i].ClassName == Select.Groups[1].Value &&
                        string.Equals((string)Disk[i][Select.Groups[2].Value], Select.Groups[3].Value, StringComparison.OrdinalIgnoreCase))
                    {
                        Found.Add(Disk[i]);
                    }
                    // Each disk's drive, partition and logical disk are associated in that order.
                    if (Associators.Success && i + 1 < Disk.Length && Disk[i].ClassName == Associators.Groups[1].Value &&
                        (string)Disk[i]["DeviceID"] == Associators.Groups[2].Value)
                    {
                        Found.Add(Disk[i + 1]);
                    }
                }
            }
            return new ManagementObjectCollection(Found);
        }

        /// <summary>
        /// Each listed disk as its Win32_DiskDrive, Win32_DiskPartition and Win32_LogicalDisk.
        /// </summary>
        private static IEnumerable<ManagementObject[]> ListedDisks()
        {
            string sList = Environment.GetEnvironmentVariable("WMI_DISKS");
            if (string.IsNullOrEmpty(sList))
            {
                yield break;
            }
            int nDisk = 0;
            foreach (string sLine in File.ReadAllLines(sList))
            {
                string[] sFields = sLine.Split('|');
                if (sFields.Length < 5)
                {
                    continue;
                }
                ManagementObject Drive = new ManagementObject("Win32_DiskDrive");
                Drive["DeviceID"] = "\\\\.\\PHYSICALDRIVE" + nDisk;
                Drive["Model"] = sFields[0];
                Drive["PNPDeviceID"] = sFields[1];
                Drive["InterfaceType"] = sFields[2];
                ManagementObject Partition = new ManagementObject("Win32_DiskPartition");
                Partition["DeviceID"] = "Disk #" + nDisk + ", Partition #0";
                ManagementObject LogicalDisk = new ManagementObject("Win32_LogicalDisk");
                LogicalDisk["DeviceID"] = sFields[4];
                LogicalDisk["Name"] = sFields[4];
                LogicalDisk["FileSystem"] = sFields[3];
                nDisk++;
                yield return new ManagementObject[] { Drive, Partition, LogicalDisk };
            }
        }
    }

    /// <summary>
    /// The objects a query found.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private List<ManagementObject> Objects;

        internal ManagementObjectCollection(List<ManagementObject> Found)
        {
            Objects = Found;
        }

        public int Count
        {
            get { return Objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return Objects.GetEnumerator();
        }
    }

    /// <summary>
    /// One WMI object: its class and its properties by name.
    /// </summary>
    public class ManagementObject
    {
        private Dictionary<string, object> Properties = new Dictionary<string, object>();

        internal ManagementObject(string sClassName)
        {
            ClassName = sClassName;
        }

        internal string ClassName { get; private set; }

        public object this[string propertyName]
        {
            get
            {
                object Value;
                Properties.TryGetValue(propertyName, out Value);
                return Value;
            }
            internal set
            {
                Properties[propertyName] = value;
            }
        }
    }
}
