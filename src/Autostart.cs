/*
 * Adds or removes a per-user Run registry value holding the quoted executable path, so Windows
 * launches the client at logon; removal is skipped when the value is absent.
 */
using Microsoft.Win32;

namespace WebProxy.Client
{
    public static class Autostart
    {
        const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Name = "WebProxy";

        public static void Set(bool enabled)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(Key, true) ?? Registry.CurrentUser.CreateSubKey(Key))
            {
                if (enabled)
                    k.SetValue(Name, "\"" + System.Windows.Forms.Application.ExecutablePath + "\"");
                else if (k.GetValue(Name) != null)
                    k.DeleteValue(Name);
            }
        }
    }
}
