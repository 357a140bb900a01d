/*
 * Maintains a per-user Windows Run registry value that starts this executable at logon, and
 * reports whether that value refers to the running assembly. It can also switch off the separate
 * startup worker. It does this by writing the marker file that the worker's loop checks and by
 * deleting the worker's own Run value.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace WebsiteViewControllerApp
{
    internal static class AutoStartManager
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "WebsiteViewController";

        /// <summary>
        /// Returns true only when the value exists, is not blank and contains the current assembly
        /// path, compared case-insensitively. A containment test is used because SetEnabled stores
        /// the path wrapped in quotes.
        /// </summary>
        internal static bool IsEnabled()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false))
            {
                if (key == null) return false;
                var value = key.GetValue(ValueName) as string;
                if (string.IsNullOrWhiteSpace(value)) return false;
                var expected = Assembly.GetExecutingAssembly().Location;
                return value.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        internal static void SetEnabled(bool enabled)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                if (key == null) throw new InvalidOperationException("无法打开 Windows 开机启动配置。");
                if (enabled)
                {
                    var exePath = Assembly.GetExecutingAssembly().Location;
                    key.SetValue(ValueName,
                        "\"" + exePath + "\"", RegistryValueKind.String);
                }
                else
                {
                    // With false, DeleteValue does not throw when the value is absent, so
                    // disabling twice does nothing extra.
                    key.DeleteValue(ValueName, false);
                }
            }
        }

        internal static void CleanupLegacyDailyWorker()
        {
            Directory.CreateDirectory(SettingsStore.DirectoryPath);
            // Only the file's existence matters; StartupWorker's loop ends once it appears.
            File.WriteAllText(SettingsStore.WorkerDisabledPath, "disabled", Encoding.UTF8);
            using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                if (key != null) key.DeleteValue("WebsiteViewControllerDailyWorker", false);
            }
        }
    }
}
