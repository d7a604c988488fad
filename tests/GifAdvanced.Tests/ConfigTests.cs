/*
 * Checks that settings survive Save and Reload and that a damaged settings file gives the
 * defaults. TestDir points Config.Dir at a fresh folder, so the test starts from the default API
 * URL.
 */
using GifClient.Util;
using System.IO;
using Xunit;

namespace GifAdvanced.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SettingsAreSavedAndADamagedFileGivesTheDefaults()
        {
            using var dir = new TestDir();
            Assert.Equal("http://127.0.0.1:5178/api", Config.Instance.ApiUrl);
            Config.Instance.ApiUrl = "http://127.0.0.1:6000/api";
            Config.Instance.Outdir = dir.Path;
            Config.Save();

            Config.Reload();
            Assert.Equal(("http://127.0.0.1:6000/api", dir.Path), (Config.Instance.ApiUrl, Config.Instance.Outdir));
            Assert.True(Directory.Exists(Config.Instance.TempDir));

            // Unparseable JSON makes Reload fall back to the defaults instead of throwing.
            File.WriteAllText(dir.File("config.json"), "{ not json");
            Config.Reload();
            Assert.Equal("http://127.0.0.1:5178/api", Config.Instance.ApiUrl);
        }
    }
}
