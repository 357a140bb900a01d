/*
 * Turns the daily background schedule on and off. Register validates the time and clears the
 * disabled marker. It then writes a Run value so the worker starts at each logon with
 * --startup-worker, and launches the worker immediately. Remove writes the marker and deletes that
 * Run value. StartupWorker's loop reads both the marker and the last-run file.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace WebsiteViewControllerApp
{
    internal static class ScheduleManager
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string WorkerValueName = "WebsiteViewControllerDailyWorker";

        internal static void Register(string time)
        {
            DateTime parsed;
            // Exact 24-hour format with two-digit fields: "09:30" passes and "9:30" is rejected.
            if (!DateTime.TryParseExact(time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) {
                throw new InvalidOperationException("执行时间必须使用 HH:mm 格式。");
            }
            Directory.CreateDirectory(SettingsStore.DirectoryPath);
            if (File.Exists(SettingsStore.WorkerDisabledPath)) File.Delete(SettingsStore.WorkerDisabledPath);
            var todayTarget = DateTime.Today.Add(parsed.TimeOfDay);
            // If today's time has already passed, today is recorded as done so the new worker does
            // not fire at once. For example, registering 08:00 at 10:15 first runs tomorrow at
            // 08:00, while registering 23:00 at 10:15 runs tonight.
            if (DateTime.Now >= todayTarget) {
                File.WriteAllText(SettingsStore.LastRunPath, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), new UTF8Encoding(false));
            }
            var exePath = Assembly.GetExecutingAssembly().Location;
            using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath)) {
                if (key == null) throw new InvalidOperationException("无法保存每日计划的启动配置。");
                key.SetValue(WorkerValueName, "\"" + exePath + "\" --startup-worker", RegistryValueKind.String);
            }
            var startInfo = new ProcessStartInfo(exePath, "--startup-worker") {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
            };
            // Start does not wait for the worker. If a worker is already running, the new copy
            // finds the mutex held and exits.
            Process.Start(startInfo);
        }

        internal static void Remove()
        {
            Directory.CreateDirectory(SettingsStore.DirectoryPath);
            // A running worker sees this marker at its next check, at most about 15 seconds later,
            // and leaves its loop.
            File.WriteAllText(SettingsStore.WorkerDisabledPath, "disabled", System.Text.Encoding.UTF8);
            using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath)) {
                if (key != null) key.DeleteValue(WorkerValueName, false);
            }
        }
    }
}
