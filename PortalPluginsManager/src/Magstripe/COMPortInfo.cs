using System.Collections.Generic;
using System.Management;

namespace PortalPluginsManager.Magstripe
{
    /// <summary>
    /// One serial port of this machine as WMI lists it: its name (COM3) and the description of
    /// the device behind it.
    /// </summary>
    public class COMPortInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }

        public static List<COMPortInfo> GetCOMPortsInfo()
        {
            List<COMPortInfo> ports = new List<COMPortInfo>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT DeviceID, Description FROM Win32_SerialPort"))
            {
                foreach (ManagementObject port in searcher.Get())
                    ports.Add(new COMPortInfo { Name = (string)port["DeviceID"], Description = (string)port["Description"] });
            }
            return ports;
        }
    }
}
