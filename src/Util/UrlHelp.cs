using Polly;
using Reactive.Bindings.Notifiers;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GifClient.Util
{
    /// <summary>
    /// Calls to the vendor's web service (the stand-in at Config.ApiUrl here).
    /// </summary>
    public static class UrlHelp
    {
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public static string BaseUrl => Config.Instance.ApiUrl;

        public const string SoftType = "gifadvanced";

        public const string Packagename = "GifAdvanced";

        /// <summary>
        /// A stable id of this machine: the MD5 of the machine and user names, in hex.
        /// </summary>
        public static readonly string MacId = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName))).ToLowerInvariant();

        /// <summary>
        /// GET with retry more tries; (true, body) on a success status, else (false, the error). Never throws.
        /// </summary>
        public static async Task<(bool success, string content)> GetAsync(string url, int retry = 2)
        {
            var result = await Policy.Handle<Exception>().WaitAndRetryAsync(retry, i => TimeSpan.FromMilliseconds(200 * i)).ExecuteAndCaptureAsync(async () =>
            {
                using var response = await http.GetAsync(url);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            });
            return result.Outcome == OutcomeType.Successful ? (true, result.Result) : (false, result.FinalException.Message);
        }

        /// <summary>
        /// Form POST; a failure is logged, never thrown.
        /// </summary>
        public static async Task PostAsync(string url, Dictionary<string, string> data)
        {
            try
            {
                using var response = await http.PostAsync(url, new FormUrlEncodedContent(data));
                response.EnsureSuccessStatusCode();
            }
            catch (Exception e)
            {
                LogUtil.Error(e, "POST " + url);
            }
        }

        /// <summary>
        /// Reads the user's info into UserConfig (signed in, saved) and publishes "isvip" or "novip"
        /// on MessageBroker.Default. Returns whether it worked.
        /// </summary>
        public static async Task<bool> GetUserInfoAsync(string uid = null)
        {
            uid ??= UserConfig.Instance.Uid;
            var (success, content) = await GetAsync(BaseUrl + "?class=User&type=GetUserInfo&token=YOUR_API_TOKEN&soft_type=" + SoftType + "&user_id=" + uid + "&open_key=" + UserConfig.Instance.OpenKey + "&t=" + DateTime.Now.Ticks);
            if (!success)
                return false;
            try
            {
                using JsonDocument json = JsonDocument.Parse(content);
                var root = json.RootElement;
                if (!root.TryGetProperty("success", out var success1) || !success1.GetBoolean())
                    return false;
                var user = UserConfig.Instance;
                user.Uid = uid;
                user.Nickname = root.GetProperty("nickname").GetString();
                user.Photo = root.GetProperty("photo").GetString();
                // ToString accepts pack_day as a number or as a string.
                user.PackDay = int.Parse(root.GetProperty("pack_day").ToString());
                user.IsLogin = true;
                UserConfig.Save();
            }
            catch (Exception e)
            {
                LogUtil.Error(e, "获取用户信息失败");
                return false;
            }
            MessageBroker.Default.Publish(UserConfig.Instance.IsVip ? "isvip" : "novip");
            return true;
        }

        /// <summary>
        /// Refreshes the user's info; true only when it worked and PackDay grew (after a payment).
        /// </summary>
        public static async Task<bool> CheckUserInfoAsync()
        {
            int oldPackDay = UserConfig.Instance.PackDay;
            return await GetUserInfoAsync() && UserConfig.Instance.PackDay > oldPackDay;
        }
    }
}
