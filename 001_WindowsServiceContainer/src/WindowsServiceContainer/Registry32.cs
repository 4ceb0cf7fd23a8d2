/*
 * Reads and writes registry values in the 32-bit view, whatever the process bitness. The hive is
 * chosen from the key name's prefix, which is then stripped.
 */
using System;
using Microsoft.Win32;

namespace SharedExtensions
{
    public static class Registry32
    {
        public static object GetValue(string keyName, string name, object defaultValue)
        {
            var hive = RegistryHive.LocalMachine;

            // Falls back to LocalMachine when no known prefix is present.
            if (keyName.StartsWith("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase))
                hive = RegistryHive.LocalMachine;

            else if (keyName.StartsWith("HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase))
                hive = RegistryHive.CurrentUser;

            else if (keyName.StartsWith("HKEY_CLASSES_ROOT", StringComparison.OrdinalIgnoreCase))
                hive = RegistryHive.ClassesRoot;

            // Uses the bool ignoreCase Replace extension, so prefixes match in any case.
            keyName = keyName.Replace("HKEY_LOCAL_MACHINE\\", string.Empty, true);
            keyName = keyName.Replace("HKEY_CURRENT_USER\\", string.Empty, true);
            keyName = keyName.Replace("HKEY_CLASSES_ROOT\\", string.Empty, true);

            // A missing key yields null, and GetValue then returns defaultValue.
            var regKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32).OpenSubKey(keyName);

            return regKey?.GetValue(name, defaultValue) ?? defaultValue;
        }

        public static void SetValue(string keyName, string name, object value, RegistryValueKind valueKind)
        {
            var hive = RegistryHive.LocalMachine;

            if (keyName.StartsWith("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase))
                hive = RegistryHive.LocalMachine;

            else if (keyName.StartsWith("HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase))
                hive = RegistryHive.CurrentUser;

            else if (keyName.StartsWith("HKEY_CLASSES_ROOT", StringComparison.OrdinalIgnoreCase))
                hive = RegistryHive.ClassesRoot;

            keyName = keyName.Replace("HKEY_LOCAL_MACHINE\\", string.Empty, true);
            keyName = keyName.Replace("HKEY_CURRENT_USER\\", string.Empty, true);
            keyName = keyName.Replace("HKEY_CLASSES_ROOT\\", string.Empty, true);

            // Creates the key if it is absent and opens it writable.
            var regKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32).CreateSubKey(keyName, true);
            regKey?.SetValue(name, value, valueKind);
        }
    }
}
