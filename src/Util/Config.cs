using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GifClient.Util
{
    /// <summary>
    /// App settings, kept as config.json in Dir: read at first use, written by Save().
    /// </summary>
    public class Config
    {
        /// <summary>
        /// The settings folder, %AppData%\GifAdvanced; tests may point it elsewhere before first use.
        /// </summary>
        public static string Dir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GifAdvanced");

        private static Config instance;

        public static Config Instance => instance ??= Load();

        public string Outdir { get; set; } = DefaultOutdir();

        /// <summary>
        /// The service base URL; the default is the stand-in on this machine.
        /// </summary>
        public string ApiUrl { get; set; } = "http://127.0.0.1:5178/api";

        [JsonIgnore]
        public string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        [JsonIgnore]
        public string TempDir => Directory.CreateDirectory(Path.Combine(Dir, "temp")).FullName;

        public static void Save()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "config.json"), JsonSerializer.Serialize(Instance, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Drops the loaded settings, so the next use reads the file again.
        /// </summary>
        public static void Reload()
        {
            instance = null;
        }

        private static Config Load()
        {
            string file = Path.Combine(Dir, "config.json");
            if (!File.Exists(file))
                return new Config();
            try
            {
                return JsonSerializer.Deserialize<Config>(File.ReadAllText(file)) ?? new Config();
            }
            catch (JsonException)
            {
                // A damaged file gives the defaults; the next Save rewrites it.
                return new Config();
            }
        }

        private static string DefaultOutdir()
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            return string.IsNullOrEmpty(dir) ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : dir;
        }
    }
}
