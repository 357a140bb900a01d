using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share one data folder, one Run key and one stand-in counter server, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebsiteViewControllerApp.Tests
{
    /// <summary>
    /// Set up once, before SettingsStore is first touched (it reads SUPABASE_URL once, and Mono
    /// may run its initializer as soon as it compiles a method that names it, so this class names
    /// it nowhere and each test class calls Once from its constructor): the stand-in counter
    /// server on a free port, and a fake xdg-open on PATH that logs what it was asked to open.
    /// HOME and XDG_DATA_HOME come from tests.runsettings.
    /// </summary>
    static class Setup
    {
        internal const string PublishableKey = "test-publishable-key";
        internal const string ControllerKey = "test-controller-key";
        internal static readonly string ShellLog;

        static Setup()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (!home.EndsWith("website-view-controller-tests")) throw new InvalidOperationException("Run the tests with tests.runsettings (dotnet test), not with the real HOME.");
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string stubPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SupabaseStub.exe");
            Process stub = Process.Start(new ProcessStartInfo("mono", "\"" + stubPath + "\" " + port + " " + PublishableKey + " " + ControllerKey) { UseShellExecute = false, RedirectStandardOutput = true });
            stub.StandardOutput.ReadLine();
            EventHandler stop = delegate { try { stub.Kill(); } catch { } };
            AppDomain.CurrentDomain.DomainUnload += stop;
            AppDomain.CurrentDomain.ProcessExit += stop;
            Environment.SetEnvironmentVariable("SUPABASE_URL", "http://127.0.0.1:" + port);
            Environment.SetEnvironmentVariable("SUPABASE_PUBLISHABLE_KEY", PublishableKey);
            string bin = Path.Combine(home, "bin");
            Directory.CreateDirectory(bin);
            ShellLog = Path.Combine(home, "xdg-open.log");
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$@\" >> '" + ShellLog + "'\n");
            Process.Start("chmod", "+x \"" + Path.Combine(bin, "xdg-open") + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        internal static void Once() { }
    }

    static class Harness
    {
        internal const string ControllerKey = Setup.ControllerKey;
        internal static readonly string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        internal static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

        /// <summary>Starts from an empty data folder and Run key; saves a controller key when one is given.</summary>
        internal static AppConfig Reset(string key = null, bool ranToday = false)
        {
            if (File.Exists(SettingsStore.DirectoryPath)) File.Delete(SettingsStore.DirectoryPath);
            if (Directory.Exists(SettingsStore.DirectoryPath)) Directory.Delete(SettingsStore.DirectoryPath, true);
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                foreach (string name in run.GetValueNames()) run.DeleteValue(name);
            File.Delete(Setup.ShellLog);
            Directory.CreateDirectory(SettingsStore.DirectoryPath);
            AppConfig config = SettingsStore.CreateDefault();
            if (key != null) SettingsStore.Save(config, key);
            if (ranToday) File.WriteAllText(SettingsStore.LastRunPath, Today);
            return config;
        }

        /// <summary>Program.Main, as the command line calls it.</summary>
        internal static int Main(params string[] args)
        {
            return (int)typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        internal static long Counter(string metricKey)
        {
            return CounterApi.GetMetricAsync(SettingsStore.CreateDefault(), ControllerKey, metricKey).GetAwaiter().GetResult().Value;
        }

        internal static string Shell()
        {
            return File.Exists(Setup.ShellLog) ? File.ReadAllText(Setup.ShellLog).Trim() : "";
        }

        internal static void Until(Func<bool> done, string what)
        {
            for (int waited = 0; !done(); waited += 50)
            {
                if (waited > 20000) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// The program started with no switch, as a user starts it. The test drives the window from
    /// outside through Invoke, as clicks and typing would. Every start runs on the same UI thread,
    /// because Mono's WindowsFormsSynchronizationContext posts to the thread that made the first
    /// control.
    /// </summary>
    sealed class App : IDisposable
    {
        private static readonly System.Collections.Concurrent.BlockingCollection<Action> UiWork = new System.Collections.Concurrent.BlockingCollection<Action>();
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();
        internal readonly MainForm Form;
        internal int ExitCode = -1;

        static App()
        {
            Thread ui = new Thread(() => { foreach (Action work in UiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        internal App()
        {
            UiWork.Add(() => { try { ExitCode = Harness.Main(); } catch { } finally { ended.Set(); } });
            MainForm form = null;
            Harness.Until(() => (form = Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f.IsHandleCreated && f.Visible)) != null, "the main window");
            Form = form;
            Label status = StatusLabel;
            Do(() => status.TextChanged += delegate { lock (seen) seen.Add(status.Text); });
        }

        private readonly System.Collections.Generic.List<string> seen = new System.Collections.Generic.List<string>();
        internal Label StatusLabel { get { return On(() => (Label)((TableLayoutPanel)Form.Controls[0]).GetControlFromPosition(0, 3)); } }

        internal T On<T>(Func<T> read) { return (T)Form.Invoke(read); }
        internal void Do(Action act) { Form.Invoke(act); }
        /// <summary>Queues a click that opens a modal dialog, which would block Invoke.</summary>
        internal void Post(Action act) { Form.BeginInvoke(act); }

        internal string Status { get { return On(() => StatusLabel.Text); } }
        internal TabPage Tab(int index) { return On(() => ((TabControl)((TableLayoutPanel)Form.Controls[0]).GetControlFromPosition(0, 1)).TabPages[index]); }
        /// <summary>The count (0) and update-time (1) labels of a target's tab.</summary>
        internal string Shown(int tab, int which) { return On(() => Tab(tab).Controls.OfType<Label>().ElementAt(1 + which).Text); }
        /// <summary>The minimum (0), maximum (1) and one-off amount (2) boxes of a target's tab.</summary>
        internal TextBox Box(int tab, int which) { return On(() => Tab(tab).Controls.OfType<TextBox>().ElementAt(which)); }

        internal T Find<T>(Control root, string text) where T : Control
        {
            return On(() => All(root).OfType<T>().First(control => control.Text == text));
        }

        internal void Click(Control root, string text)
        {
            Button button = Find<Button>(root, text);
            Do(button.PerformClick);
        }

        /// <summary>Waits until the status line has shown the text; later reads may already have replaced it.</summary>
        internal void WaitStatus(string text)
        {
            try { Harness.Until(() => { lock (seen) if (seen.Contains(text)) return true; return Status == text; }, text); }
            catch (TimeoutException) { lock (seen) throw new TimeoutException("Status \"" + text + "\" not shown; shown: " + string.Join(" | ", seen)); }
        }

        /// <summary>Waits for an open dialog with the given caption, such as a MessageBox.</summary>
        internal Form Dialog(string caption)
        {
            Form dialog = null;
            Harness.Until(() => (dialog = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == caption && f.Visible))) != null, "dialog " + caption);
            return dialog;
        }

        internal void Answer(Form dialog, DialogResult result)
        {
            Do(() => dialog.DialogResult = result);
            Harness.Until(() => !On(() => dialog.Visible), "dialog to close");
        }

        private static System.Collections.Generic.IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        public void Dispose()
        {
            if (!ended.IsSet) Do(Form.Close);
            ended.Wait(20000);
        }
    }
}
