/*
 * A long-running background loop, launched at logon or by ScheduleManager. Every 15 seconds it
 * reloads settings. Once today's scheduled time has passed and the last-run file does not hold
 * today's date, it runs DailyWorker and records today on success. It exits when the disabled
 * marker appears, and a named mutex keeps it to one loop per session.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace WebsiteViewControllerApp
{
    internal static class StartupWorker
    {
        internal static int Run()
        {
            Mutex mutex = null;
            bool hasLock = false;
            try {
                mutex = new Mutex(false, @"Local\SoftwareToolkitWebsiteViewControllerStartupWorker");
                hasLock = mutex.WaitOne(0);
                // A second instance exits with 0 and does nothing.
                if (!hasLock) return 0;
                while (!File.Exists(SettingsStore.WorkerDisabledPath)) {
                    try {
                        var config = SettingsStore.Load();
                        DateTime target;
                        // A missing or malformed time skips the check, but the loop keeps polling.
                        if (DateTime.TryParseExact(config.scheduleTime, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out target)) {
                            var now = DateTime.Now;
                            var today = now.Date.Add(target.TimeOfDay);
                            var todayText = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                            var doneDate = File.Exists(SettingsStore.LastRunPath) ? File.ReadAllText(SettingsStore.LastRunPath, Encoding.UTF8).Trim() : "";
                            // For example, with target 08:00, now 09:00 and yesterday's date on
                            // file, the pass runs. Once today's date is written, later checks skip
                            // until midnight.
                            if (now >= today && !string.Equals(doneDate, todayText, StringComparison.Ordinal)) {
                                var result = DailyWorker.Run();
                                // A nonzero result leaves the file unchanged, so the pass is
                                // retried on the next check 15 seconds later.
                                if (result == 0) File.WriteAllText(SettingsStore.LastRunPath, todayText, new UTF8Encoding(false));
                            }
                        }
                    } catch (Exception exc) {
                        // Errors inside one check are logged without ending the loop.
                        DailyWorker.Log("后台计划检查失败：" + exc.Message);
                    }
                    Thread.Sleep(15000);
                }
                return 0;
            } catch (Exception exc) {
                // Only failures outside the loop reach this point, such as creating or waiting on
                // the mutex.
                DailyWorker.Log("后台计划启动失败：" + exc.Message);
                return 1;
            } finally {
                if (mutex != null) {
                    if (hasLock) mutex.ReleaseMutex();
                    mutex.Dispose();
                }
            }
        }
    }
}
