/*
 * Holds one WIA device's ID and display name; ToString returns the name, so lists show it
 * directly.
 */
namespace RocketScanService
{
    public class WiaDeviceInfo
    {
        public string DeviceId { get; set; }
        public string Name { get; set; }

        public WiaDeviceInfo(string id, string name)
        {
            DeviceId = id;
            Name = name;
        }

        public override string ToString() { return Name; }
    }
}
