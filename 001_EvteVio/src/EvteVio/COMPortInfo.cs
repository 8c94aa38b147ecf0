using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace EvteVio
{
    /// <summary>
    /// A serial port that Windows lists as a plug-and-play device.
    /// </summary>
    public class COMPortInfo
    {
        public string Name { get; private set; }
        public string Description { get; private set; }
        public string DeviceID { get; private set; }

        /// <summary>
        /// Ports are the plug-and-play entities whose caption ends in the port's name, as in
        /// "USB Serial Device (COM3)".
        /// </summary>
        public static List<COMPortInfo> GetCOMPortsInfo()
        {
            List<COMPortInfo> ports = new List<COMPortInfo>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption, Description, DeviceID FROM Win32_PnPEntity WHERE Caption LIKE '%(COM%'"))
            {
                foreach (ManagementBaseObject entity in searcher.Get())
                {
                    Match port = Regex.Match((string)entity["Caption"], @"\((COM\d+)\)");
                    if (!port.Success) continue;
                    ports.Add(new COMPortInfo
                    {
                        Name = port.Groups[1].Value,
                        Description = (string)entity["Description"],
                        DeviceID = (string)entity["DeviceID"]
                    });
                }
            }
            return ports;
        }
    }
}
