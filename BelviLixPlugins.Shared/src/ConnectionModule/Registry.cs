using System;

namespace BelviLix.Plugins.ConnectionModule
{
    /// <summary>
    /// Reads the settings the dimensioning programs keep under HKEY_LOCAL_MACHINE.
    /// </summary>
    public static class Registry
    {
        /// <summary>
        /// Reads a string value from HKEY_LOCAL_MACHINE\keyPath. The 64-bit view is tried first,
        /// then the 32-bit one, where 32-bit installers write. When the key or the value is
        /// missing, value is left as it was and false is returned.
        /// </summary>
        public static bool ReadString(string keyPath, string valueName, ref string value)
        {
            if (String.IsNullOrEmpty(keyPath))
            {
                return false;
            }

            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            {
                try
                {
                    using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
                    using (var key = baseKey.OpenSubKey(keyPath))
                    {
                        if (key == null)
                        {
                            continue;
                        }

                        var stored = key.GetValue(valueName) as string;
                        if (stored != null)
                        {
                            value = stored;
                            return true;
                        }
                    }
                }
                catch (Exception)
                {
                    // No access or no registry: try the next view, then give up.
                }
            }

            return false;
        }
    }
}
