using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace WebsiteViewControllerApp.Tests
{
    /// <summary>One test a job of JOBS.md, each through Program.Main as a user starts it.</summary>
    public class JobTests
    {
        private const string Games = "game_open_count", Fruit = "oral_cut_fruit_open_count";

        /// <summary>
        /// Setup's static constructor must run before anything touches SettingsStore, so every test
        /// class calls Once from its constructor.
        /// </summary>
        public JobTests() { Setup.Once(); }

        /// <summary>
        /// Gives null when the Run key has no value with this name, which is what the cleanup tests
        /// expect after a start.
        /// </summary>
        private static object LegacyRunValue()
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(Harness.RunKeyPath)) return run.GetValue("WebsiteViewControllerDailyWorker");
        }

        /// <summary>
        /// Plants a Run value with the --startup-worker switch, so a test can check that the start
        /// removes it.
        /// </summary>
        private static void PlantLegacyRunValue()
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(Harness.RunKeyPath)) run.SetValue("WebsiteViewControllerDailyWorker", "\"old.exe\" --startup-worker");
        }

        [Fact]
        public void StartCleansUpTheLegacyWorkerAndOpensOneTabPerTarget()
        {
            Harness.Reset();
            PlantLegacyRunValue();
            App app = new App();
            // app is declared outside the using block so ExitCode can still be read after Dispose
            // has closed the window and waited for Main to return.
            using (app)
            {
                Assert.Null(LegacyRunValue());
                Assert.True(File.Exists(SettingsStore.WorkerDisabledPath));
                Assert.Equal("网站浏览量控制器", app.On(() => app.Form.Text));
                Assert.Equal(new[] { "OralGames", "OralCutFruit" }, new[] { app.Tab(0).Text.Trim(), app.Tab(1).Text.Trim() });
                // With no key every read fails, and the status line says so in red.
                Label status = app.StatusLabel;
                // Polled, not asserted once, because the failed read finishes after the window
                // appears; both the text and the colour must match at the same moment.
                Harness.Until(() => app.On(() => status.Text == "尚未设置控制密钥。" && status.ForeColor == Color.FromArgb(178, 58, 53)), "the red no-key status");
            }
            // ExitCode stays -1 unless Main returned, so this also shows that closing the window
            // ended the program normally.
            Assert.Equal(0, app.ExitCode);
        }

        [Fact]
        public void ControllerKeyIsShownCopiedAndSavedEncrypted()
        {
            Harness.Reset(ranToday: true);
            using (App app = new App())
            {
                // The button opens a modal dialog, so the click is posted; Invoke would block
                // until the dialog closed.
                app.Post(app.Find<Button>(app.Form, "控制密钥").PerformClick);
                Form dialog = app.Dialog("设置控制密钥");
                TextBox input = app.On(() => dialog.Controls.OfType<TextBox>().Single());
                Assert.True(app.On(() => input.UseSystemPasswordChar));
                // A blank key can be neither copied nor saved.
                app.Post(app.Find<Button>(dialog, "复制密钥").PerformClick);
                // Each refused click shows a 提示 message box that must be dismissed before the next
                // click can run.
                app.Answer(app.Dialog("提示"), DialogResult.OK);
                app.Post(app.Find<Button>(dialog, "保存").PerformClick);
                app.Answer(app.Dialog("提示"), DialogResult.OK);
                // After both refusals the dialog stays open, and nothing has been written to the
                // config file.
                Assert.True(app.On(() => dialog.Visible));
                Assert.False(File.Exists(SettingsStore.ConfigPath));

                // From here the clicks go through Invoke, so a message box opening at this point
                // would hang the test.
                app.Do(() => input.Text = "my-secret-key");
                app.Do(() => app.Find<CheckBox>(dialog, "显示密钥").Checked = true);
                Assert.False(app.On(() => input.UseSystemPasswordChar));
                app.Click(dialog, "复制密钥");
                // Read through Invoke so the clipboard is accessed on the STA UI thread.
                Assert.Equal("my-secret-key", app.On(() => Clipboard.GetText()));
                app.Click(dialog, "保存");
                app.WaitStatus("控制密钥已加密保存");
            }
            // Read after the window has closed, so the file holds what the save wrote.
            string saved = SettingsStore.Load().controllerKeyProtected;
            // The plaintext key must not appear in the file, yet Unprotect must still recover it
            // from the stored cipher.
            Assert.DoesNotContain("my-secret-key", File.ReadAllText(SettingsStore.ConfigPath));
            Assert.Equal("my-secret-key", SettingsStore.Unprotect(saved));
        }

        [Fact]
        public async System.Threading.Tasks.Task CountersAreReadOnShowAndOnRefresh()
        {
            AppConfig config = Harness.Reset(Harness.ControllerKey, ranToday: true);
            await CounterApi.IncreaseAsync(config, Harness.ControllerKey, Games, 12345);
            // Read back from the server because earlier tests have already changed this counter.
            long count = Harness.Counter(Games);
            using (App app = new App())
            {
                Harness.Until(() => app.Shown(0, 0) == count.ToString("N0"), "the count on show");
                MetricSnapshot snapshot = await CounterApi.GetMetricAsync(config, Harness.ControllerKey, Games);
                // The update time is shown in local time, down to the minute, after the prefix
                // 更新于.
                Assert.Equal("更新于 " + snapshot.UpdatedAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), app.Shown(0, 1));
                Assert.Contains(",", app.Shown(0, 0));

                // This increase bypasses the window, so only the 刷新数据 click can bring the new
                // count onto the tab.
                await CounterApi.IncreaseAsync(config, Harness.ControllerKey, Games, 5);
                app.Click(app.Tab(0), "刷新数据");
                Harness.Until(() => app.Shown(0, 0) == (count + 5).ToString("N0"), "the count after 刷新数据");
            }
        }

        [Fact]
        public void OneOffIncreaseIsCheckedConfirmedAndReadBack()
        {
            Harness.Reset(Harness.ControllerKey, ranToday: true);
            using (App app = new App())
            {
                // Waits for the refresh at startup, so the counter read next is not racing it.
                app.WaitStatus("数据已刷新");
                long before = Harness.Counter(Games);
                TextBox amount = app.Box(0, 2);
                // 0 is outside the allowed range, so the click is refused with a status line and
                // no dialog, which lets it go through Invoke.
                app.Do(() => amount.Text = "0");
                app.Click(app.Tab(0), "一次性增加");
                app.WaitStatus("增加数量 必须是 1 到 1000000 之间的整数。");

                Button add = app.Find<Button>(app.Tab(0), "一次性增加");
                app.Do(() => amount.Text = "250");
                // A valid amount opens a confirmation box, so this click is posted.
                app.Post(add.PerformClick);
                app.Answer(app.Dialog("确认操作"), DialogResult.No);
                // Answering No must leave the counter unchanged.
                Assert.Equal(before, Harness.Counter(Games));
                app.Post(add.PerformClick);
                app.Answer(app.Dialog("确认操作"), DialogResult.Yes);
                Harness.Until(() => app.Shown(0, 0) == (before + 250).ToString("N0"), "the increased count");
                Assert.Equal(before + 250, Harness.Counter(Games));
            }
        }

        [Fact]
        public void OpenSiteHandsTheTargetUrlToTheShell()
        {
            Harness.Reset(ranToday: true);
            using (App app = new App())
            {
                app.Click(app.Tab(0), "打开网站");
                // The fake xdg-open on PATH appends its arguments to the log; the program starts
                // it without waiting, so the test polls.
                Harness.Until(() => Harness.Shell() != "", "the shell");
                Assert.Equal("https://games.example/h5/OralGames/index.html", Harness.Shell());
            }
        }

        [Fact]
        public void SettingsAreCheckedAndSavedOnClickAfterEditsAndOnClosing()
        {
            Harness.Reset();
            using (App app = new App())
            {
                // With no saved key, saving is refused and no config file is created.
                app.Click(app.Form, "保存设置");
                app.WaitStatus("请先设置控制密钥。");
            }
            Assert.False(File.Exists(SettingsStore.ConfigPath));

            Harness.Reset(Harness.ControllerKey, ranToday: true);
            using (App app = new App())
            {
                // A minimum above the maximum is refused, and the file keeps its default minimum
                // of 50.
                app.Do(() => { app.Box(0, 0).Text = "30"; app.Box(0, 1).Text = "20"; });
                app.Click(app.Form, "保存设置");
                app.WaitStatus("OralGames 的最小值不能大于最大值。");
                Assert.Equal(50, SettingsStore.Load().targets[0].dailyMin);

                // Fixing the maximum and ticking 开机自启 makes the save pass and write the Run value
                // as the quoted path of the program.
                app.Do(() => { app.Box(0, 1).Text = "40"; app.Find<CheckBox>(app.Form, "开机自启").Checked = true; });
                app.Click(app.Form, "保存设置");
                app.WaitStatus("配置已保存；开机自启已生效");
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(Harness.RunKeyPath))
                    Assert.Equal("\"" + typeof(MainForm).Assembly.Location + "\"", run.GetValue("WebsiteViewController"));
                TargetConfig games = SettingsStore.Load().targets[0];
                Assert.Equal(new[] { 30, 40 }, new[] { games.dailyMin, games.dailyMax });

                // 700 ms after the last edit, and again when the window closes.
                app.Do(() => app.Box(1, 1).Text = "70");
                // No button is clicked here; only the delayed auto-save can write this value.
                Harness.Until(() => SettingsStore.Load().targets[1].dailyMax == 70, "the auto-save");
                app.Do(() => { app.Box(1, 2).Text = "9"; app.Find<CheckBox>(app.Form, "开机自启").Checked = false; });
            }
            Assert.Equal(9, SettingsStore.Load().targets[1].manualAmount);
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(Harness.RunKeyPath))
                Assert.Null(run.GetValue("WebsiteViewController"));
        }

        [Fact]
        public void RunLogIsCreatedWithItsPlaceholderAndOpened()
        {
            Harness.Reset(ranToday: true);
            using (App app = new App())
            {
                // The log file does not exist yet; the click creates it with a placeholder line
                // and hands its path to the shell.
                app.Click(app.Form, "运行日志");
                Harness.Until(() => Harness.Shell() != "", "the shell");
                Assert.Equal(SettingsStore.LogPath, Harness.Shell());
                Assert.Equal("尚无运行记录。", File.ReadAllText(SettingsStore.LogPath).Trim());
            }
        }

        [Fact]
        public void FirstOpenOfTheDayIncreasesOnceAndOnlyMarksSuccess()
        {
            // No last-run date is written, so opening the window runs the daily increase.
            AppConfig config = Harness.Reset(Harness.ControllerKey);
            // A minimum of 9 above a maximum of 7 makes the daily run fail.
            config.targets[0].dailyMin = 9;
            config.targets[0].dailyMax = 7;
            SettingsStore.Save(config, Harness.ControllerKey);
            // Its status lines pass too fast to catch, so the files tell what the open did.
            using (new App()) Harness.Until(() => File.Exists(SettingsStore.LogPath) && File.ReadAllText(SettingsStore.LogPath).Contains("失败："), "the failed run");
            Assert.Contains("失败：OralGames 的每日范围无效。", File.ReadAllText(SettingsStore.LogPath));
            // On failure no last-run date is written, so the next open tries again.
            Assert.False(File.Exists(SettingsStore.LastRunPath));

            // With a range of 5 to 7 the run succeeds and games rise by 5, 6 or 7.
            config.targets[0].dailyMin = 5;
            SettingsStore.Save(config, Harness.ControllerKey);
            long games = Harness.Counter(Games), fruit = Harness.Counter(Fruit);
            // The last-run file appears only after a successful run, so it signals that the
            // increase is done.
            using (new App()) Harness.Until(() => File.Exists(SettingsStore.LastRunPath), "last-run-date.txt");
            Assert.InRange(Harness.Counter(Games) - games, 5, 7);
            Assert.InRange(Harness.Counter(Fruit) - fruit, 50, 100);
            Assert.Equal(Harness.Today, File.ReadAllText(SettingsStore.LastRunPath));
            Assert.Contains("OralGames：已增加 ", File.ReadAllText(SettingsStore.LogPath));

            // A third open on the same day must neither increase a counter nor append to the log.
            games = Harness.Counter(Games);
            string log = File.ReadAllText(SettingsStore.LogPath);
            using (App app = new App()) app.WaitStatus("数据已刷新");
            Assert.Equal(games, Harness.Counter(Games));
            Assert.Equal(log, File.ReadAllText(SettingsStore.LogPath));
        }

        [Fact]
        public void DailyWorkerSwitchIncreasesWithoutAWindowOrFailsWithOne()
        {
            AppConfig config = Harness.Reset(Harness.ControllerKey);
            // Equal bounds fix the draw: games rise by exactly 3, and fruit draws 0, which is
            // logged and never sent.
            config.targets[0].dailyMin = config.targets[0].dailyMax = 3;
            config.targets[1].dailyMin = config.targets[1].dailyMax = 0;
            SettingsStore.Save(config, Harness.ControllerKey);
            long games = Harness.Counter(Games), fruit = Harness.Counter(Fruit);
            Assert.Equal(0, Harness.Main("--daily-worker"));
            Assert.Equal(games + 3, Harness.Counter(Games));
            Assert.Equal(fruit, Harness.Counter(Fruit));
            Assert.Contains("OralCutFruit：随机结果为 0，未提交。", File.ReadAllText(SettingsStore.LogPath));
            // The worker switch must finish without creating any window.
            Assert.Empty(Application.OpenForms);

            // An invalid fruit range makes the worker exit with 1 and log the failure.
            config.targets[1].dailyMin = 10;
            config.targets[1].dailyMax = 5;
            SettingsStore.Save(config, Harness.ControllerKey);
            Assert.Equal(1, Harness.Main("--daily-worker"));
            Assert.Contains("失败：OralCutFruit 的每日范围无效。", File.ReadAllText(SettingsStore.LogPath));

            // With no saved key at all, the worker also exits with 1.
            Harness.Reset();
            Assert.Equal(1, Harness.Main("--daily-worker"));
            Assert.Contains("失败：控制密钥为空。", File.ReadAllText(SettingsStore.LogPath));
        }

        [Fact]
        public void ValidateSwitchReadsEveryCounter()
        {
            Harness.Reset();
            string errorLog = Path.Combine(SettingsStore.DirectoryPath, "validation-error.log");
            // No key gives exit code 2, distinct from a failed read.
            Assert.Equal(2, Harness.Main("--validate"));

            Harness.Reset("wrong-key");
            Assert.Equal(1, Harness.Main("--validate"));
            Assert.Contains("控制密钥无效。", File.ReadAllText(errorLog));

            // Re-saves the same settings with the right key; a passing validation returns 0 and
            // removes the error log.
            SettingsStore.Save(SettingsStore.Load(), Harness.ControllerKey);
            Assert.Equal(0, Harness.Main("--validate"));
            Assert.False(File.Exists(errorLog));
        }

        [Fact]
        public void LegacySwitchesOnlyCleanUp()
        {
            // Each of these switches only removes the planted Run value and writes the
            // disabled-worker marker, then exits with 0 without a window.
            foreach (string legacySwitch in new[] { "--apply-plan", "--disable-plan", "--startup-worker" })
            {
                Harness.Reset();
                PlantLegacyRunValue();
                Assert.Equal(0, Harness.Main(legacySwitch));
                Assert.Null(LegacyRunValue());
                Assert.True(File.Exists(SettingsStore.WorkerDisabledPath));
                Assert.Empty(Application.OpenForms);
            }
            // The data folder cannot be made where a file stands.
            Harness.Reset();
            // Replacing the folder with a file makes the cleanup unable to write its marker, so
            // the switch exits with 1.
            Directory.Delete(SettingsStore.DirectoryPath, true);
            File.WriteAllText(SettingsStore.DirectoryPath, "");
            Assert.Equal(1, Harness.Main("--disable-plan"));
        }
    }
}
