// Replacement for Esatto.Win32.Registry (from Esatto.Win32.Common, which no registry serves):
// settings kept under HKEY_CURRENT_USER\Software\<path>; Mono keeps that registry in files.
using Microsoft.Win32;

namespace Esatto.Win32.Registry
{
    public abstract class RegistrySettings
    {
        private readonly string KeyPath;

        protected RegistrySettings(string path)
        {
            this.KeyPath = @"Software\" + path;
        }

        private object Get(string name)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(this.KeyPath))
            {
                return key?.GetValue(name);
            }
        }

        private void Set(string name, object value, RegistryValueKind kind)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(this.KeyPath))
            {
                key.SetValue(name, value, kind);
            }
        }

        protected string GetString(string name, string defaultValue) => (string)Get(name) ?? defaultValue;

        protected void SetString(string name, string value) => Set(name, value, RegistryValueKind.String);

        protected int GetInt(string name, int defaultValue) => (int?)Get(name) ?? defaultValue;

        protected void SetInt(string name, int value) => Set(name, value, RegistryValueKind.DWord);

        protected bool GetBool(string name, bool defaultValue) => GetInt(name, defaultValue ? 1 : 0) != 0;

        protected void SetBool(string name, bool value) => SetInt(name, value ? 1 : 0);

        protected string[] GetMultiString(string name, string[] defaultValue) => (string[])Get(name) ?? defaultValue;

        protected void SetMultiString(string name, string[] value) => Set(name, value, RegistryValueKind.MultiString);
    }
}
