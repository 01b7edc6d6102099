/*
 * Opens HKEY_LOCAL_MACHINE in the registry view that matches the OS bitness, then reads values or
 * creates keys and writes string values below it. The key-returning methods hand back an open key
 * the caller must dispose. GetRegistryValue and SetRegistryValue do this with using blocks.
 */
using Microsoft.Win32;
using System;
namespace jaltanex
{
    public class RegistryHelpers
    {

        #region "Registry Get"

        public static RegistryKey GetRegistryKey()
        {
            return GetRegistryKey(null);
        }

        public static RegistryKey GetRegistryKey(string keyPath)
        {
            // On a 64-bit OS the 64-bit view is opened explicitly, so even a 32-bit process sees
            // the native keys rather than the WOW6432Node copies.
            RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

            // A null or empty path returns the hive root itself; otherwise the root is closed once
            // the subkey is open.
            if (!string.IsNullOrEmpty(keyPath))
            {
                using (localMachineKey)
                {
                    // OpenSubKey returns null for a path that does not exist, and it opens the key
                    // read-only.
                    return localMachineKey.OpenSubKey(keyPath);
                }
            }
            else
                return localMachineKey;
        }

        public static object GetRegistryValue(string keyPath, string keyName)
        {
            // A missing key reads as a missing value, null.
            using (RegistryKey key = GetRegistryKey(keyPath))
            {
                return key?.GetValue(keyName);
            }

        }

        #endregion

        #region "Registry Set"

        /// <summary>
        /// With a null or empty path the open hive root itself is returned.
        /// </summary>
        public static RegistryKey SetRegistryKey(string keyPath)
        {
            RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

            if (!string.IsNullOrEmpty(keyPath))
            {
                using (localMachineKey)
                {
                    // CreateSubKey opens the path if it exists or creates it, and needs write
                    // access to HKLM.
                    return localMachineKey.CreateSubKey(keyPath);
                }
            }

            return localMachineKey;
        }

        public static void SetRegistryValue(string keyPath, string keyName, string value)
        {
            using (RegistryKey key = SetRegistryKey(keyPath))
            {
                // A string argument is stored as a REG_SZ value, replacing any existing value of
                // that name.
                key.SetValue(keyName, value);
            }


        }

        #endregion


    }
}
