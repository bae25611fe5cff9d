// Stand-in for Windows Forms' SystemInformation.PowerStatus under Mono, which has not implemented it
// for Linux. It is in the namespace of Probes, so Probes binds to it with no change; it reads
// /sys/class/power_supply and answers with Windows Forms' own BatteryChargeStatus and PowerLineStatus.
using System.IO;
using System.Management;
using System.Windows.Forms;

namespace JALLEFEN
{
    public static class SystemInformation
    {
        public static PowerStatus PowerStatus { get { return new PowerStatus(); } }
    }

    public sealed class PowerStatus
    {
        public BatteryChargeStatus BatteryChargeStatus { get; } = BatteryChargeStatus.NoSystemBattery;
        /// <summary>A fraction from 0 to 1; 2.55 (255 %) when unknown, as on Windows.</summary>
        public float BatteryLifePercent { get; } = 2.55f;
        public PowerLineStatus PowerLineStatus { get; } = PowerLineStatus.Unknown;

        internal PowerStatus()
        {
            const string root = "/sys/class/power_supply";
            foreach (string supply in Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0])
            {
                string type = SysFs.Read(Path.Combine(supply, "type"));
                // A battery of a device, such as a wireless mouse, is not the system's.
                if (type == "Battery" && SysFs.Read(Path.Combine(supply, "scope")) != "Device")
                {
                    int capacity = int.Parse(SysFs.Read(Path.Combine(supply, "capacity")));
                    BatteryLifePercent = capacity / 100f;
                    BatteryChargeStatus = (capacity > 66 ? BatteryChargeStatus.High : capacity < 5 ? BatteryChargeStatus.Critical : capacity < 33 ? BatteryChargeStatus.Low : 0)
                        | (SysFs.Read(Path.Combine(supply, "status")) == "Charging" ? BatteryChargeStatus.Charging : 0);
                }
                else if (type == "Mains" && PowerLineStatus != PowerLineStatus.Online) PowerLineStatus = SysFs.Read(Path.Combine(supply, "online")) == "1" ? PowerLineStatus.Online : PowerLineStatus.Offline;
            }
        }
    }
}
