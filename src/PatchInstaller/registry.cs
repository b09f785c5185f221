using Microsoft.Win32;

namespace PatchInstaller
{
    /// <summary>
    /// Opens registry keys in an explicit registry view, so a 32-bit process can read 64-bit keys
    /// and the other way round.
    /// </summary>
    class registry
    {
        public enum RegWow64Options
        {
            KEY_WOW64_64KEY = 0x0100,
            KEY_WOW64_32KEY = 0x0200
        }

        /// <summary>
        /// Opens path under the hive of parentKey in the given view; null when the key is missing.
        /// </summary>
        public static RegistryKey _openSubKey(RegistryKey parentKey, string path, bool writable, RegWow64Options view)
        {
            RegistryHive hive = parentKey.Name == Registry.CurrentUser.Name ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
            RegistryView registryView = view == RegWow64Options.KEY_WOW64_64KEY ? RegistryView.Registry64 : RegistryView.Registry32;
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, registryView))
            {
                return baseKey.OpenSubKey(path, writable);
            }
        }
    }
}
