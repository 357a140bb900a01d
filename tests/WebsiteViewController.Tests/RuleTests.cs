using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace WebsiteViewControllerApp.Tests
{
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        public RuleTests() { Setup.Once(); }

        [Fact]
        public void LoadTakesOnlyTheUserPartsOfTheFileAndMatchesTargetsByMetricKey()
        {
            Harness.Reset();
            // The file sets a foreign URL, a blank schedule time, a target with an unknown metric
            // key, and a fruit target carrying its own name and URL.
            File.WriteAllText(SettingsStore.ConfigPath, "{\"supabaseUrl\":\"http://elsewhere\",\"scheduleTime\":\" \",\"startWithWindows\":true,\"targets\":[" +
                "{\"metricKey\":\"unknown\",\"dailyMin\":1},{\"name\":\"x\",\"url\":\"http://x\",\"metricKey\":\"oral_cut_fruit_open_count\",\"dailyMin\":7,\"dailyMax\":8,\"autoEnabled\":false,\"manualAmount\":9}]}");
            AppConfig config = SettingsStore.Load();
            // The URL comes from SettingsStore (set by Setup's environment), not from the file.
            Assert.Equal(SettingsStore.SupabaseUrl, config.supabaseUrl);
            Assert.Equal("00:10", config.scheduleTime);
            Assert.True(config.startWithWindows);
            // The unknown target is dropped and the missing games target keeps its default minimum
            // of 50.
            Assert.Equal(2, config.targets.Count);
            Assert.Equal(50, config.targets[0].dailyMin);
            TargetConfig fruit = config.targets[1];
            // The fruit target takes its numbers and flag from the file, but its name stays
            // OralCutFruit, not x.
            Assert.Equal(new object[] { "OralCutFruit", 7, 8, false, 9 }, new object[] { fruit.name, fruit.dailyMin, fruit.dailyMax, fruit.autoEnabled, fruit.manualAmount });
        }

        [Fact]
        public void MalformedKeyCipherIsRefused()
        {
            // A blank cipher gives an empty key, while text that is not a valid cipher is refused.
            Assert.Equal("", SettingsStore.Unprotect(" "));
            Assert.Equal("控制密钥密文格式无效。", Assert.Throws<InvalidDataException>(() => SettingsStore.Unprotect("ABC")).Message);
        }

        [Fact]
        public async Task CounterErrorsCarryTheServerMessage()
        {
            AppConfig config = Harness.Reset();
            // A blank key is refused before any request is sent.
            Assert.Equal("尚未设置控制密钥。", (await Assert.ThrowsAsync<InvalidOperationException>(() => CounterApi.IncreaseAsync(config, " ", "game_open_count", 1))).Message);
            Assert.Equal("Supabase 没有返回计数器数据。", (await Assert.ThrowsAsync<InvalidDataException>(() => CounterApi.GetMetricAsync(config, Harness.ControllerKey, "unknown"))).Message);
            Exception unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => CounterApi.IncreaseAsync(config, Harness.ControllerKey, "unknown", 1));
            Assert.StartsWith("Supabase 请求失败：", unknown.Message);
            Assert.Contains("unknown", unknown.Message);
            config.publishableKey = "wrong";
            Assert.Contains("Invalid API key", (await Assert.ThrowsAsync<InvalidOperationException>(() => CounterApi.GetMetricAsync(config, Harness.ControllerKey, "game_open_count"))).Message);
        }

        [Fact]
        public void WorkerLogIsRolledOverPastOneMebibyte()
        {
            Harness.Reset();
            // One byte over 1 MiB (1048577 bytes) is enough to trigger the rollover: the whole
            // file moves to .old and the log restarts with just the new line.
            File.WriteAllText(SettingsStore.LogPath, new string('x', 1024 * 1024 + 1));
            DailyWorker.Log("next");
            Assert.Equal(1024 * 1024 + 1, new FileInfo(SettingsStore.LogPath + ".old").Length);
            Assert.EndsWith("next" + Environment.NewLine, File.ReadAllText(SettingsStore.LogPath));
            Assert.True(new FileInfo(SettingsStore.LogPath).Length < 100);
        }
    }
}
