// Stand-in for the InControl input library (not the library itself): the devices that are
// plugged in, which the host attaches and detaches.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace InControl
{
    public class InputDevice
    {
        public string Name { get; }
        public int SortOrder { get; set; }
        public InputDevice(string name) { Name = name; }
    }

    public static class InputManager
    {
        private static readonly List<InputDevice> devices = new List<InputDevice>();
        public static bool IsSetup = true;
        public static ReadOnlyCollection<InputDevice> Devices { get { return devices.AsReadOnly(); } }
        public static void AttachDevice(InputDevice device) { devices.Add(device); }
        public static void DetachDevice(InputDevice device) { devices.Remove(device); }
    }
}
