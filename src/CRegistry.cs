using Microsoft.Win32;

namespace WelreLix
{
    /// <summary>
    /// Keys and values under HKEY_CURRENT_USER\Software\PELRAVEL_LED_Updater. The subkey "" is that key itself.
    /// </summary>
    public static class CRegistry
    {
        private const string Root_Key = @"Software\PELRAVEL_LED_Updater";

        private static string Full_Key(string subKey)
        {
            return subKey == "" ? Root_Key : Root_Key + @"\" + subKey;
        }

        public static bool IsKeyExist(string subKey)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(Full_Key(subKey)))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Deletes the key with all its values and subkeys.
        /// </summary>
        public static void DeleteAllKey(string subKey)
        {
            Registry.CurrentUser.DeleteSubKeyTree(Full_Key(subKey), false);
        }

        /// <summary>
        /// Creates the key when it is missing. A value of kind String is stored as its text, so a bool
        /// becomes "True" or "False".
        /// </summary>
        public static void SetKeyValue(string subKey, string name, object value, RegistryValueKind kind)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Full_Key(subKey)))
            {
                key.SetValue(name, kind == RegistryValueKind.String ? value.ToString() : value, kind);
            }
        }
    }
}
