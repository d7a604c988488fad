using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GifClient.Util
{
    /// <summary>
    /// The signed-in user, kept as userconfig.json in Config.Dir: read at first use, written by Save().
    /// </summary>
    public class UserConfig
    {
        private static UserConfig instance;

        public static UserConfig Instance => instance ??= Load();

        private static string FilePath => Path.Combine(Config.Dir, "userconfig.json");

        public string Uid { get; set; }

        public string OpenKey { get; set; }

        public string Photo { get; set; } = "";

        /// <summary>
        /// "登录" while nobody is signed in, as MainViewModel.LogoutAsync shows it.
        /// </summary>
        public string Nickname { get; set; } = "登录";

        public int PackDay { get; set; }

        public bool IsLogin { get; set; }

        /// <summary>
        /// The membership check: only remaining pack days make a member.
        /// </summary>
        [JsonIgnore]
        public bool IsVip => PackDay > 0;

        public static void Save()
        {
            Directory.CreateDirectory(Config.Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Instance, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Removes the login: the file goes and Instance starts empty.
        /// </summary>
        public static void Delete()
        {
            if (File.Exists(FilePath))
                File.Delete(FilePath);
            instance = new UserConfig();
        }

        /// <summary>
        /// Drops the loaded login, so the next use reads the file again.
        /// </summary>
        public static void Reload()
        {
            instance = null;
        }

        private static UserConfig Load()
        {
            if (!File.Exists(FilePath))
                return new UserConfig();
            try
            {
                return JsonSerializer.Deserialize<UserConfig>(File.ReadAllText(FilePath)) ?? new UserConfig();
            }
            catch (JsonException)
            {
                return new UserConfig();
            }
        }
    }
}
