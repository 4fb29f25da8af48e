// Stand-in for the ASCOM Platform's Profile: the store of registered drivers and their settings.
// It keeps them in the current user's registry (Mono's own registry off Windows), under
// Software\ASCOM\<DeviceType> Drivers\<driver id>.
using System;
using Microsoft.Win32;

namespace ASCOM.Utilities
{
    public class Profile : IDisposable
    {
        public string DeviceType = "";

        private string KeyPath(string DriverId, string SubKey)
        {
            string path = @"Software\ASCOM\" + DeviceType + @" Drivers\" + DriverId;
            return SubKey == "" ? path : path + @"\" + SubKey;
        }

        private RegistryKey OpenDriverKey(string DriverId, string SubKey, bool Create)
        {
            string path = KeyPath(DriverId, SubKey);
            return Create ? Registry.CurrentUser.CreateSubKey(path) : Registry.CurrentUser.OpenSubKey(path);
        }

        /// <summary>
        /// The stored value, or "" when the driver, the sub key or the value is absent.
        /// </summary>
        public string GetValue(string DriverId, string Name, string SubKey)
        {
            using (RegistryKey key = OpenDriverKey(DriverId, SubKey, false))
            {
                object value = key == null ? null : key.GetValue(Name);
                return value == null ? "" : value.ToString();
            }
        }

        public void WriteValue(string DriverId, string Name, string Value, string SubKey)
        {
            using (RegistryKey key = OpenDriverKey(DriverId, SubKey, true))
            {
                key.SetValue(Name, Value);
            }
        }

        /// <summary>
        /// Enters the driver, its description as the key's default value.
        /// </summary>
        public void Register(string DriverId, string Description)
        {
            WriteValue(DriverId, "", Description, "");
        }

        /// <summary>
        /// Removes the driver with all its settings.
        /// </summary>
        public void Unregister(string DriverId)
        {
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath(DriverId, ""), false);
        }

        public void Dispose()
        {
        }
    }
}
