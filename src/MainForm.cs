/*
 * Builds the controller window: it loads saved settings, decrypts the stored controller key and
 * creates one tab per configured target. Each tab shows a counter value and has fields for a daily
 * minimum and maximum, an enabled flag and a one-off increase amount. Counter reads and increases
 * go through CounterApi, which is given the config, the key and the target's metric key. Edits to
 * the fields or the autostart box restart a 700 ms timer, and when it ticks the fields are checked
 * and saved without a prompt. On first show the form starts a 30-second refresh timer, runs the
 * once-per-day increase (guarded by a date file), then refreshes every counter; failures go to the
 * status line instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WebsiteViewControllerApp
{
    internal sealed class MainForm : Form
    {
        private readonly Color Green = Color.FromArgb(24, 166, 106);
        private readonly Color Dark = Color.FromArgb(22, 55, 44);
        private readonly Color Muted = Color.FromArgb(97, 115, 109);
        private readonly AppConfig config;
        /// <summary>
        /// Held as plain text in memory. It is empty when nothing was stored or decryption failed,
        /// and ApplyControlsToConfig refuses every save while it is blank.
        /// </summary>
        private string controllerKey = "";
        /// <summary>
        /// Filled by CreateTargetTab in config.targets order, so it must be complete before the
        /// constructor wires change handlers over it.
        /// </summary>
        private readonly List<TargetControls> targetControls = new List<TargetControls>();
        private readonly TextBox scheduleTime = new TextBox();
        private readonly CheckBox startWithWindows = new CheckBox();
        private readonly Label status = new Label();
        private readonly Timer autoSaveTimer = new Timer();
        private readonly Timer refreshTimer = new Timer();
        /// <summary>
        /// Stays false until the constructor has finished wiring, so QueueAutoSave ignores any
        /// change raised during setup.
        /// </summary>
        private bool autoSaveReady;
        /// <summary>
        /// Refreshes can be requested by the timer, by activation and by Shown, and each await
        /// hands control back to the UI loop. This flag drops requests that arrive while a pass is
        /// still running.
        /// </summary>
        private bool refreshInProgress;
        /// <summary>
        /// Makes the daily increase run at most once per form instance, even if Shown fires again.
        /// </summary>
        private bool openIncreaseStarted;

        internal MainForm()
        {
            config = SettingsStore.Load();
            if (!string.IsNullOrWhiteSpace(config.controllerKeyProtected))
            {
                // A failed decrypt leaves the key empty instead of stopping startup; the user must
                // enter it again through the key button before anything can be saved.
                try { controllerKey = SettingsStore.Unprotect(config.controllerKeyProtected); }
                catch { controllerKey = ""; }
            }
            Text = "网站浏览量控制器";
            Width = 940;
            Height = 690;
            MinimumSize = new Size(860, 650);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(244, 247, 246);
            Font = new Font("Microsoft YaHei UI", 10F);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24),
                RowCount = 4,
                ColumnCount = 1
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            Controls.Add(root);

            Panel header = new Panel { Dock = DockStyle.Fill };
            header.Controls.Add(new Label
            {
                Text = "网站浏览量控制器",
                Font = new Font(Font.FontFamily, 22, FontStyle.Bold),
                ForeColor = Dark,
                AutoSize = true,
                Location = new Point(0, 0)
            });
            header.Controls.Add(new Label
            {
                Text = "安全管理两个游戏站点的浏览量",
                ForeColor = Muted,
                AutoSize = true,
                Location = new Point(2, 43)
            });
            Button keyButton = MakeButton("控制密钥", Color.FromArgb(80, 101, 94), 110);
            keyButton.Location = new Point(0, 5);
            // Keeps the key button right-aligned in the header, and clamps it to the left edge
            // when the header is narrower than the button.
            header.SizeChanged += delegate { keyButton.Left = Math.Max(0, header.ClientSize.Width - keyButton.Width - 4); };
            keyButton.Click += delegate { ShowKeyDialog(); };
            header.Controls.Add(keyButton);
            root.Controls.Add(header, 0, 0);

            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            // CreateTargetTab also appends to targetControls, so the tab order matches the list
            // order.
            foreach (TargetConfig target in config.targets)
            {
                tabs.TabPages.Add(CreateTargetTab(target));
            }
            root.Controls.Add(tabs, 0, 1);

            Panel footer = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(12) };
            Label note = new Label
            {
                Text = "运行方式：每天首次打开自动增加",
                AutoSize = true,
                Location = new Point(12, 21)
            };
            Button log = MakeButton("运行日志", Color.FromArgb(80, 101, 94), 104);
            log.Location = new Point(255, 12);
            startWithWindows.Text = "开机自启";
            startWithWindows.AutoSize = true;
            startWithWindows.Location = new Point(375, 21);
            // Reads the current state from AutoStartManager rather than config.startWithWindows,
            // so the box shows what is actually in effect.
            startWithWindows.Checked = AutoStartManager.IsEnabled();
            Button saveButton = MakeButton("保存设置", Green, 130);
            saveButton.Location = new Point(0, 12);
            footer.SizeChanged += delegate
            {
                // The 505 px floor keeps the save button to the right of the log button and the
                // autostart box, which starts at x 375.
                saveButton.Left = Math.Max(505, footer.ClientSize.Width - saveButton.Width - 12);
                saveButton.Top = 12;
            };
            log.Click += delegate
            {
                // Creates the folder and a placeholder log so the shell is always given an
                // existing file to open.
                Directory.CreateDirectory(SettingsStore.DirectoryPath);
                if (!File.Exists(SettingsStore.LogPath))
                {
                    File.WriteAllText(SettingsStore.LogPath, "尚无运行记录。" + Environment.NewLine, Encoding.UTF8);
                }
                OpenWithShell(SettingsStore.LogPath);
            };
            saveButton.Click += delegate { SaveSettings(); };
            footer.Controls.AddRange(new Control[] { note, log, startWithWindows, saveButton });
            root.Controls.Add(footer, 0, 2);

            status.Text = "准备就绪";
            status.ForeColor = Muted;
            status.Dock = DockStyle.Fill;
            status.Padding = new Padding(4, 8, 0, 0);
            root.Controls.Add(status, 0, 3);
            // Debounce: every edit restarts the 700 ms interval, so a burst of typing produces one
            // save 700 ms after the last keystroke.
            autoSaveTimer.Interval = 700;
            autoSaveTimer.Tick += delegate
            {
                // The timer would otherwise keep repeating; stopping it makes one tick per burst.
                autoSaveTimer.Stop();
                TryAutoSave();
            };
            // Handlers are attached only after every text box and check box already holds its
            // loaded value, so loading does not queue a save.
            foreach (TargetControls controls in targetControls)
            {
                controls.Minimum.TextChanged += delegate { QueueAutoSave(); };
                controls.Maximum.TextChanged += delegate { QueueAutoSave(); };
                controls.Manual.TextChanged += delegate { QueueAutoSave(); };
                controls.Enabled.CheckedChanged += delegate { QueueAutoSave(); };
            }
            startWithWindows.CheckedChanged += delegate { QueueAutoSave(); };
            // Flushes pending edits on close. TryAutoSave swallows errors, so invalid fields do
            // not block closing, but those edits are not written.
            FormClosing += delegate
            {
                autoSaveTimer.Stop();
                TryAutoSave();
            };
            autoSaveReady = true;
            refreshTimer.Interval = 30000;
            // A tick that arrives during a running pass returns at once because of the
            // refreshInProgress check.
            refreshTimer.Tick += async delegate { await RefreshAllAsync(); };
            // The daily increase runs before the first refresh, so the counts shown already
            // include it.
            Shown += async delegate
            {
                refreshTimer.Start();
                await RunOpenIncreaseAsync();
                await RefreshAllAsync();
            };
            // Activation also follows closing a modal dialog or message box on this form, so each
            // one triggers another guarded refresh.
            Activated += async delegate { await RefreshAllAsync(); };
            FormClosed += delegate { refreshTimer.Stop(); };
        }

        private TabPage CreateTargetTab(TargetConfig target)
        {
            TabPage page = new TabPage("  " + target.name + "  ")
            {
                BackColor = Color.White,
                Padding = new Padding(24)
            };
            Label countLabel = new Label
            {
                Text = "当前浏览量：",
                AutoSize = true,
                Font = new Font(Font.FontFamily, 13),
                Location = new Point(24, 32)
            };
            Label count = new Label
            {
                Text = "--",
                AutoSize = true,
                Font = new Font(Font.FontFamily, 25, FontStyle.Bold),
                ForeColor = Color.FromArgb(20, 138, 89),
                Location = new Point(145, 20)
            };
            Label updated = new Label
            {
                Text = "",
                AutoSize = true,
                ForeColor = Muted,
                Location = new Point(280, 43)
            };
            Button open = MakeButton("打开网站", Green, 100);
            open.Location = new Point(24, 92);
            Button refresh = MakeButton("刷新数据", Color.FromArgb(57, 120, 183), 100);
            refresh.Location = new Point(134, 92);

            Label dailyLabel = new Label
            {
                Text = "每天首次打开增加：",
                AutoSize = true,
                Font = new Font(Font.FontFamily, 12),
                Location = new Point(24, 168)
            };
            TextBox minimum = new TextBox { Text = target.dailyMin.ToString(), Width = 80, Location = new Point(210, 164) };
            Label between = new Label { Text = "～", AutoSize = true, Font = new Font(Font.FontFamily, 14), Location = new Point(297, 168) };
            TextBox maximum = new TextBox { Text = target.dailyMax.ToString(), Width = 80, Location = new Point(326, 164) };
            CheckBox enabled = new CheckBox { Text = "启用", Checked = target.autoEnabled, AutoSize = true, Location = new Point(424, 168) };
            Button add = MakeButton("一次性增加", Green, 145);
            add.Location = new Point(24, 224);
            TextBox amount = new TextBox { Text = target.manualAmount.ToString(), Width = 90, Location = new Point(179, 228) };
            Label unit = new Label { Text = "次", AutoSize = true, Location = new Point(276, 234) };

            // Config refers to the same object held in config.targets, so ApplyControlsToConfig
            // writes straight into the settings that get saved.
            TargetControls controls = new TargetControls
            {
                Config = target,
                Count = count,
                Updated = updated,
                Minimum = minimum,
                Maximum = maximum,
                Enabled = enabled,
                Manual = amount
            };
            targetControls.Add(controls);
            // target and controls are locals of this call, so each tab's handlers act on their own
            // target.
            open.Click += delegate { OpenWithShell(target.url); };
            refresh.Click += async delegate { await RefreshTargetAsync(controls); };
            add.Click += async delegate { await IncreaseTargetAsync(controls); };
            page.Controls.AddRange(new Control[] { countLabel, count, updated, open, refresh, dailyLabel, minimum, between, maximum, enabled, add, amount, unit });
            return page;
        }

        /// <summary>
        /// Opens a file or URL with its default handler. Mono's shell execute fails to start
        /// xdg-open on some machines, so under Mono on Linux the target goes to xdg-open directly.
        /// </summary>
        private static void OpenWithShell(string target)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Runs xdg-open directly as a process, passing the target wrapped in double quotes
                // as its argument.
                Process.Start(new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false });
                return;
            }
            // Elsewhere, shell execute lets the system pick the default handler for the URL or the
            // log file.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }

        private Button MakeButton(string text, Color color, int width)
        {
            return new Button
            {
                Text = text,
                Width = width,
                Height = 36,
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
        }

        private void SetStatus(string text, bool error)
        {
            status.Text = text;
            // Each message replaces the previous one; the error flag only chooses red or the muted
            // colour.
            status.ForeColor = error ? Color.FromArgb(178, 58, 53) : Muted;
        }

        private async Task RefreshAllAsync()
        {
            // The check and the set need no lock because every caller runs on the UI thread.
            if (refreshInProgress)
            {
                return;
            }
            refreshInProgress = true;
            try
            {
                foreach (TargetControls controls in targetControls)
                {
                    // Targets refresh one after another. RefreshTargetAsync catches its own
                    // errors, so one failure does not stop the loop, but a later success
                    // overwrites the error message with the success text.
                    await RefreshTargetAsync(controls);
                }
            }
            finally
            {
                refreshInProgress = false;
            }
        }

        private async Task RefreshTargetAsync(TargetControls controls)
        {
            try
            {
                SetStatus("正在读取 Supabase…", false);
                MetricSnapshot snapshot = await CounterApi.GetMetricAsync(config, controllerKey, controls.Config.metricKey);
                // N0 adds group separators in the current culture, for example 1234567 becomes
                // "1,234,567" under en-US.
                controls.Count.Text = snapshot.Value.ToString("N0");
                controls.Updated.Text = snapshot.UpdatedAt.HasValue ? "更新于 " + snapshot.UpdatedAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "";
                SetStatus("数据已刷新", false);
            }
            catch (Exception error)
            {
                SetStatus(error.Message, true);
            }
        }

        private async Task IncreaseTargetAsync(TargetControls controls)
        {
            try
            {
                // The amount must be between 1 and 1000000. Bad text throws before the dialog
                // appears and ends up as an error status.
                int amount = ReadInt(controls.Manual, "增加数量", 1);
                if (MessageBox.Show(this, "确定要增加 " + amount + " 次浏览量吗？", "确认操作", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }
                SetStatus("正在提交…", false);
                await CounterApi.IncreaseAsync(config, controllerKey, controls.Config.metricKey, amount);
                // Reads the value back from the server instead of adding the amount locally.
                await RefreshTargetAsync(controls);
            }
            catch (Exception error)
            {
                SetStatus(error.Message, true);
            }
        }

        private int ReadInt(TextBox box, string label, int minimum)
        {
            int value;
            // Empty, non-numeric or out-of-range text all fail. With minimum 1, "0" fails,
            // "1000000" passes and "1000001" fails.
            if (!int.TryParse(box.Text, out value) || value < minimum || value > 1000000)
            {
                throw new InvalidOperationException(label + " 必须是 " + minimum + " 到 1000000 之间的整数。");
            }
            return value;
        }

        private void ShowKeyDialog()
        {
            // The using block disposes the dialog only after ControllerKey has been read from it.
            using (KeyForm dialog = new KeyForm(controllerKey))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // The key is replaced in memory even if the save below fails.
                controllerKey = dialog.ControllerKey;
                try
                {
                    // Writes config exactly as last applied; edits still sitting in the text boxes
                    // are not included.
                    SettingsStore.Save(config, controllerKey);
                    SetStatus("控制密钥已加密保存", false);
                }
                catch (Exception error)
                {
                    SetStatus(error.Message, true);
                }
            }
        }

        private void SaveSettings()
        {
            try
            {
                // Applies and checks the fields first, so bad input throws before the autostart
                // setting or the settings file changes.
                ApplyControlsToConfig();
                // If the save below fails, the autostart change made here has already taken
                // effect.
                AutoStartManager.SetEnabled(config.startWithWindows);
                SettingsStore.Save(config, controllerKey);
                SetStatus(config.startWithWindows ? "配置已保存；开机自启已生效" : "配置已保存；开机自启已关闭", false);
            }
            catch (Exception error)
            {
                SetStatus(error.Message, true);
            }
        }

        private void ApplyControlsToConfig()
        {
            // A blank key blocks both the explicit save and the autosave.
            if (string.IsNullOrWhiteSpace(controllerKey))
            {
                throw new InvalidOperationException("请先设置控制密钥。");
            }
            foreach (TargetControls controls in targetControls)
            {
                // Targets are written one at a time, so a failure partway (for example min 10 with
                // max 5) leaves earlier targets updated in config while nothing is saved.
                controls.Config.dailyMin = ReadInt(controls.Minimum, controls.Config.name + " 最小值", 0);
                controls.Config.dailyMax = ReadInt(controls.Maximum, controls.Config.name + " 最大值", 0);
                if (controls.Config.dailyMin > controls.Config.dailyMax)
                {
                    throw new InvalidOperationException(controls.Config.name + " 的最小值不能大于最大值。");
                }
                // The one-off amount needs at least 1, while the daily bounds allow 0.
                controls.Config.manualAmount = ReadInt(controls.Manual, controls.Config.name + " 单次数量", 1);
                controls.Config.autoEnabled = controls.Enabled.Checked;
            }
            config.startWithWindows = startWithWindows.Checked;
        }

        private void QueueAutoSave()
        {
            if (!autoSaveReady)
            {
                return;
            }
            // Stopping before starting resets the countdown instead of keeping the old one.
            autoSaveTimer.Stop();
            autoSaveTimer.Start();
        }

        /// <summary>
        /// Same steps as SaveSettings, but any failure is ignored and the status stays unchanged.
        /// Incomplete input is therefore not saved until it becomes valid.
        /// </summary>
        private void TryAutoSave()
        {
            try
            {
                ApplyControlsToConfig();
                AutoStartManager.SetEnabled(config.startWithWindows);
                SettingsStore.Save(config, controllerKey);
                SetStatus("参数已自动保存", false);
            }
            catch { }
        }

        private async Task RunOpenIncreaseAsync()
        {
            if (openIncreaseStarted)
            {
                return;
            }
            openIncreaseStarted = true;
            // The local date in invariant yyyy-MM-dd form is compared ordinally with the trimmed
            // contents of the last-run file.
            string today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A missing file gives an empty string, which counts as not yet run today.
            string lastRun = File.Exists(SettingsStore.LastRunPath) ? File.ReadAllText(SettingsStore.LastRunPath, Encoding.UTF8).Trim() : "";
            if (string.Equals(lastRun, today, StringComparison.Ordinal))
            {
                SetStatus("今天已经自动增加过，不重复执行", false);
                return;
            }
            SetStatus("正在执行打开软件自动增加…", false);
            // DailyWorker.Run runs on the thread pool so the window stays responsive; a result of
            // 0 is treated as success.
            int result = await Task.Run(delegate { return DailyWorker.Run(); });
            if (result == 0)
            {
                // The date is recorded only on success, so a failed run is tried again at the next
                // launch; the file is written without a byte order mark.
                File.WriteAllText(SettingsStore.LastRunPath, today, new UTF8Encoding(false));
                SetStatus("今天的自动增加已完成", false);
            }
            else
            {
                // The date file is left unchanged here, so the next launch tries the increase
                // again.
                SetStatus("打开软件自动增加失败，请查看运行日志", true);
            }
        }
    }
}
