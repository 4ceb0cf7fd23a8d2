using System;
using Gurock.SmartInspect;
using Microsoft.Win32;

namespace SharedExtensions
{
    public enum LockType
    {
        Reader,
        Writer,
        UpgradableReader
    }

    public static class Registry64
    {
        /// <summary>
        /// Resolves the hive from the path's prefix, strips that prefix, and reads through the
        /// 64-bit registry view so a 32-bit process is not redirected to the 32-bit view.
        /// </summary>
        public static object GetValue(string keyName, string name, object defaultValue)
        {
            // A path with no recognised prefix falls back to HKEY_LOCAL_MACHINE, so "SOFTWARE\App"
            // reads from that hive.
            RegistryHive registryHive = RegistryHive.LocalMachine;
            
            if (keyName.StartsWith(@"HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase))
                registryHive = RegistryHive.LocalMachine;
            else if (keyName.StartsWith(@"HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase))
                registryHive = RegistryHive.CurrentUser;
            else if (keyName.StartsWith(@"HKEY_CLASSES_ROOT", StringComparison.OrdinalIgnoreCase))
                registryHive = RegistryHive.ClassesRoot;

            // Removes the hive prefix with its trailing backslash, so
            // "HKEY_CURRENT_USER\Software\App" becomes "Software\App" under CurrentUser.
            keyName = keyName.Replace(@"HKEY_LOCAL_MACHINE\", string.Empty, true);
            keyName = keyName.Replace(@"HKEY_CURRENT_USER\", string.Empty, true);
            keyName = keyName.Replace(@"HKEY_CLASSES_ROOT\", string.Empty, true);

            RegistryKey registryKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64).OpenSubKey(keyName);

            // OpenSubKey returns null for a missing key, and the fallback then returns
            // defaultValue.
            return registryKey?.GetValue(name, defaultValue) ?? defaultValue;
        }

        /// <summary>
        /// Uses the same prefix-to-hive mapping as GetValue but opens the key for writing, creating
        /// it if it does not exist.
        /// </summary>
        public static void SetValue(string keyName, string name, object value, RegistryValueKind valueKind)
        {
            RegistryHive registryHive = RegistryHive.LocalMachine;
            
            if (keyName.StartsWith(@"HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase))
                registryHive = RegistryHive.LocalMachine;
            else if (keyName.StartsWith(@"HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase))
                registryHive = RegistryHive.CurrentUser;
            else if (keyName.StartsWith(@"HKEY_CLASSES_ROOT", StringComparison.OrdinalIgnoreCase))
                registryHive = RegistryHive.ClassesRoot;

            keyName = keyName.Replace(@"HKEY_LOCAL_MACHINE\", string.Empty, true);
            keyName = keyName.Replace(@"HKEY_CURRENT_USER\", string.Empty, true);
            keyName = keyName.Replace(@"HKEY_CLASSES_ROOT\", string.Empty, true);

            RegistryKey registryKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64).CreateSubKey(keyName, true);
            // Logs the key before the write so a failed write can be matched to the key it
            // targeted.
            SiAuto.Main.LogObject(keyName, registryKey);
            // If no key object was returned, the write is silently skipped.
            registryKey?.SetValue(name, value, valueKind);
        }
    }
}
