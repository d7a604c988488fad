/*
 * Runs the main window's state: it holds the user's login and VIP display state, switches the
 * content region between the GIF tool views, and shows the login, VIP, settings and update
 * dialogs. Most dialogs reuse one shared CustomDialog whose Content is swapped before each show;
 * each view model's CloseAction hides that same instance. Login state is seeded from UserConfig,
 * refreshed in the background by CheckVip, and refreshed again after a login dialog closes, a
 * "ReloadUserInfo" broker message arrives or a VIP purchase is polled. Logging out clears it and
 * publishes "novip".
 */
using GifClient.Util;
using GifClient.Views;
using MahApps.Metro.Controls.Dialogs;
using Polly;
using Prism.Regions;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using Reactive.Bindings.Notifiers;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace GifClient.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        private readonly IRegionManager _regionManager;

        public IDialogCoordinator DialogCoordinator { get; set; }

        /// <summary>
        /// Shared by the login, VIP, settings and update dialogs. The zero content margin and
        /// transparent background let each hosted view draw its own frame.
        /// </summary>
        readonly CustomDialog dialog = new CustomDialog() { DialogContentMargin = new GridLength(0), Background = System.Windows.Media.Brushes.Transparent };

        public MainViewModel(IRegionManager regionManager, IDialogCoordinator dialogCoordinator)
        {
            // The stored region manager is used only by MyNavigate to swap views in
            // "ContentRegion".
            _regionManager = regionManager;
            DialogCoordinator = dialogCoordinator;

            //登录
            LoginCmd = new AsyncReactiveCommand().WithSubscribe(() => OpenLoginAsync()).AddTo(Disposables);

            //开通会员
            VipCmd = new AsyncReactiveCommand().WithSubscribe(OpenVipAsync).AddTo(Disposables);

            //退出
            LogoutCmd = new AsyncReactiveCommand().WithSubscribe(LogoutAsync).AddTo(Disposables);

            //检查更新
            CheckUpdateCmd = new AsyncReactiveCommand().WithSubscribe(() => CheckUpdate()).AddTo(Disposables);

            //设置菜单
            SettingCmd = new AsyncReactiveCommand<string>().WithSubscribe(s => SettingAsync(s)).AddTo(Disposables);

            // Fire-and-forget on a pool thread, so the constructor does not wait for the network;
            // CheckVip marshals its UI updates back through the Dispatcher.
            _ = Task.Run(async () => await CheckVip());

            MessageBroker.Default.Subscribe<string>(x =>
            {
                // Any other string published on the broker is ignored by this handler.
                if (x == "ReloadUserInfo")
                {
                    Login.UserPhoto = UserConfig.Instance.Photo;
                    Login.Nickname = UserConfig.Instance.Nickname;
                    Login.PackDay = UserConfig.Instance.PackDay;
                    Login.IsLogin = true;
                    // A local dialog instance, so this message can appear without replacing
                    // whatever the shared dialog is showing.
                    CustomDialog dialog = new CustomDialog() { DialogContentMargin = new GridLength(0), Background = System.Windows.Media.Brushes.Transparent };
                    MsgViewModel vm = new MsgViewModel { Text = "恭喜您成为GIF制作高级版VIP，软件功能将无限制使用。", ButtonText1Show = false, ButtonText2Show = true, ButtonText2 = "关闭", CloseAction = async () => await DialogCoordinator.HideMetroDialogAsync(this, dialog) };
                    dialog.Content = new MsgView { DataContext = vm };
                    _ = DialogCoordinator.ShowMetroDialogAsync(this, dialog);
                }
            }).AddTo(Disposables);

            // Seeds the display from the persisted config. Unlike the refresh paths, IsLogin here
            // comes from the stored flag rather than being forced to true.
            Login.UserPhoto = UserConfig.Instance.Photo;
            Login.Nickname = UserConfig.Instance.Nickname;
            Login.PackDay = UserConfig.Instance.PackDay;
            Login.IsLogin = UserConfig.Instance.IsLogin;
        }

        private ReactiveCommand<string> navigateCommand;
        /// <summary>
        /// Created lazily on first binding access and added to Disposables at that point.
        /// </summary>
        public ReactiveCommand<string> NavigateCommand => navigateCommand ??= new ReactiveCommand<string>().WithSubscribe(x => MyNavigate(x)).AddTo(Disposables);

        /// <summary>
        /// Maps short menu codes to registered view names; an unrecognised code navigates nowhere.
        /// </summary>
        private void MyNavigate(string x)
        {
            if (x == "hc")
            {
                _regionManager.RequestNavigate("ContentRegion", "GenerateView", NavigationComplete);
            }
            else if (x == "v2g")
            {
                _regionManager.RequestNavigate("ContentRegion", "Video2GifView", NavigationComplete);
            }
            else if (x == "pt")
            {
                _regionManager.RequestNavigate("ContentRegion", "PuzzleView", NavigationComplete);
            }
            else if (x == "bj")
            {
                _regionManager.RequestNavigate("ContentRegion", "EditorView", NavigationComplete);
            }
            else if (x == "cj")
            {
                _regionManager.RequestNavigate("ContentRegion", "CropView", NavigationComplete);
            }
            else if (x == "ys")
            {
                _regionManager.RequestNavigate("ContentRegion", "CompressionView", NavigationComplete);
            }
        }

        private void NavigationComplete(NavigationResult result)
        {
            // Matches the bare view name passed to RequestNavigate. DoType therefore changes only
            // after a navigation completes, and is left unchanged for any other URI.
            if (result.Context.Uri.OriginalString == "GenerateView")
            {
                DoType = DoType.Generate;
            }
            else if (result.Context.Uri.OriginalString == "Video2GifView")
            {
                DoType = DoType.Video2Gif;
            }
            else if (result.Context.Uri.OriginalString == "PuzzleView")
            {
                DoType = DoType.GifPuzzle;
            }
            else if (result.Context.Uri.OriginalString == "EditorView")
            {
                DoType = DoType.GifEditor;
            }
            else if (result.Context.Uri.OriginalString == "CropView")
            {
                DoType = DoType.GifCrop;
            }
            else if (result.Context.Uri.OriginalString == "CompressionView")
            {
                DoType = DoType.GifCompression;
            }
        }


        DoType doType;

        public DoType DoType
        {
            get { return doType; }
            set { SetProperty(ref doType, value); }
        }

        /// <summary>
        /// Mutated in place by every login path rather than replaced, so bindings to its members
        /// update without Login itself raising a change.
        /// </summary>
        LoginInfo logininfo = new LoginInfo();

        public LoginInfo Login
        {
            get { return logininfo; }
            set { SetProperty(ref logininfo, value); }
        }

        public AsyncReactiveCommand LoginCmd { get; }

        /// <summary>
        /// Does nothing when already logged in. With govip true, a successful login continues
        /// straight into OpenVipAsync.
        /// </summary>
        public async Task OpenLoginAsync(bool govip = false)
        {
            if (!Login.IsLogin)
            {
                LoginViewModel vm = new LoginViewModel();
                vm.CloseAction = async () =>
                {
                    // Hides the dialog before copying the profile, so a following VIP dialog can
                    // reuse the same shared instance.
                    await DialogCoordinator.HideMetroDialogAsync(this, dialog);
                    if (vm.DialogResult == true)
                    {
                        Login.UserPhoto = UserConfig.Instance.Photo;
                        Login.Nickname = UserConfig.Instance.Nickname;
                        Login.PackDay = UserConfig.Instance.PackDay;
                        Login.IsLogin = true;
                        if (govip)
                        {
                            // Invoke runs OpenVipAsync on the UI thread and returns its Task,
                            // which is then awaited.
                            await Application.Current.Dispatcher.Invoke(OpenVipAsync);
                        }
                    }
                };
                dialog.Content = new LoginView() { DataContext = vm };
                await DialogCoordinator.ShowMetroDialogAsync(this, dialog);
            }
        }

        public AsyncReactiveCommand LogoutCmd { get; }

        public async Task LogoutAsync()
        {
            // Built before UserConfig.Delete, so the request still carries the user id and open
            // key that deletion discards.
            string url = UrlHelp.BaseUrl + string.Format("?class=WeChat&type=Logout&token=YOUR_API_TOKEN&soft_type={0}&user_id={1}&open_key={2}&t={3}", UrlHelp.SoftType, UserConfig.Instance.Uid, UserConfig.Instance.OpenKey, DateTime.Now.Ticks);
            UserConfig.Delete();
            Login.UserPhoto = "";
            Login.Nickname = "登录";
            Login.PackDay = 0;
            Login.IsLogin = false;
            // Tells broker subscribers to drop VIP-only state right away, without waiting for the
            // server call.
            MessageBroker.Default.Publish("novip");
            // StartNew with an async lambda yields a task of a task. Awaiting the outer one waits
            // only until the inner request has started, so the UI is already reset while the call
            // is in flight.
            await Task.Factory.StartNew(async () =>
            {
                // One attempt plus two retries after 5 ms and 10 ms, three tries at most.
                // ExecuteAndCaptureAsync records the final failure instead of throwing it.
                await Policy.Handle<Exception>().WaitAndRetryAsync(new[] { TimeSpan.FromMilliseconds(5), TimeSpan.FromMilliseconds(10) }).ExecuteAndCaptureAsync(async () =>
                {
                    using var http = new HttpClient();

                    await http.GetAsync(url);
                });
            });
        }

        //检查VIP
        private async Task CheckVip()
        {
            // The 1.5 s delay happens before any config check. If no user id is stored, the method
            // returns with the display left as seeded.
            await Task.Delay(1500);
            if (string.IsNullOrWhiteSpace(UserConfig.Instance.Uid))
            {
                return;
            }

            bool result = await UrlHelp.GetUserInfoAsync();
            if (result)
            {
                // This runs on a pool thread, so the Login changes are marshalled to the UI
                // thread. A false result leaves the seeded values in place.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Login.UserPhoto = UserConfig.Instance.Photo;
                    Login.Nickname = UserConfig.Instance.Nickname;
                    Login.PackDay = UserConfig.Instance.PackDay;
                    Login.IsLogin = true;
                });
            }
        }

        public AsyncReactiveCommand VipCmd { get; }

        public async Task OpenVipAsync()
        {
            if (!Login.IsLogin)
            {
                // The true argument makes the login dialog reopen this method after a successful
                // login.
                await OpenLoginAsync(true);
                return;
            }

            // Users who are already VIP and not due for renewal get the NDVip view instead of the
            // purchase dialog.
            if (Login.IsVip && !Login.ShowRenew)
            {
                NDVipViewModel vm1 = new NDVipViewModel();
                vm1.CloseAction = async () =>
                {
                    await DialogCoordinator.HideMetroDialogAsync(this, dialog);
                };
                dialog.Content = new NDVipView() { DataContext = vm1 };
                await DialogCoordinator.ShowMetroDialogAsync(this, dialog);
                return;
            }

            VipViewModel vm = new VipViewModel();
            vm.CloseAction = async () =>
            {
                await DialogCoordinator.HideMetroDialogAsync(this, dialog);
                if (vm.DialogResult == true)
                {
                    Login.PackDay = UserConfig.Instance.PackDay;
                    if (vm.AliPaysPage)
                    {
                        // Polls about once a second for at most 120 s, roughly 120 checks. On the
                        // first positive CheckUserInfoAsync it updates PackDay and cancels the
                        // token, which ends the loop.
                        using var tokenSource = new System.Threading.CancellationTokenSource(120 * 1000);
                        await Task.Run(async () =>
                        {
                            while (!tokenSource.IsCancellationRequested)
                            {
                                await Task.Delay(1000);
                                if (await UrlHelp.CheckUserInfoAsync())
                                {
                                    Application.Current.Dispatcher.Invoke(() => Login.PackDay = UserConfig.Instance.PackDay);
                                    tokenSource.Cancel();
                                }
                            }

                        }, tokenSource.Token);
                    }
                }
            };
            dialog.Content = new VipView() { DataContext = vm };
            await DialogCoordinator.ShowMetroDialogAsync(this, dialog);
        }

        public AsyncReactiveCommand<string> SettingCmd { get; }

        private async Task SettingAsync(string s)
        {
            // The labels select history, feedback, contact, about or update; any other label does
            // nothing.
            switch (s)
            {
                case "历史记录":
                    dialog.Content = new HistoryView() { DataContext = new HistoryViewModel() { CloseAction = async () => await DialogCoordinator.HideMetroDialogAsync(this, dialog) } };
                    // Errors while showing the history and feedback dialogs are swallowed; the
                    // contact and about branches let them propagate to the command.
                    try
                    {
                        await DialogCoordinator.ShowMetroDialogAsync(this, dialog);
                    }
                    catch
                    {
                    }
                    break;
                case "问题反馈":
                    try
                    {
                        dialog.Content = new FeedbackView() { DataContext = new FeedbackViewModel() { CloseAction = async () => await DialogCoordinator.HideMetroDialogAsync(this, dialog) } };
                        await DialogCoordinator.ShowMetroDialogAsync(this, dialog);
                    }
                    catch
                    {
                    }
                    break;
                case "联系客服":
                    dialog.Content = new ContactView() { DataContext = new ContactViewModel() { CloseAction = async () => await DialogCoordinator.HideMetroDialogAsync(this, dialog) } };
                    await DialogCoordinator.ShowMetroDialogAsync(this, dialog);
                    break;
                case "关于我们":
                    dialog.Content = new AboutView() { DataContext = new AboutViewModel() { CloseAction = async () => await DialogCoordinator.HideMetroDialogAsync(this, dialog) } };
                    await DialogCoordinator.ShowMetroDialogAsync(this, dialog);
                    break;

                case "检查更新":
                    await CheckUpdate();
                    break;
                default:
                    break;
            }
        }

        public AsyncReactiveCommand CheckUpdateCmd { get; }

        async Task CheckUpdate()
        {
            var (success, result) = await UrlHelp.GetAsync(UrlHelp.BaseUrl + "?class=System&type=Upgrade&token=YOUR_API_TOKEN&soft_type=" + UrlHelp.SoftType + "&version=" + Config.Instance.Version + "&necessary=false");

            // A failed request returns silently and shows no dialog.
            if (!success)
            {
                return;
            }
            UpdateViewModel vm = new UpdateViewModel();
            using JsonDocument json = JsonDocument.Parse(result);
            var root = json.RootElement;
            var s = root.GetProperty("success").GetBoolean();
            // When the server reports no update, the dialog is still shown, with the view model's
            // NewVer, NewVersion and Url left at their defaults.
            if (s)
            {
                root.GetProperty("necessary").GetBoolean();
                vm.NewVer = true;
                vm.NewVersion = root.GetProperty("version").GetString();
                vm.Url = root.GetProperty("url").GetString();
            }
            vm.CloseAction = async () =>
            {
                await DialogCoordinator.HideMetroDialogAsync(this, dialog);
            };
            dialog.Content = new UpdateView() { DataContext = vm };
            await DialogCoordinator.ShowMetroDialogAsync(this, dialog);
        }
    }

    /// <summary>
    /// One value per content view, set by NavigationComplete to record which tool is on screen.
    /// </summary>
    public enum DoType
    {
        Generate,

        Video2Gif,

        GifPuzzle,

        GifEditor,

        GifCrop,

        GifCompression
    }

}
