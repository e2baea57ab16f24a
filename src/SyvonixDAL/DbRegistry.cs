#region usings

using Microsoft.Win32;

#endregion

namespace SyvonixDAL
{
    /// <summary>
    /// Reads and writes values under HKEY_LOCAL_MACHINE.
    /// </summary>
    public static class DbRegistry
    {
        /// <summary>
        /// The value as text, or an empty string when the key or the value is absent.
        /// </summary>
        public static string ReadKey(string subKey, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
            {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? string.Empty : value.ToString();
            }
        }

        /// <summary>
        /// Writes the value, creating the key when it is absent.
        /// </summary>
        public static void WriteKey(string subKey, string name, object value, RegistryValueKind kind)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subKey))
            {
                key.SetValue(name, value, kind);
            }
        }
    }
}
