// Stand-in for the vendor's web service of the GIF tool: sign-in (SMS code, WeChat QR), membership prices,
// payment codes, user info, the update check and feedback. It listens on loopback at the setting Port
// (appsettings.json, or --Port on the command line) and answers the app's queries at /api, `class` and `type`
// in the query string (or, for feedback, in the posted form), with the JSON fields the app reads.
// It answers unpaid: Pays/Polling never reports a payment and accounts have 0 pack days. SMS codes and the
// URLs that confirm a WeChat scan are printed on the console. State lasts while it runs.
using System.Reflection;

namespace ApiServer
{
    public static class Program
    {
        private static readonly byte[] blankPng = ReadBlankPng();

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>
        /// The stand-in, not started yet; its Store is a singleton in app.Services.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.WebHost.UseUrls("http://127.0.0.1:" + builder.Configuration.GetValue("Port", 5178));
            builder.Services.AddSingleton<Store>();
            var app = builder.Build();

            app.MapGet("/api", (HttpRequest req, Store store, IConfiguration config) => Answer(req, k => req.Query[k], store, config));
            app.MapPost("/api", async (HttpRequest req, Store store, IConfiguration config) =>
            {
                var form = await req.ReadFormAsync();
                return Answer(req, k => form[k], store, config);
            });
            // QR codes, payment codes and avatars: one blank placeholder.
            app.MapGet("/img/{name}.png", () => Results.File(blankPng, "image/png"));
            // Opening this stands for scanning the QR code in WeChat and confirming.
            app.MapGet("/wechat/confirm", (string guid, Store store) =>
                store.ConfirmScan(guid) ? Results.Text("已确认扫码，客户端将完成登录。") : Results.NotFound());
            return app;
        }

        private static IResult Answer(HttpRequest req, Func<string, string> arg, Store store, IConfiguration config)
        {
            string host = $"{req.Scheme}://{req.Host}";
            switch (arg("class") + "/" + arg("type"))
            {
                case "Sms/getMsm":
                {
                    string code = store.SendCode(arg("phone"));
                    if (code == null)
                        return Ok(new { status = false, error_msg = "手机号码错误" });
                    Console.WriteLine($"SMS code for {arg("phone")}: {code}");
                    return Ok(new { status = true });
                }
                case "Sms/checkCode":
                {
                    var user = store.CheckCode(arg("phone"), arg("code"), arg("user_id"));
                    return user == null
                        ? Ok(new { status = false, error_msg = "验证码错误" })
                        : Ok(new { status = true, user_id = user.Uid, open_key = user.OpenKey });
                }
                case "WeChat/GetCode":
                {
                    string guid = store.NewScan();
                    Console.WriteLine($"WeChat QR {guid}: open {host}/wechat/confirm?guid={guid} to confirm the scan");
                    return Results.Json(new { success = true, result = $"{host}/img/wx-{guid}.png", guid });
                }
                case "WeChat/Polling":
                {
                    var user = store.ScanUser(arg("guid"));
                    return user == null
                        ? Ok(new { status = "wait" })
                        : Ok(new { status = "success", user_id = user.Uid, open_key = user.OpenKey, phone = user.Phone });
                }
                case "WeChat/Logout":
                case "System/LoginStatistics":
                    return Results.Json(new { success = true });
                case "System/GetConfig":
                    // A scan of an account with no phone leads to the bind step when the setting BindingPhone is on;
                    // Alipay by QR code in the app ("official" would send it to a web page).
                    return Ok(new { binding_phone = config.GetValue("BindingPhone", true), engine = "f2f" });
                case "User/GetUserInfo":
                {
                    var user = store.FindUser(arg("user_id"), arg("open_key"));
                    return user == null
                        ? Results.Json(new { success = false })
                        : Results.Json(new { success = true, nickname = user.Nickname, photo = $"{host}/img/user-{user.Uid}.png", pack_day = user.PackDay });
                }
                case "System/GetMemberPrice":
                    return Ok(new[]
                    {
                        new { id = "1", name = "月度会员", total_price = "1" },
                        new { id = "2", name = "年度会员", total_price = "2" },
                        new { id = "3", name = "永久会员", total_price = "3" },
                    });
                case "Pays/GetPayCode":
                case "Pays/GetAliPays":
                {
                    if (!store.HasUser(arg("user_id")) || arg("pack_id") is not ("1" or "2" or "3"))
                        return Results.Json(new { success = false });
                    string outTradeNo = DateTime.Now.ToString("yyyyMMddHHmmss") + Random.Shared.Next(1000, 10000);
                    return Results.Json(new { success = true, url = $"{host}/img/pay-{outTradeNo}.png", out_trade_no = outTradeNo });
                }
                case "Pays/Polling":
                    return Ok(new { status = "wait" });
                case "System/Upgrade":
                {
                    string version = config["NewVersion"], url = config["NewVersionUrl"];
                    bool newer = Version.TryParse(version, out var v) && !string.IsNullOrEmpty(url)
                        && (!Version.TryParse(arg("version"), out var now) || v > now);
                    return newer
                        ? Results.Json(new { success = true, necessary = false, version, url })
                        : Results.Json(new { success = false });
                }
                case "System/feedback":
                    if (string.IsNullOrWhiteSpace(arg("key")) || string.IsNullOrWhiteSpace(arg("content")))
                        return Results.Json(new { success = false });
                    Console.WriteLine($"Feedback from user {arg("user_id")} ({arg("key")}), version {arg("version")}: {arg("content")}");
                    return Results.Json(new { success = true });
                default:
                    return Results.NotFound(new { success = false });
            }
        }

        private static IResult Ok(object result)
        {
            return Results.Json(new { success = true, result });
        }

        private static byte[] ReadBlankPng()
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("blank.png");
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }
}
