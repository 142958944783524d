using System.Reflection;
using Microsoft.Win32;

namespace OLEDProject
{
    /// <summary>
    /// Starts the program with Windows through a value under the current user's Run key. The
    /// value passes one argument, so MainWindow starts minimized to the tray.
    /// </summary>
    class StartupManager
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "OLEDProject";

        public bool Startup
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                    return key?.GetValue(ValueName) != null;
            }
            set
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (value)
                        key.SetValue(ValueName, "\"" + Assembly.GetExecutingAssembly().Location + "\" startup");
                    else
                        key.DeleteValue(ValueName, false);
                }
            }
        }
    }
}
