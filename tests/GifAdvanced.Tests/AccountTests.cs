using ApiServer;
using GifClient.Util;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Reactive.Bindings.Notifiers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace GifAdvanced.Tests
{
    /// <summary>
    /// UrlHelp against the service stand-in, hosted here on a free loopback port.
    /// </summary>
    public class AccountTests
    {
        private const string Phone = "13800000000";

        [Fact]
        public async Task PhoneSignInFillsTheLoginAndAPaymentMakesAMember()
        {
            using var dir = new TestDir();
            await using var app = await StartServiceAsync();
            // The test relies on this being the Store the host answers from, so that SmsCode and
            // MarkPaid act on the accounts UrlHelp reaches.
            var store = app.Services.GetRequiredService<Store>();
            var messages = new List<string>();
            // Collects each string published on the default broker during the test; disposing the
            // subscription at the end stops the collecting.
            using var subscription = MessageBroker.Default.Subscribe<string>(messages.Add);

            await SendCodeAsync();
            var result = await CheckCodeAsync(store.SmsCode(Phone));
            string uid = result.GetProperty("user_id").GetString();
            // What LoginViewModel keeps before it asks for the user's info.
            UserConfig.Instance.Uid = uid;
            UserConfig.Instance.OpenKey = result.GetProperty("open_key").GetString();

            Assert.True(await UrlHelp.GetUserInfoAsync(uid));
            UserConfig.Reload();
            // A new account has PackDay 0, so it is signed in but not a VIP, which is why novip is
            // the only message so far.
            Assert.Equal((uid, true, 0, false), (UserConfig.Instance.Uid, UserConfig.Instance.IsLogin, UserConfig.Instance.PackDay, UserConfig.Instance.IsVip));
            Assert.NotEqual("登录", UserConfig.Instance.Nickname);
            Assert.Equal(new[] { "novip" }, messages);

            // Adds thirty days directly. The test expects the next check to report a change
            // (true), and a second check with nothing changed to give false while still publishing
            // isvip.
            store.MarkPaid(uid, 30);
            Assert.True(await UrlHelp.CheckUserInfoAsync());
            Assert.True(UserConfig.Instance.IsVip);
            Assert.False(await UrlHelp.CheckUserInfoAsync());
            Assert.Equal(new[] { "novip", "isvip", "isvip" }, messages);
        }

        [Fact]
        public async Task WrongCodeIsRefusedAndAStoppedServiceGivesFalse()
        {
            using var dir = new TestDir();
            // This host is not under await using, because the test disposes it itself below.
            var app = await StartServiceAsync();
            var store = app.Services.GetRequiredService<Store>();

            await SendCodeAsync();
            // Appending 1 gives a seven-digit string, which can never equal the six-digit code the
            // Store holds, so the code check fails.
            var result = await CheckCodeAsync(store.SmsCode(Phone) + "1");
            Assert.Equal("false", result.GetProperty("status").ToString().ToLower());
            Assert.NotEmpty(result.GetProperty("error_msg").GetString());
            // A query the service does not know is answered with an error status.
            Assert.False((await UrlHelp.GetAsync(UrlHelp.BaseUrl + "?class=System&type=Nothing", 0)).success);

            // Once the host is stopped, the queries below fail to connect; the test expects false
            // from each and no signed-in user.
            await app.DisposeAsync();
            var (success, _) = await UrlHelp.GetAsync(UrlHelp.BaseUrl + "?class=System&type=GetConfig");
            Assert.False(success);
            Assert.False(await UrlHelp.GetUserInfoAsync("10001"));
            Assert.False(UserConfig.Instance.IsLogin);
        }

        private static async Task<WebApplication> StartServiceAsync()
        {
            // Port 0 lets the system pick a free port; after StartAsync the first URL carries the
            // port that was actually bound.
            var app = Program.Build(new[] { "--Port", "0" });
            await app.StartAsync();
            Config.Instance.ApiUrl = app.Urls.First() + "/api";
            return app;
        }

        // The two queries of LoginViewModel's phone sign-in (GetCodeExecute, LoginExecuteAsync).
        private static async Task SendCodeAsync()
        {
            var (success, _) = await UrlHelp.GetAsync(UrlHelp.BaseUrl + $"?class=Sms&type=getMsm&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&phone={Phone}&t={DateTime.Now.Ticks}");
            Assert.True(success);
        }

        private static async Task<JsonElement> CheckCodeAsync(string code)
        {
            // Success only means the service answered. A refused code still comes back here, with
            // status false and an error_msg inside the result member.
            var (success, content) = await UrlHelp.GetAsync(UrlHelp.BaseUrl + $"?class=Sms&type=checkCode&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&code={Uri.EscapeDataString(code)}&phone={Phone}&packagename={UrlHelp.Packagename}&version={Config.Instance.Version}&mac_id={UrlHelp.MacId}&t={DateTime.Now.Ticks}");
            Assert.True(success);
            return JsonSerializer.Deserialize<JsonElement>(content).GetProperty("result");
        }
    }
}
