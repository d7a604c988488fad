/*
 * Drives a membership purchase dialog. It loads three priced packages, fetches a payment code for
 * the selected package and payment method (or opens a web payment page when the Alipay config
 * reports the "official" engine), and polls the server until the order is paid. The constructor's
 * observers tie this together: choosing a package or switching PaymentWeixin calls
 * GetPaymentQRAsync, which starts PollPayment and a countdown under a 300-second
 * CancellationTokenSource. A paid order sets DialogResult to true, and any non-null DialogResult
 * closes the window and cancels the current token.
 */
using GifClient.Util;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using Reactive.Bindings.Notifiers;
using System;
using System.Reactive.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace GifClient.ViewModels
{
    public class VipViewModel : ViewModelBase
    {
        /// <summary>
        /// Static, so every instance shares one lock; it guards only the check-and-record of the
        /// last requested package and payment method.
        /// </summary>
        private static object requestLock=new object();
        /// <summary>
        /// Token of the code currently shown; cancelling it stops both its poller and its
        /// countdown.
        /// </summary>
        private CancellationTokenSource tokenSource;
        /// <summary>
        /// Tells OnCodeCancelled whether the token ended on its own; only when true does it
        /// offer a refresh.
        /// </summary>
        private bool expireCancel = false;
        /// <summary>
        /// The last accepted request pair is oldPackageId and oldPaymentWeixin; the constructor
        /// copies paymentWeixin here, so the starting pair is (0, true).
        /// </summary>
        private bool oldPaymentWeixin=false;
        private int oldPackageId;
        /// <summary>
        /// Must be assigned by the view before DialogResult receives a value, because the observer
        /// invokes it directly.
        /// </summary>
        public Action CloseAction { get; set; }
        private bool? dialogResult;
        public bool? DialogResult
        {
            get => dialogResult;
            set => SetProperty(ref dialogResult, value);
        }
        /// <summary>
        /// 获取中
        /// </summary>
        private bool loading;
        public bool Loading
        {
            get => loading;
            set => SetProperty(ref loading, value);
        }
        /// <summary>
        /// 显示获取二维码按钮
        /// </summary>
        private bool showRefresh;
        /// <summary>
        /// Set to true when a request fails or a code expires, offering a new code.
        /// </summary>
        public bool ShowRefresh
        {
            get => showRefresh;
            set => SetProperty(ref showRefresh, value);
        }
        private bool showWarning;
        public bool ShowWarning
        {
            get => showWarning;
            set => SetProperty(ref showWarning, value);
        }
        private string warning;
        public string Warning
        {
            get => warning;
            set => SetProperty(ref warning, value);
        }
        private VipPackage selectVipPackage;
        public VipPackage SelectVipPackage
        {
            get => selectVipPackage;
            set => SetProperty(ref selectVipPackage, value);
        }
        private VipPackage vipPackage1;
        /// <summary>
        /// VipPackage1 to VipPackage3 hold ids 1 to 3 as built by GetPackage and stay null until
        /// loading succeeds.
        /// </summary>
        public VipPackage VipPackage1
        {
            get => vipPackage1;
            set => SetProperty(ref vipPackage1,value);
        }
        private VipPackage vipPackage2;
        public VipPackage VipPackage2
        {
            get => vipPackage2; 
            set=>SetProperty(ref vipPackage2,value);
        }
        private VipPackage vipPackage3;
        public VipPackage VipPackage3
        {
            get => vipPackage3; 
            set=>SetProperty(ref vipPackage3, value);
        }
        private bool paymentWeixin = true;
        /// <summary>
        /// True requests the GetPayCode type, false GetAliPays; each change triggers a new request.
        /// </summary>
        public bool PaymentWeixin
        {
            get => paymentWeixin;
            set => SetProperty(ref paymentWeixin, value);
        }
        private string paymentQrUrl;

        public string PaymentQrUrl
        {
            get => paymentQrUrl;
            set => SetProperty(ref paymentQrUrl, value);
        }
        private string tipMessage = "请扫描支付";

        public string TipMessage
        {
            get => tipMessage;
            set => SetProperty(ref tipMessage, value);
        }
        /// <summary>
        /// Reset to false at the start of every request, so it describes only the latest one.
        /// </summary>
        public bool AliPaysPage { get; private set; } = false;

        public VipViewModel()
        {
            oldPaymentWeixin = paymentWeixin;
            // The true argument pushes the current value at once; DialogResult is still null then,
            // so nothing happens until a result is set.
            this.ObserveProperty(o => o.DialogResult,true).Subscribe(x=> {
                if(x.HasValue)
                {
                    CloseAction.Invoke();
                    // Cancelling stops the poller and countdown of the shown code.
                    tokenSource?.Cancel();
                }
            }).AddTo(Disposables);
            // The initial push runs while SelectVipPackage is null, so no request is made; later
            // switches fetch a code on the thread pool.
            this.ObserveProperty(o => o.PaymentWeixin, true).Subscribe(x =>
            {
                if (SelectVipPackage != null)
                {
                    Task.Run(async () =>
                    {
                        await GetPaymentQRAsync();
                    });
                }
            }).AddTo(Disposables);
            // Repeated selections of the same package with the same method are dropped by the
            // check in GetPaymentQRAsync.
            this.ObserveProperty(o => o.SelectVipPackage, true).Subscribe(x =>
            {
                if(x!=null)
                {
                    Task.Run(async () =>
                    {
                        await GetPaymentQRAsync();
                    });
                }
            }).AddTo(Disposables);

            // More than 18250 days shows the warning; package loading still continues.
            if (UserConfig.Instance.PackDay>18250)
            {
                ShowWarning = true;
                Warning = "您已是为永久会员了，无须再购买了！";
            }
            
            Loading = true;
            // Packages load off the UI thread after a 100 ms delay. Only when all three ids arrive
            // is package 3 selected, and that selection starts the first code request through the
            // observer above.
            Task.Factory.StartNew(async () =>
            {
                await Task.Delay(100);
                var res= await GetPackage();
                if(res)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        SelectVipPackage = VipPackage3;
                    });
                }
            });
        }

        /// <summary>
        /// A new command is created on each access; setting false closes the dialog through the
        /// DialogResult observer.
        /// </summary>
        public ReactiveCommand CloseCmd => new ReactiveCommand().WithSubscribe(() =>
        {
            DialogResult = false;
        }).AddTo(Disposables);
        /// <summary>
        /// 打开 url
        /// </summary>
        public ReactiveCommand<string> OpenUrlCmd => new ReactiveCommand<string>().WithSubscribe(s =>
        {
            OpenUrl(s);
        }).AddTo(Disposables);
        /// <summary>
        /// A direct Process.Start is tried first; on failure it falls back to shell execute on
        /// Windows, xdg-open on Linux or open on macOS, and rethrows elsewhere.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(url);
            }
            catch
            {
                // hack because of this: https://github.com/dotnet/corefx/issues/10361
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    System.Diagnostics.Process.Start("xdg-open", url);
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    System.Diagnostics.Process.Start("open", url);
                }
                else
                {
                    throw;
                }
            }
        }
        /// <summary>
        /// Resetting oldPackageId to 0 makes the recorded pair differ from any loaded package (ids
        /// 1 to 3), so the same package and method are requested again.
        /// </summary>
        public AsyncReactiveCommand PaymentQRCmd => new AsyncReactiveCommand().WithSubscribe(() =>
        {
            oldPackageId = 0;
            return GetPaymentQRAsync();
        }).AddTo(Disposables);
        private async Task GetPaymentQRAsync()
        {
            lock (requestLock)
            {
                // Example: after (3, true) is recorded, selecting package 3 again returns here,
                // while switching to Alipay gives (3, false), which differs, is recorded and
                // proceeds.
                if (SelectVipPackage == null ||
                    (SelectVipPackage.Id == oldPackageId && oldPaymentWeixin == paymentWeixin)
                    )
                {
                    return;
                }
                else
                {
                    oldPaymentWeixin = paymentWeixin;
                    oldPackageId = SelectVipPackage.Id;
                }
            }
            AliPaysPage = false;
            // ptype is both the API type of the payment request and the pay_type later sent by the
            // poller.
            string ptype = PaymentWeixin ? "GetPayCode" : "GetAliPays";

            Application.Current.Dispatcher.Invoke(() =>
            {
                Loading = true;
                ShowRefresh = false;
            });
            if (ptype== "GetAliPays")
            {
                // Only the Alipay path fetches the config first, to learn whether payment goes
                // through a web page.
                var (isSuccess, content) = await UrlHelp.GetAsync(UrlHelp.BaseUrl+ "?class=System&type=GetConfig&token=YOUR_API_TOKEN&soft_type=" + UrlHelp.SoftType + "&&packagename=" + UrlHelp.Packagename + "&version=" + Config.Instance.Version, 2);
                // Without the config no code is fetched: the spinner stops and the refresh button,
                // which clears the recorded pair, asks again.
                if (!isSuccess || string.IsNullOrEmpty(content))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Loading = false;
                        ShowRefresh = true;
                    });
                    return;
                }
                    JsonElement doc = JsonSerializer.Deserialize<JsonElement>(content);
                    JsonElement val;
                    // AliPaysPage becomes true only when success is true and result.engine equals
                    // "official"; if success is missing or false, the QR flow is used.
                    if (doc.TryGetProperty("success", out val))
                    {
                        if (val.GetBoolean() == true)
                        {
                            if (doc.GetProperty("result").GetProperty("engine").GetString() == "official")
                            {
                                AliPaysPage = true;
                            }
                        }
                    }
            }
            // Orders a payment for the selected package and current user.
            var (isSuccess2, content2) = await UrlHelp.GetAsync(UrlHelp.BaseUrl+string.Format("?class=Pays&type={0}&token=YOUR_API_TOKEN&soft_type={1}&user_id={2}&pack_id={3}&packagename={4}&version={5}&mac_id=", ptype, UrlHelp.SoftType, UserConfig.Instance.Uid, SelectVipPackage.Id, UrlHelp.Packagename, Config.Instance.Version), 2);
            // The spinner stops whether or not the request succeeded.
            Application.Current.Dispatcher.Invoke(() => Loading = false);
            if (!isSuccess2 || string.IsNullOrEmpty(content2))
            {
                LogUtil.Error("获取支付 URL 失败");
                Application.Current.Dispatcher.Invoke(() => ShowRefresh = true);
                return;
            }

            JsonElement pjson = JsonSerializer.Deserialize<JsonElement>(content2);
            JsonElement jval;
            // An explicit success of false returns with the old code and no refresh prompt; a
            // missing success field continues and expects a url.
            if (pjson.TryGetProperty("success", out jval))
            {
                if (jval.GetBoolean() == false)
                {
                    return;
                }
            }
            // The web page path starts no poller or countdown.
            if (AliPaysPage)
            {
                //打开支付宝支付界面，跳转打开官方支付网页
                PaymentQrUrl = pjson.GetProperty("url").GetString();
                //取消非相同页面二维码轮训
                if (tokenSource != null && !tokenSource.IsCancellationRequested)
                {
                    // A replacement, not an expiry: no refresh prompt over the browser message.
                    expireCancel = false;
                    tokenSource.Cancel();
                }
                // Opens the page with the OS default handler, then clears the code and shows a
                // notice that payment happens on the web page.
                OpenUrl(PaymentQrUrl);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PaymentQrUrl = null;
                    TipMessage = "";
                    ShowWarning = true;
                    Warning = "支付宝支付将在网页进行，支付完成后会员自动开通";
                });
                return;
            }

            //切换支付方式时刷新二维码
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Updated on the UI thread, and the prompt text is reset for the new code.
                PaymentQrUrl = pjson.GetProperty("url").GetString();
                TipMessage = "请扫描支付";
            });
            int lifetime = 300;
            // 300 × 1000 = 300000 ms: the source cancels itself after five minutes, which ends
            // polling and the countdown.
            CancellationTokenSource newTokenSource= new CancellationTokenSource(lifetime * 1000);
            // The swap is one step, so of two codes that arrive together each replaced source is
            // cancelled below, and no polling or countdown is left running.
            var replaced = Interlocked.Exchange(ref tokenSource, newTokenSource);
            if (replaced != null)
            {
                // A replaced source that has already expired needs no cancel.
                if (!replaced.Token.IsCancellationRequested)
                {
                    //取消非相同页面二维码轮训
                    expireCancel = false;
                    replaced.Cancel();
                }
            }
            // Runs on every cancellation of this token: timeout, replacement or a dialog result.
            // The true flag asks for the callback to run through the captured synchronization
            // context when one exists.
            newTokenSource.Token.Register(() =>
            {
                OnCodeCancelled();
            }, true);

            // Not awaited, so polling runs in the background. PollPayment sets expireCancel, so
            // from here a timeout shows the refresh prompt.
            PollPayment(pjson.GetProperty("out_trade_no").GetString(), ptype, newTokenSource.Token);

            // Tick l arrives about l + 1 seconds in, so the text reads 299 after the first second
            // and counts down toward 0 as the token nears expiry; the token ends the subscription.
            Observable.Interval(TimeSpan.FromSeconds(1)).ObserveOnUIDispatcher().Subscribe(l => 
            {
                if(l<= lifetime)
                {
                    Application.Current.Dispatcher.Invoke(() => TipMessage = string.Format("还剩 {0} 秒", lifetime - l - 1));
                }
 
            }, newTokenSource.Token);
        }
        /// <summary>
        /// Always clears Loading; only an expiry, as flagged by expireCancel, then offers a
        /// refresh.
        /// </summary>
        private void OnCodeCancelled()
        {
            Application.Current.Dispatcher.Invoke(() => Loading = false);
            if(!expireCancel)
            {
                return;
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                ShowRefresh = true;
                TipMessage = "点击刷新二维码";
            });
        }
        /// <summary>
        /// Polls one order until it is paid or the token is cancelled.
        /// </summary>
        private void PollPayment(string outTradeNo, string payType,CancellationToken cancellation)
        {
            // Set before the loop starts, so from now on a timeout counts as expiry.
            expireCancel = true;
            // The token stops the task from starting if already cancelled and is checked before
            // each poll; an in-flight GetAsync is not given it and runs to completion first.
            Task.Factory.StartNew(async() =>
            {
                while(!cancellation.IsCancellationRequested)
                {
                    (bool isSuccess, string content) = await UrlHelp.GetAsync(UrlHelp.BaseUrl + "?class=Pays&type=Polling&token=YOUR_API_TOKEN&soft_type="+ UrlHelp.SoftType + "&out_trade_no=" + outTradeNo + "&pay_type=" + payType, 0);
                    // A network failure, a missing success field or any status other than
                    // "success" waits 1.5 seconds and polls again.
                    if (!isSuccess)
                    {
                        await Task.Delay(1500);
                        continue;
                    }
                    JsonElement doc = JsonSerializer.Deserialize<JsonElement>(content);
                    JsonElement val;
                    if (!doc.TryGetProperty("success", out val))
                    {
                        await Task.Delay(1500);
                        continue;
                    }
                    // GetProperty throws if result or status is absent, which ends the poller's
                    // task.
                    JsonElement status = doc.GetProperty("result").GetProperty("status");
                    if (status.ToString() != "success")
                    {
                        await Task.Delay(1500);
                        continue;
                    }
                    // User info is refreshed before the dialog closes.
                    await UrlHelp.GetUserInfoAsync();
                    Application.Current.Dispatcher.Invoke(() => {
                        // True closes the dialog and cancels the token through the constructor's
                        // observer; the ReloadUserInfo message goes to other subscribers.
                        DialogResult = true;
                        MessageBroker.Default.Publish("ReloadUserInfo");
                    });
                    break;
                }
            }, cancellation);
        }
        /// <summary>
        /// Fills VipPackage1 to VipPackage3 from the price list; true only when three matching
        /// entries were read.
        /// </summary>
        private async Task< bool> GetPackage()
        {
            // The ticks value makes every query string unique.
            var(isSuccess, content) = await UrlHelp.GetAsync(UrlHelp.BaseUrl + String.Format("?class=System&type=GetMemberPrice&token=YOUR_API_TOKEN&soft_type={0}&t={1}", UrlHelp.SoftType, DateTime.Now.Ticks), 2);
            // Loading is cleared before parsing, on both success and failure.
            Application.Current.Dispatcher.Invoke(() => Loading = false);
            if (!isSuccess || string.IsNullOrEmpty(content))
            {
                LogUtil.Error("请求 URL 失败");
                return false;
            }
            JsonElement doc = JsonSerializer.Deserialize<JsonElement>(content);
            JsonElement val;
            if(!doc.TryGetProperty("success", out val)|| !val.GetBoolean())
            {
                LogUtil.Error("获取产品 suc 失败");
                return false;
            }
            int count = 0;
            foreach (JsonElement i in doc.GetProperty("result").EnumerateArray())
            {
                // id and total_price must be JSON strings; GetString throws for other kinds.
                var id = Convert.ToInt32(i.GetProperty("id").GetString());
                var name= i.GetProperty("name").GetString();
                var price = Convert.ToDouble(i.GetProperty("total_price").GetString());
                if (id == 3)
                {
                    count++;
                    // Prices are derived from the server price: at 30, OriginalPrice is 300 and
                    // Savemoney 270; package 2 uses ×5 and ×4, package 1 uses ×2 and ×1.
                    VipPackage vipPackage3 = new VipPackage() { Id = id, Name=name, Price = price, Abgimg = "/Resources/Img/user/m/bg3.png", Bgimg = "/Resources/Img/user/m/bg.png", Icon="/Resources/Img/user/m/s3.png", Discount = "1折",OriginalPrice=price * 10, Savemoney = price * 9 };
                    Application.Current.Dispatcher.Invoke(() => VipPackage3 = vipPackage3);

                }
                else if (id == 2)
                {
                    count++;
                    VipPackage vipPackage2 = new VipPackage() { Id = id, Name=name, Price = price, Discount = "2折", OriginalPrice = price * 5, Savemoney = price * 4, Abgimg = "/Resources/Img/user/m/bg2.png", Bgimg = "/Resources/Img/user/m/bg.png", Icon = "/Resources/Img/user/m/s2.png" };
                    Application.Current.Dispatcher.Invoke(() => VipPackage2 = vipPackage2);
                }
                else if (id == 1)
                {
                    count++;
                    VipPackage vipPackage1 = new VipPackage() { Id = id, Name=name, Price = price, Discount = "5折", OriginalPrice = price * 2, Savemoney = price, Abgimg = "/Resources/Img/user/m/bg1.png", Bgimg = "/Resources/Img/user/m/bg.png", Icon = "/Resources/Img/user/m/s1.png" };
                    Application.Current.Dispatcher.Invoke(() => VipPackage1 = vipPackage1);
                }
            }
            // count rises for each entry with id 1, 2 or 3, and other ids are ignored.
            return count == 3;
        }
    }
}
