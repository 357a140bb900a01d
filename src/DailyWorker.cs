/*
 * Performs one pass of counter increases. It loads settings and decrypts the controller key, then
 * sends a random amount for each target with autoEnabled through CounterApi and logs each outcome.
 * A named mutex stops two passes from overlapping. Any exception is logged and turned into exit
 * code 1 instead of being thrown. Log is also used by StartupWorker.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace WebsiteViewControllerApp
{
    internal static class DailyWorker
    {
        internal static int Run()
        {
            Mutex mutex = null;
            bool hasLock = false;
            try {
                var config = SettingsStore.Load();
                var controllerKey = SettingsStore.Unprotect(config.controllerKeyProtected);
                // This check runs before the mutex is created, so a blank key fails without taking
                // the lock.
                if (string.IsNullOrWhiteSpace(controllerKey)) throw new InvalidOperationException("控制密钥为空。");
                mutex = new Mutex(false, @"Local\SoftwareToolkitWebsiteViewCounterExe");
                hasLock = mutex.WaitOne(0);
                // WaitOne(0) does not wait. When another pass holds the lock, this returns 0, and
                // StartupWorker then records the day as done.
                if (!hasLock) { Log("已有任务正在执行，本次跳过。"); return 0; }
                var random = new Random();
                foreach (var target in config.targets.Where(item => item.autoEnabled)) {
                    // One invalid range aborts the whole pass, including the remaining targets.
                    // Increments already sent for earlier targets stay in place.
                    if (target.dailyMin < 0 || target.dailyMax > 1000000 || target.dailyMin > target.dailyMax) {
                        throw new InvalidDataException(target.name + " 的每日范围无效。");
                    }
                    // Random.Next excludes its upper bound, hence the +1. For example, min 5 and
                    // max 10 yields a value from 5 through 10.
                    var value = target.dailyMin == target.dailyMax ? target.dailyMin : random.Next(target.dailyMin, target.dailyMax + 1);
                    if (value == 0) { Log(target.name + "：随机结果为 0，未提交。"); continue; }
                    CounterApi.IncreaseAsync(config, controllerKey, target.metricKey, value).GetAwaiter().GetResult();
                    Log(target.name + "：已增加 " + value + "。");
                }
                return 0;
            } catch (Exception exc) {
                // The inner try stops a failure in Log itself from escaping the catch block.
                try { Log("失败：" + exc.Message); } catch { }
                return 1;
            } finally {
                if (mutex != null) {
                    // ReleaseMutex is called only when the lock was acquired, because releasing a
                    // mutex this thread does not own throws.
                    if (hasLock) mutex.ReleaseMutex();
                    mutex.Dispose();
                }
            }
        }

        internal static void Log(string message)
        {
            Directory.CreateDirectory(SettingsStore.DirectoryPath);
            // Above 1 MiB, the log is copied over any earlier .old file and then emptied, so at
            // most two generations are kept.
            if (File.Exists(SettingsStore.LogPath) && new FileInfo(SettingsStore.LogPath).Length > 1024 * 1024) {
                File.Copy(SettingsStore.LogPath, SettingsStore.LogPath + ".old", true);
            }
            if (File.Exists(SettingsStore.LogPath) && new FileInfo(SettingsStore.LogPath).Length > 1024 * 1024) File.WriteAllText(SettingsStore.LogPath, "", Encoding.UTF8);
            File.AppendAllText(SettingsStore.LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine, Encoding.UTF8);
        }
    }
}
