/*
 * Loads one video file, shows a preview frame for the chosen time range, lets the user stack image
 * layers over it, and renders the range to a looping GIF with ffmpeg. AddAsync opens the video
 * with FFMediaToolkit, fits the preview with Utils.Scale, creates the VCont bitmap and sets a
 * default selection. Selection changes flow through an Rx pipeline into pos and wake a background
 * loop, which calls update to decode that frame into VCont on the UI dispatcher. StartGenerateCmd
 * chains a settings dialog, an optional tip dialog for non-VIP users and a result dialog whose
 * RunAction runs two ffmpeg passes (palettegen, then paletteuse) and records the output in a
 * LiteDB history. pos, drawnPos, vWidth, vHeight and Layers are the state these paths share.
 */
using FFMpegCore;
using FFMediaToolkit.Decoding;
using GifClient.Model;
using GifClient.Util;
using GifClient.Views;
using LiteDB;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using Reactive.Bindings.Notifiers;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static GifClient.Util.Utils;

namespace GifClient.ViewModels
{
    public class Video2GifViewModel:ViewModelBase
    {
        /// <summary>
        /// Auto-reset signal from the selection pipeline and AddAsync to the worker loop; several
        /// Set calls before the loop wakes collapse into a single update.
        /// </summary>
        AutoResetEvent resetEvent;
        /// <summary>
        /// Frame size of the loaded video in pixels, set by AddAsync; it drives preview fitting,
        /// logo sizing and the ffmpeg scale expression, and stays 0 until a video is loaded.
        /// </summary>
        int vWidth, vHeight;
        IDialogCoordinator _dialogCoordinator;
        /// <summary>
        /// Size of the area the preview may fill, written by SetCWH and read by AddAsync when
        /// fitting a new video.
        /// </summary>
        public ReactivePropertySlim<double> ActualHeight { get; } = new ReactivePropertySlim<double>(0);

        public ReactivePropertySlim<double> ActualWidth { get; } = new ReactivePropertySlim<double>(0);
        /// <summary>
        /// Displayed preview size, the fitted width and height from Utils.Scale.
        /// </summary>
        public ReactivePropertySlim<double> VidoeWidth { get; } = new ReactivePropertySlim<double>(0);
        public ReactivePropertySlim<double> VidoeHeight { get; } = new ReactivePropertySlim<double>(0);
        /// <summary>
        /// Starts hidden for VIP users and shown otherwise; the broker message handler changes it
        /// later.
        /// </summary>
        WatermarkState watermark = UserConfig.Instance.IsVip ? WatermarkState.Hide : WatermarkState.Show;
        public ReactiveProperty<string> VFile { get; } = new();

        public  Video2GifViewModel(IDialogCoordinator dialogCoordinator)
        {
            _dialogCoordinator = dialogCoordinator;
            Layers = new ReactiveCollection<GLayer>();
            resetEvent = new AutoResetEvent(false);

            // Start and end changes are merged, so whichever edge moved last becomes the previewed
            // frame; passing true emits the current values on subscribe, and the 100 ms delay runs
            // the callback off the UI thread.
            this.ObserveProperty(o => o.SelectionStart, true)
    .Merge(this.ObserveProperty(p => p.SelectionEnd, true))
    .DistinctUntilChanged()
    .Delay(TimeSpan.FromMilliseconds(100))
    .Subscribe(x => { pos = x; resetEvent.Set(); });

            // Long-running worker: each wake calls update, and the loop ends after the wake that
            // follows disposal.
            Task.Factory.StartNew(() =>
            {
                do
                {
                    resetEvent.WaitOne();
                    Task.Delay(100);
                    update();
                }
                while (!Disposables.IsDisposed);
            });
            // Disposal wakes the waiting loop, which then sees Disposables disposed and ends.
            Disposable.Create(() => resetEvent.Set()).AddTo(this.Disposables);

            // Only the exact string "isvip" switches to VIP limits (no watermark, MaxValue 120);
            // any other string published on the broker switches back to watermark shown and
            // MaxValue 15.
            MessageBroker.Default.Subscribe<string>(x =>
            {
                if (x == "isvip")
                {
                    Watermark = WatermarkState.Hide;
                    MaxValue = 120;
                }
                else
                {
                    Watermark = WatermarkState.Show;
                    MaxValue = 15;
                }
            }).AddTo(this.Disposables);
        }


        public IDialogCoordinator DialogCoordinator
        {
            get => _dialogCoordinator;
            set => _dialogCoordinator = value;
        }

        bool init;
        public bool Init
        {
            get => init;
            set => SetProperty(ref init, value);
        }

        int fpsTip;
        public int FPSTip
        {
            get => fpsTip;
            set => SetProperty(ref fpsTip, value);
        }
        string fps;
        public string FPS
        {
            get => fps;
            set => SetProperty(ref fps, value);
        }


        string osiz;
        public string Osiz
        {
            get => osiz;
            set => SetProperty(ref osiz, value);
        }

        TimeSpan start;
        public TimeSpan SelectionStart
        {
            get => start;
            set => SetProperty(ref start, value);
        }

        TimeSpan end;
        public TimeSpan SelectionEnd
        {
            get => end;
            set => SetProperty(ref end, value);
        }
        TimeSpan maxTime;
        public TimeSpan MaxTime
        {
            get => maxTime;
            set => SetProperty(ref maxTime, value);
        }

        /// <summary>
        /// Starts with the same VIP/non-VIP pair of values that the broker handler assigns.
        /// </summary>
        int maxValue = UserConfig.Instance.IsVip ? 120 : 15;
        public int MaxValue
        {
            get => maxValue;
            set => SetProperty(ref maxValue, value);
        }

        bool loading;
        public bool Loading
        {
            get => loading;
            set => SetProperty(ref loading, value);
        }
        double scale;
        public double Scale
        {
            get => scale;
            set => SetProperty(ref scale, value);
        }

        public WatermarkState Watermark
        {
            get => watermark;
            set => SetProperty(ref watermark, value);
        }

        /// <summary>
        /// Sentinel of one day, so it differs from any early pos and the first update always draws.
        /// </summary>
        TimeSpan drawnPos = TimeSpan.FromDays(1.0);
        /// <summary>
        /// Position to preview; written from the Rx callback thread and by AddAsync, read by update
        /// on the worker thread.
        /// </summary>
        TimeSpan pos = TimeSpan.Zero;

        public ReactiveCollection<GLayer> Layers { get; } 

        /// <summary>
        /// Frame-sized Bgr24 bitmap that update decodes into; update does nothing while it is null.
        /// </summary>
        WriteableBitmap? vCont;
        public WriteableBitmap? VCont
        {
            get => vCont;
            set => SetProperty(ref vCont, value);
        }
        MediaFile? mediaFile;
        public MediaFile? MediaFile
        {
            get => mediaFile;
            set => mediaFile = value;
        }
        public double DpiX { set; get; }
        public double DpiY { get; set; }



        /// <summary>
        /// Each read of this property builds a new command and registers it in Disposables.
        /// </summary>
        public AsyncReactiveCommand<DragEventArgs> DropUploadCmd
        {
            get
            {
                return new AsyncReactiveCommand<DragEventArgs>().WithSubscribe(x => DropUploadAsync(x)).AddTo(Disposables);
            }
        }


        /// <summary>
        /// Only file drops are handled; extensions are matched case-insensitively against the four
        /// video types, and only the first matching file is loaded, so other data or a drop without
        /// videos changes nothing.
        /// </summary>
        public async Task DropUploadAsync(DragEventArgs e)
        {

            if (e.Data.GetData(DataFormats.FileDrop) is not string[] fileInfoPath)
            {
                return;
            }
            if (fileInfoPath.Length == 0)
            {
                return;
            }

            string[] media = [".mp4", ".mov", ".avi", ".wmv"];
            var videos = fileInfoPath.Where(s => media.Contains(Path.GetExtension(s).ToLowerInvariant())).ToList();
            if (videos.Count == 0)
            {
                return;
            }


            Loading = true;
            await AddAsync(videos[0]);
        }


        /// <summary>
        /// Shows the copy cursor for any file drop, video or not; filtering happens in
        /// DropUploadAsync.
        /// </summary>
        public ReactiveCommand<DragEventArgs> DragEnterCmd
        {
            get
            {
                return new ReactiveCommand<DragEventArgs>().WithSubscribe(e =>
                {
                    e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
                }).AddTo(Disposables);
            }
        }


        public AsyncReactiveCommand OpenGifFileCmd
        {
            get
            {
                return new AsyncReactiveCommand().WithSubscribe(OpenGifFileAsync).AddTo(Disposables);
            }
        }

        /// <summary>
        /// Single-file picker for the same four video extensions; cancelling leaves the current
        /// state untouched.
        /// </summary>
        async Task OpenGifFileAsync()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "视频|*.mp4;*.avi;*.wmv;*.mov";
            dlg.Multiselect = false;
            if (dlg.ShowDialog() != true)
            {
                return;
            }


            Loading = true;
            await AddAsync(dlg.FileName);
        }


        /// <summary>
        /// Files over 100 * 1024 * 1024 = 104,857,600 bytes are refused with a message dialog and
        /// Loading is cleared; otherwise the video is opened and the preview and selection are
        /// reset.
        /// </summary>
        async Task AddAsync(string fn)
        {


            CustomDialog dialog;

            FileInfo f = new FileInfo(fn);
            if (f.Length > 100 * 1024 * 1024)
            {
                Loading = false;
                dialog = new CustomDialog() { DialogContentMargin = new GridLength(0), Background = Brushes.Transparent };
                var vvm = new MsgViewModel() { Text = $"当前视频文件大小超出限制，请选择100MB以内的视频文件？", ButtonText2Show = true, ButtonText2 = "关闭",
                    CloseAction = async () =>
                    {
                        await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
                    }
                };
                dialog.Content = new MsgView() { DataContext = vvm };
                await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
                return;
            }


            if (!Directory.Exists(GModel.ProjectPath))
            {
                Directory.CreateDirectory(GModel.ProjectPath);
            }
            VFile.Value= fn;
            MediaFile = MediaFile.Open(fn);
            var info = MediaFile.Video.Info;
            // The frame size feeds Utils.Scale just below, whose first two results become the
            // preview size and whose last becomes Scale.
            vWidth = info.FrameSize.Width;
            vHeight = info.FrameSize.Height;

            (VidoeWidth.Value, VidoeHeight.Value, _, _, Scale) = Utils.Scale(ActualWidth.Value, ActualHeight.Value, vWidth, vHeight);

            Loading = false;
            Init = true;

            if (VCont != null)
            {
                VCont = null;
            }
            // The bitmap has the video's full frame size, not the preview size, so TryGetFrame can
            // write whole frames into it; the view scales it down.
            VCont = new WriteableBitmap(MediaFile.Video.Info.FrameSize.Width, MediaFile.Video.Info.FrameSize.Height, DpiX, DpiY, PixelFormats.Bgr24, null);
            // The new video is previewed from its first frame.
            pos = TimeSpan.Zero;
            // Draws the new video's frame even when the selection comes out as before.
            drawnPos = TimeSpan.FromDays(1.0);
            // Wakes the worker now, so the first frame is drawn even when the selection setters
            // below raise no change.
            resetEvent.Set();
            MaxTime = info.Duration;
            SelectionStart = TimeSpan.Zero;
            // Default range: 0–5 s for clips longer than 5 s, else 0–1 s; a 12 s clip gives 0–5 s
            // and a 3 s clip gives 0–1 s.
            if (MaxTime.TotalSeconds > 5)
            {
                SelectionEnd = TimeSpan.FromSeconds(5);
            }
            else
            {
                SelectionEnd = TimeSpan.FromSeconds(1);
            }
        }




        /// <summary>
        /// Forwards to the app-wide login command only for users who are not VIP.
        /// </summary>
        public ReactiveCommand LogInCmd
        {
            get
            {
                return new ReactiveCommand().WithSubscribe(() =>
                {
                    if (!UserConfig.Instance.IsVip)
                    {
                        App.AppVm.LoginCmd.Execute();
                    }
                }).AddTo(Disposables);
            }
        }



        /// <summary>
        /// Only the first chosen file (FileName) becomes a layer; the bitmap is opened just to read
        /// its size and is disposed at once.
        /// </summary>
        public ReactiveCommand AddLogoCmd
        {
            get
            {
                return new ReactiveCommand().WithSubscribe(() =>
                {
                    OpenFileDialog dlg = new OpenFileDialog();
                    dlg.Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp";
                    dlg.Multiselect = true;
                    if (dlg.ShowDialog() == true)
                    {
                        var fn = dlg.FileName;
                        using var image = new System.Drawing.Bitmap(dlg.FileName);
                        // Box sides are a quarter of the video's, capped at 100: a 1920x1080 video
                        // gives 100x100, a 320x240 one gives 80x60.
                        var (width, height, _, _, _) = Utils.Scale(Math.Min(vWidth * 0.25, 100), Math.Min(vHeight * 0.25, 100), image.Width, image.Height);
                        // X and Y are random values from 5 to 19, since Next excludes its upper
                        // bound.
                        GLayer item = new GLayer() { Id = Guid.NewGuid().ToString(), IsImg = true, Logo = fn, W = width, H = height, X = new Random().Next(5, 20), Y = new Random().Next(5, 20) };
                        Layers.Add(item);

                    }
                }).AddTo(Disposables);
            }
        }




        /// <summary>
        /// Removes the layer whose Id matches; an unknown Id leaves Layers as it is, and any
        /// exception is swallowed.
        /// </summary>
        public ReactiveCommand<string> DeletLayerCmd
        {
            get
            {
                return new ReactiveCommand<string>().WithSubscribe(x =>
                {
                    try
                    {
                        var g = Layers.FirstOrDefault(o => o.Id == x);
                        Layers.Remove(g);
                    }
                    catch
                    {
                    }
                }).AddTo(Disposables);
            }
        }



        /// <summary>
        /// Argument "no" skips the confirmation; otherwise nothing happens before a video is
        /// loaded, and only a confirmed dialog (DialogResult true) clears VFile and Init.
        /// </summary>
        public AsyncReactiveCommand<string> ReStartCmd
        {
            get
            {
                return new AsyncReactiveCommand<string>().WithSubscribe(async x =>
                {
                    if (x != "no")
                    {
                        if (!Init)
                        {
                            return;
                        }
                        var dialog = new CustomDialog() { DialogContentMargin = new GridLength(0), Background = Brushes.Transparent };
                        var vvm = new MsgViewModel() { Text = "正在制作GIF，开始新的GIF，设置不会保存，确定制作新的GIF吗", ButtonText1Show = true, ButtonText2Show = true, ButtonText1 = "确定", ButtonText2 = "暂不", CloseAction = async () => await _dialogCoordinator.HideMetroDialogAsync(this, dialog) };
                        dialog.Content = new MsgView() { DataContext = vvm };
                        await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
                        await dialog.WaitUntilUnloadedAsync();
                        if (vvm.DialogResult != true)
                        {
                            return;
                        }
                    }
                    VFile.Value= "";
                    Init = false;
                }).AddTo(Disposables);
            }
        }


        /// <summary>
        /// Runs the export flow in one reused dialog: settings, then for non-VIP users a tip, then
        /// the result view that performs the render.
        /// </summary>
        public AsyncReactiveCommand StartGenerateCmd
        {
            get
            {
                return new AsyncReactiveCommand().WithSubscribe(async () =>
                {

                    CustomDialog dialog = new CustomDialog() { DialogContentMargin = new GridLength(0), Background = Brushes.Transparent };

                    
                    var vm = new SaveSettingViewModel();
                    vm.CloseAction = async () => await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
                    vm.ChicunShow = vm.HuazhiShow = vm.LiucanShow = Visibility.Visible;

                    // The suggested name is the file-name part of Utils.GetName applied to the
                    // default name in the output directory.
                    vm.FileName.Value = Path.GetFileName(Utils.GetName(Path.Combine(vm.Outdir.Value, "未命名.gif")));

                    // Render layers are a separate list: VIP users get clones of their layers, so
                    // the sizing done in RunAction never touches Layers; non-VIP users get none of
                    // their own layers.
                    List<GLayer> layers = new List<GLayer>();
                    if (UserConfig.Instance.IsVip)
                    {
                        foreach (var g in Layers)
                        {
                            layers.Add(g.Clone() as GLayer);
                        }
                    }
                    // The watermark layer is marked by X = Y = -10, which RunAction treats as
                    // centered and square.
                    if (!UserConfig.Instance.IsVip || Watermark == WatermarkState.Show)
                    {
                        layers.Add(new GLayer() { Logo = Path.Combine(AppContext.BaseDirectory, "wlogo.png"), X = -10, Y = -10 });
                    }
                    dialog.Content = new SaveSettingView() { DataContext = vm };
                    
                    await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
                    await dialog.WaitUntilUnloadedAsync();
                    if (vm.DialogResult != true)
                    {
                        return;
                    }

                    // Tip dialog result: true opens the VIP command and stops, null stops, false
                    // continues to render with the watermark.
                    if (!UserConfig.Instance.IsVip)
                    {
                        var vvm = new VipTipViewModel();
                        vvm.CloseAction = async () => await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
                        dialog.Content = new VipTipView() { DataContext = vvm };
                        await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
                        await dialog.WaitUntilUnloadedAsync();
                        if (vvm.DialogResult == true)
                        {
                            App.AppVm.VipCmd.Execute();
                            return;
                        }
                        else if (vvm.DialogResult == null)
                        {
                            return;
                        }


                    }


                    // RunAction holds the whole render and is handed to the result dialog instead
                    // of being run here.
                    var rvm = new ResultViewModel();
                    rvm.CloseAction = async () => await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
                    rvm.FileName = vm.FileName.Value;
                    rvm.Outdir = vm.Outdir.Value;

                    rvm.RunAction = () =>
                    {
                        // Huazhi, Chicun and Liucan are indexes into fixed tables; quality
                        // 60/80/100 later gives bitrate 400 * quality, e.g. 80 gives 32000.
                        var quality = new int[] { 60, 80, 100 }[vm.Huazhi];
                        var outw = new int[] { 240, 360, 450, 480, 750, 1280 }[vm.Chicun];
                        // The longer side is set to outw and ffmpeg derives the other (-1); for
                        // Chicun 3 (480) a video whose longer side is already under 480 keeps its
                        // size. Example: 1920x1080 with Chicun 1 gives "360:-1".
                        var scale = vm.Chicun != 3 ? (vWidth < vHeight ? $"-1:{outw}" : $"{outw}:-1") : Math.Max(vWidth, vHeight) < outw ? $"{vWidth}:{vHeight}" : vWidth < vHeight ? $"-1:{outw}" : $"{outw}:-1";
                        // Watermark side in source pixels, chosen so it is about 100 px after
                        // scaling: 1920 wide to 360 gives 100 * 1920 / 360 ≈ 533; with an explicit
                        // "W:H" scale it stays 100.
                        var gw = 100;
                        var sides = scale.Split(':');
                        if (sides[0] == "-1")
                        {
                            gw = Convert.ToInt32(gw * vHeight / Convert.ToDouble(sides[1]));
                        }
                        else if (sides[1] == "-1")
                        {
                            gw = Convert.ToInt32(gw * vWidth / Convert.ToDouble(sides[0]));
                        }
                        // Two builders over the same trimmed range, one for each ffmpeg pass; the
                        // video is input 0 in both.
                        FFMpegArguments videoPaletteGen = FFMpegArguments
                            .FromFileInput(VFile.Value, true,
                            opt => opt
                            .Seek(SelectionStart)
                            .WithDuration(SelectionEnd - SelectionStart));

                        FFMpegArguments? gifGen = FFMpegArguments
                            .FromFileInput(VFile.Value, true,
                            opt => opt
                            .Seek(SelectionStart)
                            .WithDuration(SelectionEnd - SelectionStart));
                        // Each layer n adds "[n:v]scale=w:h[sn]" and overlays sn onto the previous
                        // result ([0:v] for the first, [v(n-1)] after), giving [vn]; layer files
                        // are added as inputs in the same order, so input n is layer n's image.
                        List<string> overlays = [];
                        int input = 1;
                        foreach (var g in layers)
                        {
                            string position;
                            // The watermark is centered with (W-w)/2:(H-h)/2 and made gw x gw.
                            if (g.X == -10 && g.Y == -10)
                            {
                                position = $"(W-w)/2:(H-h)/2";
                                g.W = gw;
                                g.H = gw;
                            }
                            else
                            {
                                // Other layers use their X and Y as pixel offsets in the source
                                // frame, since overlays are applied before scaling.
                                position = $"{Convert.ToInt32(g.X)}:{Convert.ToInt32(g.Y)}";
                            }
                            if (input == 1)
                            {
                                overlays.Add($"[{input}:v]scale={Convert.ToInt32(g.W)}:{Convert.ToInt32(g.H)}[s{input}];[0:v][s{input}]overlay={position}[v{input}]");
                            }
                            else
                            {
                                overlays.Add($"[{input}:v]scale={Convert.ToInt32(g.W)}:{Convert.ToInt32(g.H)}[s{input}];[v{input - 1}][s{input}]overlay={position}[v{input}]");
                            }
                            videoPaletteGen = videoPaletteGen.AddFileInput(g.Logo, true);
                            gifGen = gifGen.AddFileInput(g.Logo, true);
                            input++;
                        }
                        var outfile = Path.Combine(vm.Outdir.Value, vm.FileName.Value);
                        // ".gif" is appended unless the name already ends with it, in any letter
                        // case.
                        if (!outfile.ToLower().EndsWith(".gif"))
                        {
                            outfile += ".gif";
                        }
                        FileInfo f = new FileInfo(outfile);

                        // An existing output is deleted first; if deletion throws, the name is
                        // replaced with Utils.GetName's result for it and the path rebuilt.
                        if (f.Exists)
                        {
                            try
                            {
                                f.Delete();
                            }
                            catch
                            {
                                vm.FileName.Value = Path.GetFileName(Utils.GetName(Path.Combine(vm.Outdir.Value, vm.FileName.Value)));
                                outfile = Path.Combine(vm.Outdir.Value, vm.FileName.Value);
                            }
                        }
                        else
                        {
                            // A missing output directory is created only in the branch where the
                            // file did not exist.
                            if (!f.Directory.Exists)
                            {
                                f.Directory.Create();
                            }
                        }

                        // Without layers the filter is only the scale; with layers the overlay
                        // chain is followed by scaling [v{layers.Count}], the label of the last
                        // overlay, since each layer adds one overlay.
                        string filtercomplex = overlays.Count == 0 ? "-filter_complex scale=" + scale : $"-filter_complex {string.Join(",", overlays)},[v{layers.Count}]scale={scale}";

                        // The palette goes to a fixed file under the roaming AppData folder,
                        // overwritten on every render.
                        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GifAdvanced");
                        var palette = Path.Combine(dir, "palette.png");

                        if (!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                        // Pass 1 completes the scale filter with ":flags=lanczos" and builds the
                        // palette; Liucan picks 7, 10 or 15 fps, and Wait blocks the caller until
                        // ffmpeg exits.
                        videoPaletteGen.OutputToFile(palette, true, options => options
                            .WithCustomArgument(filtercomplex + ":flags=lanczos,palettegen")
                            .WithFramerate(new int[] { 7, 10, 15 }[vm.Liucan])
                        .WithVideoBitrate(400 * quality)).ProcessAsynchronously().Wait();

                        // The palette becomes input layers.Count + 1, after the video (0) and the
                        // layers (1..Count); pass 2 labels the scaled video [x] and maps it
                        // through that palette, and Loop(0) makes the GIF loop forever.
                        gifGen = gifGen.AddFileInput(palette, false);
                        gifGen.OutputToFile(outfile, true, options => options
                            .WithCustomArgument(filtercomplex + $"[x];[x][{layers.Count + 1}:v]paletteuse")
                            .Loop(0).WithFramerate(new int[] { 7, 10, 15 }[vm.Liucan])
                            .WithVideoBitrate(400 * quality)).ProcessAsynchronously().Wait();

                        // Only the header is read, to record the final GIF dimensions as "WxH".
                        SKImageInfo imageInfo = SKBitmap.DecodeBounds(outfile);
                        // History lives in Documents\GifAdvanced\data.db; CreateDirectory also
                        // returns the folder when it already exists, and the database is closed
                        // once the record is stored.
                        using (var db = new LiteDatabase(Path.Combine(Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GifAdvanced")).FullName, "data.db")))
                        {
                            var col = db.GetCollection<History>("History");

                            History history = new History() { Name = Path.GetFileNameWithoutExtension(outfile), Img = outfile, CreateTime = DateTime.Now, FileSize = new FileInfo(outfile).Length,Size= $"{imageInfo.Width}x{imageInfo.Height}" };

                            // The CreateTime index is created as unique.
                            col.EnsureIndex(x => x.CreateTime, true);

                            col.Insert(history);
                        }



                    };

                    dialog.Content = new ResultView() { DataContext = rvm };
                    await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
                    await dialog.WaitUntilUnloadedAsync();
                    // A confirmed result resets the view through ReStartCmd with "no", skipping
                    // its confirmation dialog.
                    if (rvm.DialogResult == true)
                    {
                        ReStartCmd.Execute("no");
                    }

                }).AddTo(Disposables);
            }
        }


        /// <summary>
        /// Clears IsSelected on every layer.
        /// </summary>
        public ReactiveCommand CancelSelectLayerCmd
        {
            get
            {
                return new ReactiveCommand().WithSubscribe(() =>
                {
                    foreach (var g in Layers)
                    {
                        if (g.IsSelected)
                        {
                            g.IsSelected = false;
                        }
                    }
                }).AddTo(Disposables);
            }
        }

        /// <summary>
        /// Always stores the available area; the preview is refitted only once a video is loaded,
        /// otherwise AddAsync uses the stored size later.
        /// </summary>
        public void SetCWH(double w,double h)
        {
            ActualWidth.Value = w;
            ActualHeight.Value = h;
            if (Init)
            {
                var (width, height, _, _, fitScale) = Utils.Scale(ActualWidth.Value, ActualHeight.Value, vWidth, vHeight);
                Scale = fitScale;
                VidoeWidth.Value = width;
                VidoeHeight.Value = height;
                
            }
        }
        /// <summary>
        /// Runs on the worker thread; it skips when the position was already drawn or no bitmap
        /// exists, and records drawnPos before drawing, so a failed frame is not retried until pos
        /// changes.
        /// </summary>
        void update()
        {
            if (pos == drawnPos || VCont == null) 
            { 
                return; 
            }
            drawnPos = pos;
            try
            {
                // The bitmap must be locked and written on its owner thread, so decoding runs
                // inside Dispatcher.Invoke; TryGetFrame writes Bgr24 pixels straight into the back
                // buffer, and the whole frame is marked dirty only when a frame was produced. Any
                // exception is swallowed.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    VCont.Lock();
                    if (MediaFile.Video.TryGetFrame(pos, VCont.BackBuffer, VCont.BackBufferStride))
                    {
                        VCont.AddDirtyRect(new System.Windows.Int32Rect(0, 0, MediaFile.Video.Info.FrameSize.Width, MediaFile.Video.Info.FrameSize.Height));
                    }
                    VCont.Unlock();
                });
            }
            catch
            { }
        }
    }
}
