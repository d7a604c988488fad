/*
 * Drives a GIF editor screen. Pictures arrive by drag-drop or a file dialog and are processed on a
 * background task: each is turned upright from its EXIF orientation, capped at 1280 pixels on the
 * long side, saved as a numbered PNG in GModel.ProjectPath and appended to Gm.Items. The first
 * picture fixes the base canvas size (InitWidth, InitHeight). SetCWH and the Ratio handler derive
 * CWidth and CHeight from that base and the available area. A DispatcherTimer cycles SelectedItem
 * through the frames for a preview, using each frame's Delay. StartGenerateCmd steps one reused
 * dialog through save settings, an optional VIP prompt and a result view; the result view's
 * RunAction builds a GMOption from clones of the frames and layers, writes the GIF through ImgUtil
 * and logs a History row in LiteDB, after which ReStartCmd clears the state.
 */
using GifClient.Model;
using GifClient.Util;
using GifClient.Views;
using Microsoft.Win32;
using MahApps.Metro.Controls.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using Reactive.Bindings.Notifiers;
using FontWeight = System.Windows.FontWeight;
using FontWeights = System.Windows.FontWeights;
using Point = System.Windows.Point;
using RotateTransform = System.Windows.Media.RotateTransform;
using RotateFlipType = System.Drawing.RotateFlipType;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Image = System.Drawing.Image;
using LiteDB;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace GifClient.ViewModels
{
    public class GenerateViewModel : ViewModelBase
    {
        /// <summary>
        /// Used to show and hide the Metro dialogs in ReStartCmd and StartGenerateCmd, always with
        /// this view model as the dialog context.
        /// </summary>
        private IDialogCoordinator _dialogCoordinator;

        public IDialogCoordinator DialogCoordinator
        {
            get { return _dialogCoordinator; }
            set { _dialogCoordinator = value; }
        }

        /// <summary>
        /// Preview timer. AddAsync starts it only when it is not running, and ReStartCmd or
        /// deleting the last frame stops it and detaches TimerPreview_Tick, so the handler is
        /// attached at most once at a time.
        /// </summary>
        DispatcherTimer dispatcherTimer = new DispatcherTimer();

        // -1 matches no frame's delay, so the first tick applies the first frame's delay.
        double lastDelay = -1;
        
        /// <summary>
        /// Shared by the preview tick, layer deletion and frame deletion, so a tick never reads
        /// Gm.Items or Gm.Layers halfway through a removal done under the same lock.
        /// </summary>
        object _lock = new object();


        /// <summary>
        /// Creates an empty GModel and a template layer, then subscribes to Delay, SelectedLayer,
        /// Ratio and the message broker, and collects the font list once.
        /// </summary>
        public GenerateViewModel(IDialogCoordinator dialogCoordinator)
        {
            _dialogCoordinator = dialogCoordinator;

            #region    初始化集合

            Gm = new GModel();

            #endregion

            SelectedLayer = new ReactiveProperty<GLayer>(initGLayer());
            FontFamilys = new List<FontFamily>();


            // ObserveProperty with true also pushes the current value at once, so the default
            // Delay of 1 is applied right away. Only positive values are copied to every frame,
            // overwriting any per-frame delay; zero or negative input leaves the frames unchanged.
            this.ObserveProperty(o => o.Delay, true).Subscribe(x =>
            {
                if (x > 0)
                {
                    foreach (var item in Gm.Items)
                    {
                        item.Delay = x;
                    }
                }

            }).AddTo(Disposables);

            // No layer, or a layer that is not selected, just clears CurLayerIsImg. A text layer
            // also sets ShowTextSetting, while an image layer leaves ShowTextSetting as it was.
            SelectedLayer.Subscribe(x =>
            {
                if (x == null || x.IsSelected == false)
                {
                    CurLayerIsImg = false;
                    return;
                }

                if (x.IsImg)
                {
                    CurLayerIsImg = true;
                }
                else
                {
                    ShowTextSetting = true;
                    CurLayerIsImg = false;
                }
            }).AddTo(Disposables);

            // Skipped until a first frame has set Init and the view size is known. Each branch
            // passes the available area and a target width and height to Utils.Scale and takes its
            // Width and Height as the canvas. Round is reset to 0 first, so only the Round branch
            // leaves it non-zero.
            this.ObserveProperty(o => o.Ratio, true).Subscribe(o =>
            {
                if (!Init || ActualWidth == 0 || ActualHeight == 0)
                {
                    return;
                }
                Gm.Round = 0;
                // 方形
                if (o == WidthHeightRatio.F11)
                {
                    // F11 keeps the first frame's own proportions.
                    var item = Utils.Scale(ActualWidth, ActualHeight, Gm.InitWidth, Gm.InitHeight);
                    Gm.CWidth = (int)item.Width;
                    Gm.CHeight = (int)item.Height;
                    Scale = 1;
                }
                else if (o == WidthHeightRatio.D169)
                {
                    // 16:9 width comes from the initial height, e.g. height 360 gives width 640,
                    // and is paired with that height whatever ratio was chosen before.
                    var item = Utils.Scale(ActualWidth, ActualHeight, System.Convert.ToInt32(Gm.InitHeight / 9.0 * 16.0), Gm.InitHeight);
                    Gm.CWidth = (int)item.Width;
                    Gm.CHeight = (int)item.Height;
                    Scale = 1;

                }
                else if (o == WidthHeightRatio.D11)
                {
                    // D11 uses a square whose side is the larger base dimension, e.g. base 400x300
                    // gives a 400x400 target.
                    var size = Math.Max(Gm.InitHeight, Gm.InitWidth);
                    var item = Utils.Scale(ActualWidth, ActualHeight, size, size);
                    Gm.CWidth = (int)item.Width;
                    Gm.CHeight = (int)item.Height;
                    Scale = 1;
                }
                else if (o == WidthHeightRatio.Round)
                {
                    var item = Utils.Scale(ActualWidth, ActualHeight, Gm.InitWidth, Gm.InitHeight);
                    Gm.CWidth = (int)item.Width;
                    Gm.CHeight = (int)item.Height;
                    Scale = 1;
                    // Half the smaller canvas side, e.g. a 400x300 canvas gives 150. SetCWH
                    // recomputes it later only while it stays above zero.
                    Gm.Round = Math.Min(Gm.CWidth, Gm.CHeight) / 2;
                }

                foreach (var _item in Gm.Items)
                {
                    // Every frame is refit to the new canvas size.
                    _item.ZoomAuto(Gm.CWidth, Gm.CHeight);
                }

                foreach (var _item in Gm.Layers)
                {
                    // Every layer is moved back to 10,10 whatever its earlier position was.
                    _item.X = 10;
                    _item.Y = 10;
                }
            });

            foreach (var font in Fonts.SystemFontFamilies)
            {
                // Only families that have a zh-cn name are listed, under that localized name;
                // fonts without one are left out of FontFamilys.
                if (font.FamilyNames.TryGetValue(System.Windows.Markup.XmlLanguage.GetLanguage("zh-cn"),
                    out string fontstr))
                {
                    FontFamilys.Add(new FontFamily(fontstr));
                }

            }

            // 订阅VIP开启状态，如果开启隐藏水印，否则显示水印
            MessageBroker.Default.Subscribe<string>((x) =>
            {
                // Every string published on MessageBroker.Default reaches this handler, and any
                // value other than "isvip" switches the watermark back to Show.
                if (x == "isvip")
                {
                    Watermark = WatermarkState.Hide;
                }
                else
                {
                    Watermark = WatermarkState.Show;
                }
            }).AddTo(Disposables);
        }


        /// <summary>
        /// Filled once in the constructor and never refreshed.
        /// </summary>
        public List<FontFamily> FontFamilys { get; }



        private double actualHeight;

        /// <summary>
        /// Set by SetCWH. While it or ActualWidth is zero, the Ratio handler does nothing.
        /// </summary>
        public double ActualHeight
        {
            get { return actualHeight; }
            set { SetProperty(ref actualHeight, value); }
        }


        private double actualWidth;

        public double ActualWidth
        {
            get { return actualWidth; }
            set { SetProperty(ref actualWidth, value); }
        }


        private double scale;

        /// <summary>
        /// InvertedScale is derived from Scale, so its change is raised here by hand.
        /// </summary>
        public double Scale
        {
            get { return scale; }
            set
            {
                SetProperty(ref scale, value);
                RaisePropertyChanged("InvertedScale");
            }
        }

        public double InvertedScale
        {
            // Before Scale is first set it is 0, and 1.0 / 0 gives positive infinity instead of
            // throwing.
            get { return 1.0 / Scale; }
        }

        private double delay = 1;

        /// <summary>
        /// In seconds: the preview tick passes each frame's Delay to TimeSpan.FromSeconds, and new
        /// frames copy this value.
        /// </summary>
        public double Delay
        {
            get { return delay; }
            set { SetProperty(ref delay, value); }
        }



        private WidthHeightRatio ratio;

        public WidthHeightRatio Ratio
        {
            get { return ratio; }
            set { SetProperty(ref ratio, value); }
        }


        private int selectedIndex = -1;

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set { SetProperty(ref selectedIndex, value); }
        }



        private GItem selectedItem;

        /// <summary>
        /// The frame the preview currently shows. The timer tick sets it; restart and deleting the
        /// last frame set it to null.
        /// </summary>
        public GItem SelectedItem
        {
            get { return selectedItem; }
            set { SetProperty(ref selectedItem, value); }
        }

        private GModel gm;

        public GModel Gm
        {
            get { return gm; }
            set { SetProperty(ref gm, value); }
        }


        private bool init;

        /// <summary>
        /// True once a base size exists. AddAsync recomputes it from Items.Count on each call, so
        /// after every frame has been deleted the next added picture sets a new base size.
        /// </summary>
        public bool Init
        {
            get { return init; }
            set { SetProperty(ref init, value); }
        }



        private bool loading = false;

        public bool Loading
        {
            get { return loading; }
            set { SetProperty(ref loading, value); }
        }


        private bool showTextSetting;

        public bool ShowTextSetting
        {
            get
            {
                return showTextSetting;
            }
            set
            {
                SetProperty(ref showTextSetting, value);
            }
        }


        private bool curLayerIsImg;

        public bool CurLayerIsImg
        {
            get { return curLayerIsImg; }
            set { SetProperty(ref curLayerIsImg, value); }
        }


        /// <summary>
        /// Starts from the stored VIP flag; broker messages update it later.
        /// </summary>
        private WatermarkState watermark = UserConfig.Instance.IsVip ? WatermarkState.Hide : WatermarkState.Show;

        public WatermarkState Watermark
        {
            get { return watermark; }
            set { SetProperty(ref watermark, value); }
        }


        /// <summary>
        /// Font size of the export watermark. AddAsync lowers it to 10% of the base height when it
        /// is larger, e.g. base height 200 gives 20; it is never raised back.
        /// </summary>
        private int logoSize = 24;

        public int LogoSize
        {
            get { return logoSize; }
            set { SetProperty(ref logoSize, value); }
        }


        /// <summary>
        /// When nothing is selected it holds an unselected template from initGLayer, and AddTextCmd
        /// copies its text and style into each new text layer.
        /// </summary>
        public ReactiveProperty<GLayer> SelectedLayer { get; }


        #region    上传文件
        public AsyncReactiveCommand<DragEventArgs> DropUploadCmd => new AsyncReactiveCommand<DragEventArgs>().WithSubscribe(async x => await DropUploadAsync(x)).AddTo(Disposables);
        /// <summary>
        /// Keeps only dropped paths whose extension, compared in lower case, is png, jpg, jpeg or
        /// bmp, so "A.JPG" is accepted and a .gif or a path without an extension is dropped. If
        /// nothing is left, nothing happens.
        /// </summary>
        public async Task DropUploadAsync(DragEventArgs e)
        {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];

            if (files == null)
            {
                return;
            }

            if (files.Length == 0)
            {
                return;
            }

            string[] Media = { ".png", ".jpg", ".jpeg", ".bmp" };
            var images = files.Where(s => Media.Contains(Path.GetExtension(s).ToLowerInvariant())).ToList();

            if (images.Count == 0)
            {
                return;
            }

            await AddAsync(images.ToArray());
        }


        public ReactiveCommand<DragEventArgs> DragEnterCmd => new ReactiveCommand<DragEventArgs>().WithSubscribe(e =>
        {
            // Offers Copy for any file drop; extensions are checked only later in DropUploadAsync.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;

        }).AddTo(Disposables);


        /// <summary>
        /// 第一个命令，打开gif
        /// </summary>
        public AsyncReactiveCommand OpenGifFileCmd => new AsyncReactiveCommand().WithSubscribe(OpenGifFileAsync).AddTo(Disposables);

        /// <summary>
        /// 打开gif的逻辑
        /// 打开支持格式：png jpg jpeg bmp
        /// </summary>
        private async Task OpenGifFileAsync()
        {
            // 打开文件的命令
            var openFileDialog = new OpenFileDialog { Multiselect = true, Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp" };
            // A cancelled dialog adds nothing.
            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            await AddAsync(openFileDialog.FileNames);
        }




        /// <summary>
        /// Sets Loading for the whole import and runs the file work on a background task, which
        /// adds frames on the dispatcher in file order. Afterwards it starts the preview timer if
        /// it is idle.
        /// </summary>
        private async Task AddAsync(string[] files)
        {
            Loading = true;
            // Recomputed here so the first-frame branch below runs only when the model has no
            // frames yet.
            Init = Gm.Items.Count > 0;
            if (!Directory.Exists(GModel.ProjectPath))
            {
                Directory.CreateDirectory(GModel.ProjectPath);
            }
            await Task.Factory.StartNew(() =>
            {
                foreach (var file in files)
                {
                    GItem item;
                    // The file counter fileIndex keeps rising across calls and is not reset by
                    // restart, so names stay unique within a session. A leftover file with the same name is
                    // deleted first.
                    String desImg = Path.Combine(GModel.ProjectPath, fileIndex++ + ".png");

                    if (File.Exists(desImg))
                    {
                        File.Delete(desImg);
                    }
                    int nw = 0;
                    int nh = 0;
                    // The bitmap is disposed in the finally block. The continue statements after a
                    // failed save still pass through finally, so the source file handle is
                    // released and the frame is skipped without being added. A file that cannot be
                    // read as an image is skipped the same way.
                    Image sImg;
                    try
                    {
                        sImg = new System.Drawing.Bitmap(file);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Error(ex.ToString());
                        // A file that fails to load is logged and skipped, and the counter has
                        // already moved on.
                        continue;
                    }
                    try
                    {
                        ExifRotate(sImg);
                        // The long side is capped at 1280 and the other side is scaled to match,
                        // e.g. 2560x1440 becomes 1280x720, and 1000x3000 becomes 427x1280 because
                        // 1280*1000/3000 = 426.67 is rounded by Convert.ToInt32.
                        if (Math.Max(sImg.Width, sImg.Height) > 1280)
                        {
                            if (sImg.Width > sImg.Height)
                            {
                                nw = 1280;
                                nh = System.Convert.ToInt32((nw * sImg.Height) / System.Convert.ToSingle(sImg.Width));
                            }
                            else
                            {
                                nh = 1280;
                                nw = System.Convert.ToInt32((nh * sImg.Width) / System.Convert.ToSingle(sImg.Height));
                            }
                            using var thumb = new System.Drawing.Bitmap(sImg, nw, nh);
                            try
                            {
                                thumb.Save(desImg, System.Drawing.Imaging.ImageFormat.Png);
                            }
                            catch (Exception ex)
                            {
                                LogUtil.Error(ex.ToString());
                                continue;
                            }
                        }
                        else
                        {
                            // Pictures within the cap are saved at their own size, but still
                            // re-encoded as PNG.
                            nw = sImg.Width;
                            nh = sImg.Height;
                            try
                            {
                                sImg.Save(desImg, System.Drawing.Imaging.ImageFormat.Png);
                            }
                            catch (Exception ex)
                            {
                                LogUtil.Error(desImg);
                                LogUtil.Error(ex.ToString());
                                continue;
                            }

                        }
                        // 拿第一张 算比例

                        if (!Init)
                        {
                            // The first frame's pixel size, after the 1280 cap, is kept for the
                            // largest export size. Its size as fitted to the view becomes the base
                            // and canvas size, and the frame fills the canvas at 0,0 with OW and
                            // OH set to that fitted size.
                            originalWidth = nw;
                            originalHeight = nh;
                            var res = Utils.Scale(ActualWidth, ActualHeight, nw, nh);
                            nw = (int)res.Width;
                            nh = (int)res.Height;
                            Gm.InitWidth = nw;
                            Gm.InitHeight = nh;
                            Gm.CWidth = nw;
                            Gm.CHeight = nh;
                            Scale = 1;


                            // Set inside the loop, so the other files in the same call take the
                            // else branch.
                            Init = true;

                            item = new GItem
                            {
                                FileName = desImg,
                                OW = nw,
                                W = nw,
                                OH = nh,
                                H = nh,
                                Delay = Delay,
                                X = 0,
                                Y = 0
                            };
                            // Keeps the watermark font no larger than a tenth of the base height.
                            if (LogoSize > Gm.InitHeight * 0.1)
                            {
                                LogoSize = Convert.ToInt32(Gm.InitHeight * 0.1);
                            }
                        }
                        else
                        {

                            // Later frames are fitted into the base box, and the X and Y offsets
                            // from Utils.Scale place them inside it. OW and OH keep the saved
                            // file's pixel size.
                            var res = Utils.Scale(Gm.InitWidth, Gm.InitHeight, nw, nh);
                            item = new GItem
                            {
                                FileName = desImg,
                                OW = nw,
                                OH = nh,
                                W = (int)res.Width,
                                H = (int)res.Height,
                                Delay = Delay,
                                X = (int)res.X,
                                Y = (int)res.Y
                            };

                        }
                        // Invoke runs the add on the application dispatcher and waits for it, so
                        // frames are added one by one in file order while the loop stays on the
                        // background task.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Gm.Items.Add(item);
                        });


                    }
                    finally
                    {
                        sImg?.Dispose();
                    }

                }


            });
            Loading = false;
            if (!dispatcherTimer.IsEnabled)
            {
                // A 2 ms first interval makes the first tick come almost at once; the tick then
                // replaces it with the shown frame's delay.
                dispatcherTimer.Interval = TimeSpan.FromMilliseconds(2);
                dispatcherTimer.Tick += TimerPreview_Tick;
                dispatcherTimer.Start();
            }
        }

        /// <summary>
        /// Reads the EXIF Orientation tag (0x0112) and turns the bitmap upright in place. Values 3
        /// and 4 rotate 180, 5 and 6 rotate 90, 7 and 8 rotate 270, and 2, 4, 5 and 7 also mirror
        /// horizontally.
        /// </summary>
        public static void ExifRotate(Image img)
        {
            const int OrientationId = 0x0112;

            //判断是否包含头信息
            if (!img.PropertyIdList.Contains(OrientationId))
            {
                // Images without the tag are left as they are.
                return;
            }

            //获取头信息
            var item = img.GetPropertyItem(OrientationId);

            int val = BitConverter.ToUInt16(item.Value, 0);

            var rotateFlipType = RotateFlipType.RotateNoneFlipNone;

            if (val == 1)
            {
                // Value 1 already means upright, so the tag is left in place in that case.
                return;
            }
            if (val == 3 || val == 4)
            {
                rotateFlipType = RotateFlipType.Rotate180FlipNone;
            }
            else if (val == 5 || val == 6)
            {
                rotateFlipType = RotateFlipType.Rotate90FlipNone;
            }
            else if (val == 7 || val == 8)
            {
                rotateFlipType = RotateFlipType.Rotate270FlipNone;
            }

            if (val == 2 || val == 4 || val == 5 || val == 7)
            {
                // The RotateFlipType values are laid out so that OR with RotateNoneFlipX gives the
                // matching mirrored member, e.g. value 5 gives Rotate90FlipNone | RotateNoneFlipX,
                // which is Rotate90FlipX. Value 2 gives plain RotateNoneFlipX.
                rotateFlipType |= RotateFlipType.RotateNoneFlipX;
            }

            // 需要旋转或翻转时
            if (rotateFlipType != RotateFlipType.RotateNoneFlipNone)
            {
                // 根据exif信息旋转
                img.RotateFlip(rotateFlipType);
            }

            // 清除信息，否则rotate不止一次
            img.RemovePropertyItem(OrientationId);
        }
        #endregion


        public ReactiveCommand CancelSelectLayerCmd => new ReactiveCommand().WithSubscribe(() =>
        {
            // Clears the selection flag on every layer, then puts a fresh template in
            // SelectedLayer so the subscription above resets the settings panels.
            foreach (var item in Gm.Layers)
            {
                if (item.IsSelected)
                {
                    item.IsSelected = false;
                }
            }

            SelectedLayer.Value = initGLayer();
        }).AddTo(Disposables);

        /// <summary>
        /// 添加文字命令
        /// </summary>
        public ReactiveCommand AddTextCmd => new ReactiveCommand().WithSubscribe(() =>
        {
            // The new text layer copies text, font and color from the current SelectedLayer, which
            // is either the template or a layer the user has selected. It is centred with integer
            // division, e.g. on a 400x300 canvas it lands at 125,135.
            int w = 150, h = 30;
            var layer = new GLayer
            {
                Id = Guid.NewGuid().ToString(),
                IsImg = false,
                Text = SelectedLayer.Value.Text,
                FontFamily = SelectedLayer.Value.FontFamily,
                FontSize = SelectedLayer.Value.FontSize,
                FontWeight = SelectedLayer.Value.FontWeight,
                Color = SelectedLayer.Value.Color,
                W = w,
                H = h,
                X = (Gm.CWidth - w) / 2,
                Y = (Gm.CHeight - h) / 2
            };

            Gm.Layers.Add(layer);
            // The new layer becomes the selection at once.
            SelectedLayer.Value = layer;
        }).AddTo(Disposables);


        /// <summary>
        /// 添加图片命令
        /// </summary>
        public ReactiveCommand AddLogoCmd => new ReactiveCommand().WithSubscribe(() =>
        {

            var openFileDialog = new OpenFileDialog { Multiselect = true, Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp" };
            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            // The logo is saved under a GUID name in the project folder, so it never clashes with
            // the numbered frame files.
            var file = Path.Combine(GModel.ProjectPath, Guid.NewGuid().ToString() + ".png");
            using var img = new System.Drawing.Bitmap(openFileDialog.FileName);
            img.Save(file);

            // The logo is fitted into a box that is 10% of the canvas on each side and at most 70,
            // e.g. a 400x300 canvas gives a 40x30 box, and it is then centred.
            var res = Utils.Scale(Math.Min(Gm.CWidth * 0.1, 70), Math.Min(Gm.CHeight * 0.1, 70), img.Width, img.Height);
            double w = res.Width, h = res.Height;
            var layer = new GLayer
            {
                Id = Guid.NewGuid().ToString(),
                IsImg = true,
                Logo = file,
                W = w,
                H = h,
                X = (Gm.CWidth - w) / 2,
                Y = (Gm.CHeight - h) / 2,
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("宋体"),
                Color = Colors.OrangeRed

            };
            SelectedLayer.Value = layer;
            Gm.Layers.Add(layer);
        }).AddTo(Disposables);

        public ReactiveCommand<string> DeletLayerCmd => new ReactiveCommand<string>().WithSubscribe(x =>
        {
            lock (_lock)
            {
                try
                {
                    // Layers are looked up by their GUID Id. Afterwards the selection falls back
                    // to a fresh template.
                    var item = Gm.Layers.FirstOrDefault(o => o.Id == x);
                    Gm.Layers.Remove(item);
                    SelectedLayer.Value = initGLayer();
                }
                catch
                {
                }
            }

        }).AddTo(Disposables);




        /// <summary>
        /// 删除图片命令
        /// </summary>
        public ReactiveCommand<GItem> DeletItemCmd => new ReactiveCommand<GItem>().WithSubscribe(x =>
        {
            lock (_lock)
            {
                try
                {
                    // Removing the only frame also stops the preview and sets lastDelay to -1, so
                    // the next import applies its first frame's delay again. previewIndex is not
                    // reset because the tick wraps it at Count anyway.
                    if (Gm.Items.Count == 1)
                    {
                        dispatcherTimer.Stop();
                        dispatcherTimer.Tick -= TimerPreview_Tick;
                        SelectedItem = null;
                        lastDelay = -1;
                    }
                    Gm.Items.Remove(x);
                }
                catch
                {
                }
            }
        }).AddTo(Disposables);
        /// <summary>
        /// 旋转图片命令
        /// </summary>
        public ReactiveCommand<GItem> RotateCmd => new ReactiveCommand<GItem>().WithSubscribe(x =>
        {
            // The file is read into memory before the Bitmap is built, so the file is not held
            // open while the rotated image is written back to the same path.
            using var img = new System.Drawing.Bitmap(new MemoryStream(File.ReadAllBytes(x.FileName)));
            img.RotateFlip(RotateFlipType.Rotate90FlipNone);
            img.Save(x.FileName);
            // The rotated pixel size swaps width and height, and the frame is then refit to the
            // base size rather than the current canvas.
            x.OW = img.Width;
            x.OH = img.Height;
            x.ZoomAuto(Gm.InitWidth, Gm.InitHeight);
            // Raising FileName lets anything that reads the path load the rewritten file, because
            // the path itself has not changed.
            x.RaiseProperty("FileName");
        }).AddTo(Disposables);
        /// <summary>
        /// 复制图片命令
        /// </summary>
        public ReactiveCommand<GItem> CopyCmd => new ReactiveCommand<GItem>().WithSubscribe(x =>
        {
            // The copy gets a GUID name and takes the global Delay, not the source frame's. It is
            // inserted at the source's index, so it sits just before the source.
            string desImg = Path.Combine(GModel.ProjectPath, Guid.NewGuid().ToString() + ".png");
            File.Copy(x.FileName, desImg);

            var item = new GItem
            {
                FileName = desImg,
                OW = x.OW,
                W = x.W,
                OH = x.OH,
                H = x.H,
                Delay = Delay
            };
            int index = Gm.Items.IndexOf(x);
            Gm.Items.Insert(index, item);

        }).AddTo(Disposables);


        /// <summary>
        /// 重新开始命令
        /// </summary>
        public AsyncReactiveCommand<string> ReStartCmd => new AsyncReactiveCommand<string>().WithSubscribe(async x =>
        {
            // "no" skips the confirmation; StartGenerateCmd passes it after a finished export.
            if (x != "no")
            {
                var dialog = new CustomDialog
                {
                    DialogContentMargin = new GridLength(0),
                    Background = Brushes.Transparent
                };

                var vvm = new MsgViewModel
                {
                    Text = "正在制作GIF，开始新的GIF，设置不会保存，确定制作新的GIF吗",
                    ButtonText1Show = true,
                    ButtonText2Show = true,
                    ButtonText1 = "确定",
                    ButtonText2 = "暂不",
                    CloseAction = async () =>
                    {
                        await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
                    }
                };
                dialog.Content = new MsgView
                {
                    DataContext = vvm
                };

                await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
                await dialog.WaitUntilUnloadedAsync();

                // Anything other than an explicit true from the message dialog keeps the current
                // work.
                if (vvm.DialogResult != true)
                {
                    return;
                }

            }

            // Drops the timer handler and all frames and layers by replacing Gm. fileIndex keeps
            // counting, so new file names do not repeat earlier ones.
            dispatcherTimer.Stop();
            dispatcherTimer.Tick -= TimerPreview_Tick;
            Init = false;
            SelectedItem = null;
            Gm = new GModel();
            SelectedLayer.Value = initGLayer();
            previewIndex = 0;
            lastDelay = 0;


        }).AddTo(Disposables);
        /// <summary>
        /// Index of the frame last shown. The tick increments it before reading, so after a restart
        /// the first tick shows index 1 when there are at least two frames.
        /// </summary>
        private int previewIndex;
        /// <summary>
        /// Starts at 1, so frame files are named 1.png, 2.png and so on.
        /// </summary>
        private int fileIndex = 1;





        /// <summary>
        /// 实际上开始制作GIF
        /// </summary>
        public AsyncReactiveCommand StartGenerateCmd => new AsyncReactiveCommand().WithSubscribe(async () =>
        {
            // One CustomDialog is reused for each step. Its content is replaced and the dialog is
            // shown again, and each step waits for it to unload before reading that step's result.
            var dialog = new CustomDialog
            {
                DialogContentMargin = new GridLength(0),
                Background = Brushes.Transparent
            };
            var vm = new SaveSettingViewModel();
            vm.CloseAction = async () =>
            {
                await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
            };
            vm.ChicunShow = Visibility.Visible;
            vm.HuazhiShow = Visibility.Visible;
            // Only the file-name part of the name Utils.GetName builds in the output folder is
            // offered as the default.
            vm.FileName.Value = Path.GetFileName(Utils.GetName(Path.Combine(vm.Outdir.Value, "未命名.gif")));
            dialog.Content = new SaveSettingView
            {
                DataContext = vm
            };
            await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);

            await dialog.WaitUntilUnloadedAsync();

            if (vm.DialogResult != true)
            {
                return;
            }

            // For non-VIP users the VIP prompt decides: true runs VipCmd and stops, null stops,
            // and false goes on to export with the limits below.
            if (UserConfig.Instance.IsVip == false)
            {
                var vvm = new VipTipViewModel
                {
                    CloseAction = async () =>
                    {
                        await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
                    }
                };
                dialog.Content = new VipTipView
                {
                    DataContext = vvm
                };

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


            // RunAction holds the export itself and is handed to ResultViewModel, which decides
            // when to run it.
            var rvm = new ResultViewModel();
            rvm.CloseAction = async () =>
            {
                await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
            };


            rvm.FileName = vm.FileName.Value;
            rvm.Outdir = vm.Outdir.Value;
            rvm.RunAction = () =>
            {
                var option = new GMOption
                {
                    BgColor = Gm.BgColor,
                    Width = Gm.CWidth,
                    Height = Gm.CHeight
                };
                foreach (var item in Gm.Items)
                {
                    // Frames and layers go into the option as Clone() results rather than as the
                    // live objects on the canvas.
                    option.Items.Add((GItem)item.Clone());

                }
                if (UserConfig.Instance.IsVip)
                {
                    foreach (var item in Gm.Layers)
                    {
                        option.Layers.Add((GLayer)item.Clone());
                    }
                }
                else
                {
                    // Without VIP, image layers are left out and text layers lose their effects.
                    foreach (var item in Gm.Layers)
                    {
                        if (!item.IsImg)
                        {
                            var layer = (GLayer)item.Clone();
                            layer.Effects = Effects.None;
                            option.Layers.Add(layer);
                        }
                    }
                }
                // The watermark is added for every non-VIP export, and for VIP users while
                // Watermark is Show. Its font size is LogoSize and ZIndex 999 puts it above the
                // other layers.
                if (!UserConfig.Instance.IsVip || Watermark == WatermarkState.Show)
                {
                    var mark = new GLayer
                    {
                        IsImg = false,
                        Color = Color.FromArgb(200, 255, 255, 255),
                        X = 5,
                        Y = 5,
                        FontFamily = new FontFamily("Microsoft YaHei"),
                        FontSize = LogoSize,
                        Text = "#-#-|Pixelmaker GIF",
                        Angle = 45,
                        Effects = Effects.None,
                        ZIndex = 999
                    };
                    option.Layers.Add(mark);
                }

                var dest = Path.Combine(vm.Outdir.Value, vm.FileName.Value);

                // The extension is appended when the name does not end in .gif in any letter case.
                // An existing file at the target is deleted, and a missing folder is created.
                if (!dest.ToLower().EndsWith(".gif"))
                {
                    dest += ".gif";
                }
                var fi = new FileInfo(dest);
                if (fi.Exists)
                {
                    fi.Delete(); //删除指定文件
                }
                else if (!fi.Directory.Exists)
                {
                    fi.Directory.Create();
                }
                int[] picquality = { 60, 80, 100 };
                int[] picsize = { 240, 360, 450, 480, 750, 1280 };
                // Huazhi and Chicun are indexes into these tables, e.g. Huazhi 1 gives quality 80
                // and Chicun 2 gives 450; an index outside a table throws
                // IndexOutOfRangeException.
                var quality = picquality[vm.Huazhi];
                var pixSize = picsize[vm.Chicun];
                // The largest size exports from the original first-frame pixels, shaped by
                // SetOutputSize. Zoom maps preview coordinates to the output, e.g. output height 960
                // with CHeight 480 gives 2.
                if (pixSize == 1280)
                {
                    option.Width = originalWidth;
                    option.Height = originalHeight;
                }
                option.SetOutputSize(Ratio, pixSize);

                if (pixSize == 1280)
                {
                    option.Zoom = Convert.ToSingle(option.Height) / gm.CHeight;
                }






                // 生成gif
                ImgUtil imgUtil = new ImgUtil();
                // Writes the GIF synchronously inside RunAction, using the configured temp folder.
                imgUtil.Generate(option, dest, quality, Config.Instance.TempDir);

                // 保存记录
                string myDocuments = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GifAdvanced");
                // The export record goes into a LiteDB file in a folder under My Documents, which
                // is created first when it is missing.
                string dbPath = Path.Combine(myDocuments, "data.db");
                if (!Directory.Exists(myDocuments))
                {
                    Directory.CreateDirectory(myDocuments);
                }
                using var db = new LiteDatabase(dbPath);
                var collection = db.GetCollection<History>("History");
                var history = new History
                {
                    Name = Path.GetFileNameWithoutExtension(dest),
                    Img = dest,
                    CreateTime = DateTime.Now,
                    FileSize = new FileInfo(dest).Length,
                    Size = $"{option.Width}x{option.Height}"
                };

                // CreateTime has a unique index, so a second record with exactly the same
                // timestamp would be rejected by the insert. Size records the final output
                // dimensions.
                collection.EnsureIndex(x => x.CreateTime, true);
                collection.Insert(history);

            };
            dialog.Content = new ResultView
            {
                DataContext = rvm
            };
            await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);

            await dialog.WaitUntilUnloadedAsync();

            if (rvm.DialogResult == true)
            {
                // A finished export clears the editor without asking, because of the "no"
                // argument.
                ReStartCmd.Execute("no");
            }


        }).AddTo(Disposables);

        /// <summary>
        /// Advances to the next frame, wrapping to 0 at Count. When the new frame's delay differs
        /// from the last one applied, the interval is set to that delay; the detach and reattach
        /// pair leaves exactly one subscription.
        /// </summary>
        private void TimerPreview_Tick(object sender, EventArgs e)
        {
            lock (_lock)
            {
                try
                {
                    previewIndex++;
                    if (previewIndex >= Gm.Items.Count)
                    {
                        previewIndex = 0;
                    }

                    SelectedItem = Gm.Items[previewIndex];
                    if (lastDelay != SelectedItem.Delay)
                    {
                        lastDelay = SelectedItem.Delay;
                        dispatcherTimer.Tick -= TimerPreview_Tick;
                        dispatcherTimer.Interval = TimeSpan.FromSeconds(SelectedItem.Delay);
                        dispatcherTimer.Tick += TimerPreview_Tick;
                    }
                    GC.Collect();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Called with the available area. Once a base size exists, the canvas and Scale are refit
        /// from InitWidth and InitHeight, and Round is recomputed only while it is non-zero so that
        /// round mode survives a resize.
        /// </summary>
        public void SetCWH(double w, double h)
        {
            ActualWidth = w;
            ActualHeight = h;

            if (Init)
            {
                var res = Utils.Scale(ActualWidth, ActualHeight, Gm.InitWidth, Gm.InitHeight);
                Scale = res.Scale;
                Gm.CWidth = (int)res.Width;
                Gm.CHeight = (int)res.Height;
                if (Gm.Round > 0)
                {
                    Gm.Round = Math.Min(Gm.CWidth, Gm.CHeight) / 2;
                }
            }
        }

        /// <summary>
        /// Pixel size of the first frame after the 1280 cap. The largest export size uses it in
        /// place of the canvas size.
        /// </summary>
        int originalWidth;
        int originalHeight;

        /// <summary>
        /// Template layer holding default text settings only; it has no Id and no size until
        /// AddTextCmd copies its style into a real layer.
        /// </summary>
        GLayer initGLayer()
        {
            return new GLayer
            {
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("宋体"),
                Color = Colors.OrangeRed
            };
        }
    }
}
