using Microsoft.Win32;
using NorviZo.Core;

namespace NorviZo.Client
{
    /// <summary>Starts the client with Windows for the current user, through the Run key.</summary>
    public static class StartupHelper
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static void Apply(bool enable, string exePath)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (enable) key.SetValue(AppPaths.ProductPathName, "\"" + exePath + "\"");
                else key.DeleteValue(AppPaths.ProductPathName, false);
            }
        }
    }
}
