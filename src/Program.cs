/*
 * Routes the program by command-line flag. Three legacy flags only run a cleanup call and exit
 * with 0 or 1, --daily-worker and --validate hand off to their runners, and with none of these
 * flags the main window opens. SettingsStore keeps an AppConfig as JSON under local application
 * data, with the controller key encrypted for the current Windows user. CounterApi posts JSON to
 * two Supabase RPC functions using that config and the decrypted key. SelfValidator chains the
 * two: it loads the config, decrypts the key and reads each target's metric once.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace WebsiteViewControllerApp
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Forces TLS 1.2 for every HttpWebRequest made later; it is set before any branch so
            // the worker and validator paths get it too.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Flags match case-insensitively anywhere in args and are checked in this order, so
            // "--apply-plan --validate" only runs the cleanup.
            if (args.Any(value => string.Equals(value, "--apply-plan", StringComparison.OrdinalIgnoreCase)))
            {
                // 保留只做兼容清理：如果系统中还残留旧的每日任务，主动打开时会将其删除。
                try { AutoStartManager.CleanupLegacyDailyWorker(); return 0; } catch { return 1; }
            }
            if (args.Any(value => string.Equals(value, "--disable-plan", StringComparison.OrdinalIgnoreCase)))
            {
                try { AutoStartManager.CleanupLegacyDailyWorker(); return 0; } catch { return 1; }
            }
            if (args.Any(value => string.Equals(value, "--startup-worker", StringComparison.OrdinalIgnoreCase)))
            {
                try { AutoStartManager.CleanupLegacyDailyWorker(); return 0; } catch { return 1; }
            }
            // The runner's return value becomes the process exit code.
            if (args.Any(value => string.Equals(value, "--daily-worker", StringComparison.OrdinalIgnoreCase))) return DailyWorker.Run();
            if (args.Any(value => string.Equals(value, "--validate", StringComparison.OrdinalIgnoreCase))) return SelfValidator.Run();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The normal start also runs the cleanup, but unlike the flag branches an exception
            // here is not caught.
            AutoStartManager.CleanupLegacyDailyWorker();
            Application.Run(new MainForm());
            return 0;
        }
    }

    static class SelfValidator
    {
        /// <summary>
        /// Exit codes: 0 when every target's metric was fetched, 2 when no controller key is
        /// stored, and 1 on any exception, whose text is written to validation-error.log.
        /// </summary>
        internal static int Run()
        {
            try
            {
                AppConfig config = SettingsStore.Load();
                string key = SettingsStore.Unprotect(config.controllerKeyProtected);
                if (string.IsNullOrWhiteSpace(key)) return 2;
                // Calls block one after another, so the first failing target throws and the
                // remaining targets are skipped. Fetched values are discarded; only success
                // matters.
                foreach (TargetConfig target in config.targets)
                    CounterApi.GetMetricAsync(config, key, target.metricKey).GetAwaiter().GetResult();
                string errorPath = Path.Combine(SettingsStore.DirectoryPath, "validation-error.log");
                // On success, an error log left by an earlier failed run is removed.
                if (File.Exists(errorPath)) File.Delete(errorPath);
                return 0;
            }
            catch (Exception ex)
            {
                // Writing the log is best effort: a failure here is swallowed so the exit code
                // stays 1.
                try
                {
                    Directory.CreateDirectory(SettingsStore.DirectoryPath);
                    File.WriteAllText(Path.Combine(SettingsStore.DirectoryPath, "validation-error.log"), ex.ToString(), Encoding.UTF8);
                }
                catch { }
                return 1;
            }
        }
    }

    /// <summary>
    /// Lower-case property names are the exact keys JavaScriptSerializer writes to and reads from
    /// config.json.
    /// </summary>
    sealed class AppConfig
    {
        public int version { get; set; }
        public string supabaseUrl { get; set; }
        public string publishableKey { get; set; }
        public string controllerKeyProtected { get; set; }
        public string scheduleTime { get; set; }
        public bool startWithWindows { get; set; }
        public List<TargetConfig> targets { get; set; }
    }
    sealed class TargetConfig
    {
        public string name { get; set; }
        public string url { get; set; }
        public string metricKey { get; set; }
        /// <summary>
        /// Load reads back only metricKey and these four fields from disk; name and url always come
        /// from CreateDefault.
        /// </summary>
        public int dailyMin { get; set; }
        public int dailyMax { get; set; }
        public bool autoEnabled { get; set; }
        public int manualAmount { get; set; }
    }
    /// <summary>
    /// UpdatedAt stays null when the server sends no parseable updated_at.
    /// </summary>
    sealed class MetricSnapshot
    {
        public long Value;
        public DateTimeOffset? UpdatedAt;
    }

    static class SettingsStore
    {
        // SUPABASE_URL and SUPABASE_PUBLISHABLE_KEY, when set, point the program at another endpoint.
        internal static readonly string SupabaseUrl = Environment.GetEnvironmentVariable("SUPABASE_URL") ?? "https://your-project-ref.supabase.co";
        internal static readonly string PublishableKey = Environment.GetEnvironmentVariable("SUPABASE_PUBLISHABLE_KEY") ?? "YOUR_SUPABASE_PUBLISHABLE_KEY";
        /// <summary>
        /// All files share this one per-user folder. Save creates it, but Load does not.
        /// </summary>
        internal static readonly string DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoftwareToolkit", "WebsiteViewController");
        internal static readonly string ConfigPath = Path.Combine(DirectoryPath, "config.json");
        internal static readonly string LogPath = Path.Combine(DirectoryPath, "worker.log");
        internal static readonly string LastRunPath = Path.Combine(DirectoryPath, "last-run-date.txt");
        internal static readonly string WorkerDisabledPath = Path.Combine(DirectoryPath, "worker.disabled");
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        internal static AppConfig CreateDefault() { return new AppConfig {
            version = 1,
            supabaseUrl = SupabaseUrl,
            publishableKey = PublishableKey,
            controllerKeyProtected = "",
            scheduleTime = "00:10",
            startWithWindows = false,
            targets = new List<TargetConfig> {
                new TargetConfig { name="OralGames", url="https://games.example/h5/OralGames/index.html", metricKey="game_open_count", dailyMin=50, dailyMax=100, autoEnabled=true, manualAmount=100 },
                new TargetConfig { name="OralCutFruit", url="https://games.example/h5/OralCutFruit/index.html", metricKey="oral_cut_fruit_open_count", dailyMin=50, dailyMax=100, autoEnabled=true, manualAmount=100 }
            }
        }; }
        /// <summary>
        /// Starts from the defaults and copies only selected fields from the file. Stored version,
        /// supabaseUrl and publishableKey are therefore ignored, and saved targets with no default
        /// counterpart are dropped. A missing file or a JSON null yields the defaults, while
        /// malformed JSON throws.
        /// </summary>
        internal static AppConfig Load()
        {
            AppConfig config = CreateDefault();
            if (!File.Exists(ConfigPath)) return config;
            AppConfig loaded = Json.Deserialize<AppConfig>(File.ReadAllText(ConfigPath, Encoding.UTF8));
            if (loaded == null) return config;
            // A blank schedule keeps "00:10", whereas startWithWindows is always taken from the
            // file.
            if (!string.IsNullOrWhiteSpace(loaded.scheduleTime)) config.scheduleTime = loaded.scheduleTime;
            config.startWithWindows = loaded.startWithWindows;
            if (!string.IsNullOrWhiteSpace(loaded.controllerKeyProtected)) config.controllerKeyProtected = loaded.controllerKeyProtected;
            if (loaded.targets != null)
                foreach (TargetConfig target in config.targets)
                {
                    // Targets are matched by metricKey and the first match wins on duplicates. A
                    // default target absent from the file keeps its default numbers.
                    TargetConfig saved = loaded.targets.FirstOrDefault(item => item.metricKey == target.metricKey);
                    if (saved == null) continue;
                    target.dailyMin = saved.dailyMin;
                    target.dailyMax = saved.dailyMax;
                    target.autoEnabled = saved.autoEnabled;
                    target.manualAmount = saved.manualAmount;
                }
            return config;
        }
        /// <summary>
        /// Each save restamps the version and the current endpoint values and re-encrypts the key.
        /// It writes a temp file first, then replaces or moves it into place, so an interrupted
        /// write does not leave a half-written config.json.
        /// </summary>
        internal static void Save(AppConfig config, string controllerKey)
        {
            Directory.CreateDirectory(DirectoryPath);
            config.version = 1;
            config.supabaseUrl = SupabaseUrl;
            config.publishableKey = PublishableKey;
            config.controllerKeyProtected = Protect(controllerKey);
            string tempPath = ConfigPath + ".tmp";
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(tempPath, Json.Serialize(config), new UTF8Encoding(false));
            if (File.Exists(ConfigPath)) File.Replace(tempPath, ConfigPath, null);
            else File.Move(tempPath, ConfigPath);
        }
        /// <summary>
        /// Encrypts the UTF-16 bytes of the key for the current user and stores them as uppercase
        /// hex, two digits per byte; for example, bytes 0x0A and 0xFF become "0AFF".
        /// </summary>
        internal static string Protect(string value)
        {
            byte[] encrypted = ProtectedData.Protect(Encoding.Unicode.GetBytes(value), null, DataProtectionScope.CurrentUser);
            return BitConverter.ToString(encrypted).Replace("-", "");
        }
        /// <summary>
        /// Reverses Protect: an empty or whitespace value returns "", and an odd length is rejected
        /// before parsing. Data protected under another Windows account makes ProtectedData throw
        /// rather than return text.
        /// </summary>
        internal static string Unprotect(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            if ((value.Length & 1) != 0) throw new InvalidDataException("控制密钥密文格式无效。");
            byte[] encrypted = new byte[value.Length / 2];
            for (int index = 0; index < encrypted.Length; index++) encrypted[index] = byte.Parse(value.Substring(index * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return Encoding.Unicode.GetString(ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser));
        }
    }

    static class CounterApi
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// The key check runs before the task starts. IncreaseAsync therefore throws at the call,
        /// while the async GetMetricAsync surfaces the exception through its task.
        /// </summary>
        private static System.Threading.Tasks.Task<string> PostAsync(AppConfig config, string controllerKey, string functionName, Dictionary<string, object> body)
        {
            if (string.IsNullOrWhiteSpace(controllerKey)) throw new InvalidOperationException("尚未设置控制密钥。");
            return System.Threading.Tasks.Task.Run(() =>
            {
                byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(body));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(config.supabaseUrl.TrimEnd('/') + "/rest/v1/rpc/" + functionName);
                request.Method = "POST"; request.ContentType = "application/json"; request.Accept = "application/json"; request.Timeout = 20000; request.ReadWriteTimeout = 20000; request.ContentLength = payload.Length;
                // The publishable key goes out as both apikey and bearer token, and the controller
                // key travels in its own header.
                request.Headers["apikey"] = config.publishableKey; request.Headers[HttpRequestHeader.Authorization] = "Bearer " + config.publishableKey; request.Headers["x-view-controller-key"] = controllerKey;
                using (Stream stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
                // For HTTP error statuses, the server's response body replaces the generic message
                // so the Supabase error text reaches the caller. The original WebException is kept
                // as the inner exception.
                try { using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd(); }
                catch (WebException error) { HttpWebResponse failed = error.Response as HttpWebResponse; string detail = error.Message; if (failed != null) using (failed) using (StreamReader reader = new StreamReader(failed.GetResponseStream(), Encoding.UTF8)) detail = reader.ReadToEnd(); throw new InvalidOperationException("Supabase 请求失败：" + detail, error); }
            });
        }
        /// <summary>
        /// Expects a JSON array whose first element is an object with metric_value. For example,
        /// [{"metric_value":42}] gives Value 42 and a null UpdatedAt, and extra rows are ignored.
        /// </summary>
        internal static async System.Threading.Tasks.Task<MetricSnapshot> GetMetricAsync(AppConfig config, string controllerKey, string metricKey)
        {
            string content = await PostAsync(config, controllerKey, "get_website_view_count", new Dictionary<string, object> { { "p_metric_key", metricKey } }).ConfigureAwait(false);
            object result = Json.DeserializeObject(content);
            object[] rows = result as object[];
            if (rows == null || rows.Length == 0) throw new InvalidDataException("Supabase 没有返回计数器数据。");
            Dictionary<string, object> row = rows[0] as Dictionary<string, object>;
            if (row == null || !row.ContainsKey("metric_value")) throw new InvalidDataException("Supabase 返回格式无效。");
            // Convert.ToInt64 accepts whichever numeric type the serializer produced, whether int,
            // long or decimal.
            MetricSnapshot snapshot = new MetricSnapshot { Value = Convert.ToInt64(row["metric_value"], CultureInfo.InvariantCulture) };
            object updatedAt;
            DateTimeOffset parsedAt;
            // A timestamp without an offset is read as UTC, and one that fails to parse is
            // silently skipped.
            if (row.TryGetValue("updated_at", out updatedAt) && updatedAt != null && DateTimeOffset.TryParse(Convert.ToString(updatedAt, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsedAt)) snapshot.UpdatedAt = parsedAt;
            return snapshot;
        }
        /// <summary>
        /// The response body is discarded; callers learn only whether the request succeeded.
        /// </summary>
        internal static System.Threading.Tasks.Task IncreaseAsync(AppConfig config, string controllerKey, string metricKey, int amount)
        {
            return PostAsync(config, controllerKey, "increase_website_view_count", new Dictionary<string, object> { { "p_metric_key", metricKey }, { "p_amount", amount } });
        }
    }

    // Controls for one counter row.
    sealed class TargetControls
    {
        /// <summary>
        /// The row holds the same TargetConfig instance it displays, so edits made through it
        /// change the config object that Save later writes.
        /// </summary>
        internal TargetConfig Config;
        internal Label Count, Updated;
        internal TextBox Minimum, Maximum;
        internal CheckBox Enabled;
        internal TextBox Manual;
    }
}
