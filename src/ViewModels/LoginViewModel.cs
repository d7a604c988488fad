/*
 * Drives a login dialog that offers WeChat QR-code login, login by phone and SMS code, and a
 * phone-binding step after a QR login. Selecting index 0 fetches a QR code and its guid, then
 * polls the server until the scan succeeds, 60 seconds pass or a newer code replaces it. A
 * successful login saves the uid and open key, loads user info and sets DialogResult, and any
 * non-null DialogResult calls CloseAction. When a scanned account has no phone and the server
 * config asks for binding, the poll switches Step to Bind and keeps the uid so the SMS login sends
 * it along. The QR fetch and the poll run on pool threads and marshal property changes through the
 * application dispatcher.
 */
using Prism.Mvvm;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Text.RegularExpressions;
using GifClient.Util;
using Polly;

namespace GifClient.ViewModels
{
    /// <summary>
    /// 登录
    /// </summary>
    public class LoginViewModel : ViewModelBase
    {
        /// <summary>
        /// Timeout and cancellation source of the QR code currently being polled; Check replaces it
        /// and cancels the previous one, so only the newest code keeps polling.
        /// </summary>
        CancellationTokenSource tokenSource;
        /// <summary>
        /// Called when DialogResult becomes non-null; it must be assigned before any login or close
        /// sets DialogResult, or the call throws.
        /// </summary>
        public Action CloseAction { get; set; }

        #region Property
        /// <summary>
        /// Null while the dialog is open; false from CloseCmd, true after either kind of successful
        /// login.
        /// </summary>
        private bool? dialogResult;
        /// <summary>
        /// 对话框返回值（既登录结果）
        /// </summary>
        public bool? DialogResult { get => dialogResult; set => SetProperty(ref dialogResult, value); }

        private bool loading;
        /// <summary>
        /// 二维码加载状态
        /// </summary>
        public bool Loading { get => loading; set => SetProperty(ref loading, value); }
        private bool showRefresh;
        /// <summary>
        /// 显示刷新按钮
        /// </summary>
        public bool ShowRefresh { get => showRefresh; set => SetProperty(ref showRefresh, value); }
        private bool failure;
        /// <summary>
        /// 获取二维码失败
        /// </summary>
        public bool Failure { get => failure; set => SetProperty(ref failure, value); }

        /// <summary>
        /// Starts on the WeChat QR step; the poll moves it to Bind and GoToLoginCmd moves it to
        /// Tel.
        /// </summary>
        private LoginStep step = LoginStep.Wechat;

        public LoginStep Step { get => step; set => SetProperty(ref step, value); }

        private string url = string.Empty;
        /// <summary>
        /// 二维码链接
        /// </summary>
        public string Url { get => url; set => SetProperty(ref url, value); }
        /// <summary>
        /// 手机号码
        /// </summary>
        public ReactiveProperty<string> TelNum { get; }
        /// <summary>
        /// 验证码
        /// </summary>
        public ReactiveProperty<string> Code { get; }
        private string codeText = "获取验证码";
        /// <summary>
        /// 获取验证码按钮文字
        /// </summary>
        public string CodeText { get => codeText; set => SetProperty(ref codeText, value); }
        private string errorTip = string.Empty;
        /// <summary>
        /// 登录错误提示
        /// </summary>
        public string ErrorTip { get => errorTip; set => SetProperty(ref errorTip, value); }

        private int selectedIndex;

        /// <summary>
        /// Index 0 is the QR tab; every change to 0 requests a fresh QR code, and any change clears
        /// ErrorTip.
        /// </summary>
        public int SelectedIndex { get => selectedIndex; set => SetProperty(ref selectedIndex, value); }
        #endregion

        /// <summary>
        /// 构造函数
        /// </summary>
        public LoginViewModel()
        {
            //手机号码验证
            TelNum = new ReactiveProperty<string>(mode: ReactivePropertyMode.IgnoreInitialValidationError).SetValidateNotifyError(x =>
            {
                // Accepts exactly eleven digits starting with 1; null, blanks, ten digits or a
                // leading 2 all yield the error. IgnoreInitialValidationError keeps the message
                // hidden until the value changes or ForceValidate runs.
                if (!string.IsNullOrWhiteSpace(x) && Regex.IsMatch(x, @"^1\d{10}$")) return null;
                else return "手机号码错误";
            });
            //验证码验证
            Code = new ReactiveProperty<string>(mode: ReactivePropertyMode.IgnoreInitialValidationError).SetValidateNotifyError(x => string.IsNullOrWhiteSpace(x) ? "必填" : null);

            // Closing sets false, which the subscription below turns into a CloseAction call.
            CloseCmd = new ReactiveCommand().WithSubscribe(() => DialogResult = false).AddTo(Disposables);
            //监听对话框结果 关闭窗体
            this.ObserveProperty(o => o.DialogResult, true).Subscribe(x => { if (x != null) CloseAction(); }).AddTo(Disposables);
            //登录命令
            LoginCmd = new AsyncReactiveCommand().WithSubscribe(() => LoginExecuteAsync()).AddTo(Disposables);
            //刷新二维码命令
            RefreshQrCmd = new ReactiveCommand().WithSubscribe(RefreshQrExecute).AddTo(Disposables);
            //发送验证码
            GetCodeCmd = new AsyncReactiveCommand().WithSubscribe(() => GetCodeExecute()).AddTo(Disposables);
            //手机号集验证码改变时 清空提示
            Code.Subscribe(o => ErrorTip = "").AddTo(Disposables);
            TelNum.Subscribe(o => ErrorTip = "").AddTo(Disposables);
            //切换验证方式后加载二维码
            this.ObserveProperty(o => o.SelectedIndex, true).Subscribe(x =>
            {
                // Because the observation emits immediately, the QR code is requested as soon as
                // the view model is built with index 0.
                if (x == 0)
                    LoadImageAsync();
                ErrorTip = "";
            }).AddTo(Disposables);
        }

        /// <summary>
        /// 关闭命令
        /// </summary>
        public ReactiveCommand CloseCmd { get; }

        /// <summary>
        /// 刷新二维码
        /// </summary>
        public ReactiveCommand RefreshQrCmd { get; }
        private void RefreshQrExecute()
        {
            LoadImageAsync();
        }

        /// <summary>
        /// Returns void: the flags are reset synchronously and the request runs on a pool thread,
        /// so callers do not wait for the code.
        /// </summary>
        private void LoadImageAsync()
        {
            Loading = true;
            ShowRefresh = false;
            Failure = false;
            Task.Run(async () =>
            {
                (bool success, string content) = await UrlHelp.GetAsync(UrlHelp.BaseUrl + $"?class=WeChat&type=GetCode&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&web=0&t={DateTime.Now.Ticks}");
                // A failed request leaves Url unchanged and shows the failure state.
                if (!success)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Loading = false;
                        Failure = true;
                    });
                    return;
                }
                try
                {
                    // The body must carry result, the QR link, and guid, the key used for polling;
                    // a missing or non-string field throws into the catch.
                    JsonElement json = JsonSerializer.Deserialize<JsonElement>(content);
                    // Url is set before Check starts, so a body with result but no guid shows the
                    // image together with the failure state.
                    Application.Current.Dispatcher.Invoke(() => Url = json.GetProperty("result").GetString());
                    Check(json.GetProperty("guid").GetString());
                }
                catch (Exception)
                {
                    // A body that is not the expected JSON fails like a failed request.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Loading = false;
                        Failure = true;
                    });
                    return;
                }
                // Loading ends only after polling has started.
                Application.Current.Dispatcher.Invoke(() => Loading = false);
            });
        }
        /// <summary>
        /// Polls one QR guid until the scan completes or that code's source is cancelled.
        /// </summary>
        private void Check(string guid)
        {
            // The source cancels itself after 60 seconds, which ends the polling loop. The
            // registered callback runs on any cancellation of the current code, including the
            // explicit Cancel calls below, so ShowRefresh also turns true after a successful scan
            // or a switch to binding. A code still being polled is cancelled and released here,
            // and its callback then leaves ShowRefresh alone.
            var old = tokenSource;
            tokenSource = new CancellationTokenSource(60 * 1000);
            // The loop below checks and cancels its own source, never a later code's.
            var source = tokenSource;
            old?.Cancel();
            old?.Dispose();
            //超时后显示刷新按钮
            tokenSource.Token.Register(() => { if (tokenSource == source) Application.Current.Dispatcher.Invoke(() => ShowRefresh = true); }, true);
            //扫码轮询
            Task.Factory.StartNew(async () =>
            {
                // On every non-final answer the loop waits 1.5 s, so a code is polled roughly
                // every 1.5 s plus request time until its source is cancelled.
                while (!source.IsCancellationRequested)
                {
                    (bool success, string json) = await UrlHelp.GetAsync(
                    UrlHelp.BaseUrl + $"?class=WeChat&type=Polling&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&guid={guid}&web=0&packagename={UrlHelp.Packagename}&version={Config.Instance.Version}&mac_id={UrlHelp.MacId}&t={DateTime.Now.Ticks}", 
                    2
                    );
                    // A failed request is retried instead of ending the poll.
                    if (!success)
                    {
                        await Task.Delay(1500);
                        continue;
                    }
                    try
                    {
                        JsonElement root = JsonSerializer.Deserialize<JsonElement>(json);
                        // A missing or false success flag means retry; a non-boolean flag throws
                        // and the catch retries.
                        if (!root.TryGetProperty("success", out var success1) || !success1.GetBoolean())
                        {
                            await Task.Delay(1500);
                            continue;
                        }
                        JsonElement result = root.GetProperty("result");
                        var status = result.GetProperty("status");
                        // Any status other than the string success keeps polling.
                        if (status.GetString() != "success")
                        {
                            await Task.Delay(1500);
                            continue;
                        }
                        var uid = result.GetProperty("user_id").GetString();
                        var key = result.GetProperty("open_key").GetString();

                        // An empty or blank phone leads to the binding check; a missing phone
                        // field throws and the poll retries.
                        if (string.IsNullOrWhiteSpace(result.GetProperty("phone").GetString()))
                        {
                            // Errors inside ShowBindTelAsync, such as a malformed config body,
                            // also land in the catch below and repeat the poll. When binding is
                            // not required the account logs in as usual below.
                            bool bindPhone = await ShowBindTelAsync();
                            //修改状态以关闭二维码界面
                            if (bindPhone)
                            {
                                Application.Current.Dispatcher.Invoke(() => Step = LoginStep.Bind);
                                // The uid and key are stored but not saved here; LoginExecuteAsync
                                // sends this uid as user_id while Step is Bind, and its
                                // SaveLoginSession call persists the result.
                                UserConfig.Instance.Uid = uid;
                                UserConfig.Instance.OpenKey = key;
                                source.Cancel();
                                break;
                            }
                        }

                        // Persists the session, loads user info, then closes the dialog with true;
                        // the statistics request that follows has its result ignored.
                        SaveLoginSession(uid, key);
                        await UrlHelp.GetUserInfoAsync(uid);
                        Application.Current.Dispatcher.Invoke(() => DialogResult = true);
                        //登录统计
                        await UrlHelp.GetAsync(UrlHelp.BaseUrl + $"?class=System&type=LoginStatistics&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&user_id={UserConfig.Instance.Uid}&packagename={UrlHelp.Packagename}&version={Config.Instance.Version}&mac_id={UrlHelp.MacId}&t={DateTime.Now.Ticks}");

                        source.Cancel();
                    }
                    catch
                    {
                        // Any exception, including missing fields, is treated like a pending scan
                        // and retried after 1.5 s.
                        await Task.Delay(1500);
                        continue;
                    }
                }
            }, source.Token);
        }

        /// <summary>
        /// Returns true only when the config request succeeds, success is true and
        /// result.binding_phone is true; a failed request or false flag returns false, while a
        /// malformed body throws to the caller.
        /// </summary>
        async Task<bool> ShowBindTelAsync()
        {
            (bool success, string content) = await UrlHelp.GetAsync(UrlHelp.BaseUrl + $"?class=System&type=GetConfig&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&packagename={UrlHelp.Packagename}&version={Config.Instance.Version}&t={DateTime.Now.Ticks}");
            if (!success) return false;
            JsonElement json = JsonSerializer.Deserialize<JsonElement>(content);
            if (!json.TryGetProperty("success", out var success1) || !success1.GetBoolean()) return false;
            return json.GetProperty("result").GetProperty("binding_phone").GetBoolean();
        }

        /// <summary>
        /// 发送验证码命令
        /// </summary>
        public AsyncReactiveCommand GetCodeCmd { get; }
        /// <summary>
        /// Validates the number, asks the server to send a code and, once accepted, runs a
        /// 60-second countdown in CodeText.
        /// </summary>
        private async Task GetCodeExecute()
        {
            ErrorTip = "";
            TelNum.ForceValidate();
            // An invalid number stops here with its validation message shown; no request is sent.
            if (TelNum.HasErrors)
                return;
            ErrorTip = string.Empty;

            (bool success, string content) = await UrlHelp.GetAsync(UrlHelp.BaseUrl + $"?class=Sms&type=getMsm&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&phone={TelNum.Value}&t={DateTime.Now.Ticks}");
            // A failed request returns silently, with no tip and no countdown.
            if (!success)
            {
                return;
            }
            try
            {
                JsonElement json = JsonSerializer.Deserialize<JsonElement>(content);
                if (!json.TryGetProperty("success", out var success1) || !success1.GetBoolean())
                {
                    return;
                }
                JsonElement result = json.GetProperty("result");
                // A missing or false status shows the server's error_msg; a missing error_msg
                // throws into the catch.
                if (!result.TryGetProperty("status", out var status) || !status.GetBoolean())
                {
                    ErrorTip = result.GetProperty("error_msg").GetString();
                    return;
                }
            }
            catch (Exception)
            {
                // A body that is not the expected JSON, or a status that is not a boolean.
                ErrorTip = "请求失败，请重试。";
                return;
            }
            // Starts only after the server accepted the request: i = 60 shows "60 秒", and after
            // sixty one-second delays the text is reset.
            for (int i = 60; i > 0; i--)
            {
                CodeText = $"{i} 秒";
                await Task.Delay(1000);
            }
            CodeText = "发送验证码";
        }

        /// <summary>
        /// 切换到手机登录页面
        /// </summary>
        public ReactiveCommand GoToLoginCmd => new ReactiveCommand().WithSubscribe(() => Step = LoginStep.Tel).AddTo(Disposables);

        /// <summary>
        /// 登录命令
        /// </summary>
        public AsyncReactiveCommand LoginCmd { get; }
        /// <summary>
        /// Validates both fields, checks the code with the server and, on success, saves the
        /// session and closes the dialog with true.
        /// </summary>
        private async Task LoginExecuteAsync()
        {
            TelNum.ForceValidate();
            Code.ForceValidate();
            if (TelNum.HasErrors || Code.HasErrors)
                return;
            //绑定
            string userid = Step == LoginStep.Bind ? "user_id=" + UserConfig.Instance.Uid + "&" : "";
            (bool success, string content) = await UrlHelp.GetAsync(UrlHelp.BaseUrl + $"?class=Sms&type=checkCode&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&code={Uri.EscapeDataString(Code.Value)}&{userid}phone={TelNum.Value}&packagename={UrlHelp.Packagename}&version={Config.Instance.Version}&mac_id={UrlHelp.MacId}&t={DateTime.Now.Ticks}");
            if (!success)
            {
                return;
            }
            try
            {
                JsonElement json = JsonSerializer.Deserialize<JsonElement>(content);
                if (!json.TryGetProperty("success", out var success1) || !success1.GetBoolean())
                {
                    ErrorTip = "请求失败，请重试。";
                    return;
                }
                JsonElement result = json.GetProperty("result");
                // ToString then ToLower matches both a JSON false and the string "false"; any
                // other status value counts as success.
                if (result.GetProperty("status").ToString().ToLower() == "false")
                {
                    ErrorTip = result.GetProperty("error_msg").GetString();
                    return;
                }
                // ToString accepts user_id as either a JSON number or a string.
                string uid = result.GetProperty("user_id").ToString();
                string key = result.GetProperty("open_key").GetString();

                SaveLoginSession(uid, key);
                await UrlHelp.GetUserInfoAsync(uid);
                // Set directly because the awaits above resume on the caller's context, unlike the
                // poll, which dispatches.
                DialogResult = true;
                //登录统计
                await Task.Factory.StartNew(async () => await UrlHelp.GetAsync(UrlHelp.BaseUrl + $"?class=System&type=LoginStatistics&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&user_id={UserConfig.Instance.Uid}&packagename={UrlHelp.Packagename}&version={Config.Instance.Version}&mac_id={UrlHelp.MacId}&t={DateTime.Now.Ticks}"));
            }
            catch (Exception e)
            {
                // Parse errors, missing fields and exceptions from GetUserInfoAsync are logged and
                // shown as a generic retry tip.
                LogUtil.Error(e, "登录错误");
                ErrorTip = "请求失败，请重试。";
            }
        }

        /// <summary>
        /// Stores the pair on the shared UserConfig instance and persists it; both login paths call
        /// it before loading user info.
        /// </summary>
        void SaveLoginSession(string uid, string openkey)
        {
            UserConfig.Instance.Uid = uid;
            UserConfig.Instance.OpenKey = openkey;
            UserConfig.Save();
        }

    }
}
