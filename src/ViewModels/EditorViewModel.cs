/*
 * Loads a GIF, splits its frames into temporary PNG files laid out on a millisecond timeline,
 * plays them into a WriteableBitmap, and exports a trimmed and transformed GIF with overlay
 * layers. AddAsync decodes frames into Gm.Items and into gItems, a parallel list of time spans.
 * GetIndexRange turns the trim range in timeRange into GifFrames and the start, end and current
 * indices, which the playback loop started by StartAnimation reads under _lock. Pattern changes
 * reorder frames and rebuild the timeline through PlayEffectDo, and Ratio changes refit the canvas
 * to ActualWidth and ActualHeight, so SetCWH must run before a GIF loads. StartGenerateCmd steps
 * through dialogs whose RunAction builds a GMOption, writes the file and records a LiteDB history
 * entry.
 */
using GifClient.Controls;
using GifClient.Model;
using GifClient.Util;
using LiteDB;
using Microsoft.Win32;
using MahApps.Metro.Controls.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using Reactive.Bindings.Notifiers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using GifClient.Views;
using System.ComponentModel;
using System.Windows.Threading;
using XamlAnimatedGif;
using Brushes = System.Windows.Media.Brushes;
using System.Windows.Controls;

namespace GifClient.ViewModels;

public class EditorViewModel : ViewModelBase
{
  /// <summary>
  /// Replaced on each StartAnimation; cancelling it through StopAnimation ends both playback loops
  /// started with its token.
  /// </summary>
  private CancellationTokenSource cancellationTokenSource;
  private IDialogCoordinator _dialogCoordinator;
  /// <summary>
  /// Frame time spans in the same order as Gm.Items; null before a load and after a restart, in
  /// which case GetIndexRange leaves GifFrames empty.
  /// </summary>
  private List<FrameSpan> gItems;
  /// <summary>
  /// Times the decode and paint of one frame so that time can be taken off the wait before the next
  /// frame.
  /// </summary>
  private Stopwatch stopwatch = new();
  public IDialogCoordinator DialogCoordinator { get => _dialogCoordinator; set => _dialogCoordinator = value; }
  public List<FontFamily> FontFamilys { get; } = new List<FontFamily>();
  /// <summary>
  /// Guards GifFrames, startIndex, endIndex and gifIndex, which the UI thread rebuilds while the
  /// playback loop reads and advances them.
  /// </summary>
  private readonly object _lock = new();
  /// <summary>
  /// Trim range in milliseconds; set to the full length on load and pattern change, and from the
  /// crop control afterwards.
  /// </summary>
  private readonly TimeRange timeRange = new() { StartTime = 0, EndTime = 0 };
  public ReactiveCollection<string> Imgs { get; } = new();
  private double pos;
  /// <summary>
  /// Playback cursor in milliseconds, advanced by the second loop in StartAnimation.
  /// </summary>
  public double Pos { get => pos; set { if (pos != value) SetProperty(ref pos, value); } }
  private double max;
  /// <summary>
  /// Timeline length, the largest frame EndTime.
  /// </summary>
  public double Max { get => max; set { if (max != value) SetProperty(ref max, value); } }
  public ReactiveProperty<GLayer> SelectedLayer { get; }
  private double actualHeight;
  public double ActualHeight { get => actualHeight; set => SetProperty(ref actualHeight, value); }
  private double actualWidth;
  public double ActualWidth { get => actualWidth; set => SetProperty(ref actualWidth, value); }
  private double scale;
  public double Scale
  {
    get => scale;
    set
    {
      SetProperty(ref scale, value);
      RaisePropertyChanged("InvertedScale");
    }
  }
  /// <summary>
  /// Scale is a double, so while it is still 0 this yields positive infinity instead of throwing.
  /// </summary>
  public double InvertedScale => 1 / Scale;
  private bool flipX;
  public bool FlipX { get => flipX; set => SetProperty(ref flipX, value); }
  private bool flipY;
  public bool FlipY { get => flipY; set => SetProperty(ref flipY, value); }
  private float angle;
  public float Angle { get => angle; set => SetProperty(ref angle, value); }
  private double fast = 1;
  /// <summary>
  /// Speed multiplier; playback waits and exported delays are divided by it, so 2 halves every
  /// delay.
  /// </summary>
  public double Fast { get => fast; set { if (fast != value) SetProperty(ref fast, value); } }
  private WidthHeightRatio ratio;
  public WidthHeightRatio Ratio { get => ratio; set => SetProperty(ref ratio, value); }
  private Pattern pattern;
  /// <summary>
  /// 播放效果
  /// </summary>
  public Pattern Pattern
  {
    get => pattern;
    set
    {
      if (value != pattern)
      {
        // Runs before SetProperty so PlayEffectDo still sees the old value in pattern and can undo
        // its effect first.
        PlayEffectDo(pattern, value);
        SetProperty(ref pattern, value);
      }
    }
  }
  private WriteableBitmap wBitmap;
  public WriteableBitmap WBitmap
  {
    get => wBitmap;
    set
    {
      if (wBitmap != value)
        SetProperty(ref wBitmap, value);
    }
  }
  private double x;
  public double X { get => x; set { if (x != value) SetProperty(ref x, value); } }
  private double y;
  public double Y { get => y; set { if (y != value) SetProperty(ref y, value); } }
  private double w;
  public double W { get => w; set { if (w != value) SetProperty(ref w, value); } }
  private double h;
  public double H { get => h; set { if (h != value) SetProperty(ref h, value); } }
  private GModel gm;
  public GModel Gm { get => gm; set => SetProperty(ref gm, value); }
  private bool init;
  public bool Init { get => init; set => SetProperty(ref init, value); }
  private bool loading;
  public bool Loading { get => loading; set => SetProperty(ref loading, value); }
  private bool showTextSetting;
  public bool ShowTextSetting { get => showTextSetting; set => SetProperty(ref showTextSetting, value); }
  private bool curLayerIsImg;
  public bool CurLayerIsImg { get => curLayerIsImg; set => SetProperty(ref curLayerIsImg, value); }
  /// <summary>
  /// Starts from the stored IsVip flag and is later switched by the string messages handled in the
  /// constructor.
  /// </summary>
  private WatermarkState watermark = UserConfig.Instance.IsVip ? WatermarkState.Hide : WatermarkState.Show;
  /// <summary>
  /// 显示隐藏水印  隐藏 水印 显示 水印
  /// </summary>
  public WatermarkState Watermark { get => watermark; set => SetProperty(ref watermark, value); }
  private int logoSize = 24;
  /// <summary>
  /// 水印文字大小
  /// </summary>
  public int LogoSize { get => logoSize; set => SetProperty(ref logoSize, value); }
  /// <summary>
  /// Source size after the longest side is capped at 1280 but before it is fitted to the view; the
  /// largest export size starts from it.
  /// </summary>
  private int originalWidth;
  private int originalHeight;

  public EditorViewModel(IDialogCoordinator dialogCoordinator)
  {
    _dialogCoordinator = dialogCoordinator;
    Gm = new GModel();
    // Starts with a template layer whose text and font settings seed new text layers in
    // AddTextCmd.
    SelectedLayer = new ReactiveProperty<GLayer>(initGLayer());
    SelectedLayer.Subscribe(x =>
    {
      // A null or unselected layer only clears the image flag; ShowTextSetting is left as it was.
      if (x == null || !x.IsSelected)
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

    //以这个为标准
    this.ObserveProperty(o => o.Ratio, true).Subscribe(o =>
    {
      // The subscription also fires at once with the current Ratio, but nothing happens until a
      // GIF has loaded and the view size is known.
      if (Init && ActualWidth != 0 && ActualHeight != 0)
      {
        Gm.Round = 0;
        if (o == WidthHeightRatio.Auto)
        {
          var t = Utils.Scale(ActualWidth, ActualHeight, Gm.InitWidth, Gm.InitHeight);
          Gm.CWidth = (int)t.Width;
          Gm.CHeight = (int)t.Height;
          Scale = 1;
        }
        else if (o == WidthHeightRatio.D169)
        {
          // Width comes from the initial height, e.g. InitHeight 360 gives a 640×360 shape before
          // it is fitted to the view.
          var t = Utils.Scale(ActualWidth, ActualHeight, Convert.ToInt32(Gm.InitHeight / 9D * 16), Gm.InitHeight);
          Gm.CWidth = (int)t.Width;
          Gm.CHeight = (int)t.Height;
          Scale = 1;
        }
        else if (o == WidthHeightRatio.D11)
        {
          // Square side is the larger initial dimension, e.g. 400×300 becomes 400×400 before
          // fitting.
          var i = Math.Max(Gm.InitHeight, Gm.InitWidth);
          var t = Utils.Scale(ActualWidth, ActualHeight, i, i);
          Gm.CWidth = (int)t.Width;
          Gm.CHeight = (int)t.Height;
          Scale = 1;
        }
        else if (o == WidthHeightRatio.Round)
        {
          var t = Utils.Scale(ActualWidth, ActualHeight, Gm.InitWidth, Gm.InitHeight);
          Gm.CWidth = (int)t.Width;
          Gm.CHeight = (int)t.Height;
          Scale = 1;
          // Same canvas as Auto, with Round set to half the shorter side, e.g. 300×200 gives 100.
          Gm.Round = Math.Min(Gm.CWidth, Gm.CHeight) / 2;
        }
        // Fits the initial image inside the new canvas. X and Y are used as the image offset.
        var t2 = Utils.Scale(Gm.CWidth, Gm.CHeight, Gm.InitWidth, Gm.InitHeight);
        W = t2.Width;
        H = t2.Height;
        X = t2.X;
        Y = t2.Y;
        // Every overlay layer is put back at (10,10) after the canvas changes size.
        foreach (var item in Gm.Layers)
        {
          item.X = 10;
          item.Y = 10;
        }
      }
    });
    // Only families that carry a zh-cn name are listed, each rebuilt from that localized name.
    foreach (var item in Fonts.SystemFontFamilies)
    {
      if (item.FamilyNames.TryGetValue(System.Windows.Markup.XmlLanguage.GetLanguage("zh-cn"), out var name))
        FontFamilys.Add(new FontFamily(name));
    }
    // Any string message other than "isvip" turns the watermark back on.
    MessageBroker.Default.Subscribe<string>(x =>
    {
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

  public AsyncReactiveCommand<DragEventArgs> DropUploadCmd => new AsyncReactiveCommand<DragEventArgs>().WithSubscribe(x =>
  {
    return DropUploadAsync(x);
  }).AddTo(Disposables);

  public async Task DropUploadAsync(DragEventArgs e)
  {
    // The as cast gives null when the dropped data is not a file list.
    var files = (e.Data.GetData(DataFormats.FileDrop)) as string[];
    if (files == null) return;
    if (files.Length == 0) return;

    var media = new string[] { ".gif" };
    // Extension match ignores case; only the first GIF among the dropped files is loaded.
    var gifs = files.Where(s => media.Contains(Path.GetExtension(s).ToLowerInvariant())).ToList();
    if (gifs.Count == 0) return;
    await AddAsync(gifs[0]);
  }

  public AsyncReactiveCommand OpenGifFileCmd => new AsyncReactiveCommand().WithSubscribe(OpenGifFileAsync).AddTo(Disposables);

  private async Task OpenGifFileAsync()
  {
    OpenFileDialog openFileDialog = new()
    {
      Multiselect = false,
      Filter = "图片|*.gif"
    };
    var result = openFileDialog.ShowDialog();
    if (result != true) return;
    await AddAsync(openFileDialog.FileName);
  }

  private async Task AddAsync(string fn)
  {
    Loading = true;
    if (!Directory.Exists(GModel.ProjectPath))
      Directory.CreateDirectory(GModel.ProjectPath);
    // A fresh span list is built for the new frames; the old one is dropped.
    gItems = new List<FrameSpan>();
    var imgw = 0; var imgh = 0;
    // Decoding runs on the thread pool; additions to Gm.Items go through the dispatcher, while the
    // other properties here are set from the worker thread.
    var load = Task.Factory.StartNew(() =>
    {
      using var decoder = new GifDecoder(fn);
      imgw = decoder.Width;
      imgh = decoder.Height;
      (int Width, int Height) size;
      // Caps the longest side at 1280 and keeps the aspect ratio, e.g. 1920×1080 becomes 1280×720
      // and 1000×2000 becomes 640×1280.
      if (Math.Max(imgw, imgh) > 1280)
      {
        if (imgw > imgh)
        {
          size.Width = 1280;
          size.Height = Convert.ToInt32((size.Width * imgh) / (float)imgw);
        }
        else
        {
          size.Height = 1280;
          size.Width = Convert.ToInt32((size.Height * imgw) / (float)imgh);
        }
      }
      else
      {
        size.Width = imgw;
        size.Height = imgh;
      }
      (originalWidth, originalHeight) = size;

      // The capped size is then fitted into the view area; the result is both the frame display
      // size and the initial canvas.
      var t = Utils.Scale(ActualWidth, ActualHeight, size.Width, size.Height);
      size.Width = (int)t.Width;
      size.Height = (int)t.Height;
      Gm.InitWidth = size.Width;
      Gm.InitHeight = size.Height;
      Gm.CWidth = size.Width;
      Gm.CHeight = size.Height;
      W = size.Width;
      H = size.Height;
      Scale = 1;
      Init = true;
      // Keeps the watermark text at no more than a tenth of the image height, e.g. height 180
      // limits LogoSize to 18.
      if (LogoSize > Gm.InitHeight * 0.1) LogoSize = Convert.ToInt32(Gm.InitHeight * 0.1);

      var start = 0;
      for (int i = 0; i < decoder.FrameCount; i++)
      {
        // Each frame is written as a PNG in the temp folder under a new GUID name; GetFrame
        // returns the frame delay in milliseconds.
        var frameFile = Path.Combine(Config.Instance.TempDir, Guid.NewGuid().ToString() + ".png");
        var delay = decoder.GetFrame(i, frameFile);
        // Zero or negative delays become 100 ms.
        if (delay <= 0) delay = 100;
        // Frame i covers start+1 to start+delay, and the first frame starts at 0, e.g. delays 100
        // and 100 give spans 0–100 and 101–200, so spans never share a start.
        var item = new Model.GItem()
        {
          FileName = frameFile,
          OW = size.Width,
          W = size.Width,
          OH = size.Height,
          H = size.Height,
          Delay = delay,
          X = 0,
          Y = 0,
          StartTime = start + (i == 0 ? 0 : 1),
          EndTime = start + delay
        };
        start += delay;
        Application.Current.Dispatcher.Invoke(() => Gm.Items.Add(item));
        gItems.Add(new FrameSpan { StartTime = item.StartTime, EndTime = item.EndTime, FileName = item.FileName });
      }
      Max = Gm.Items.Max(o => o.EndTime);
      timeRange.EndTime = Max;
      // Fills the ten timeline thumbnails from the new spans.
      GetTimeLineImgs(Max, gItems);
    });
    // An exception from decoding reaches the await here.
    try { await load; }
    catch (Exception)
    {
      // A file that the decoder rejects ends the loading state, and the editor stays as it was.
      Loading = false;
      return;
    }
    if (WBitmap != null)
    {
      WBitmap = null;
    }
    // Sized to the decoded GIF dimensions; each playback step writes a frame PNG into it from the
    // top-left corner.
    WBitmap = BitmapFactory.New(imgw, imgh);
    Loading = false;
    // The trim range already covers 0 to Max, so playback is indexed over every frame before the
    // loops start.
    GetIndexRange(timeRange);
    StartAnimation();
  }
  public ReactiveCommand CancelSelectLayerCmd => new ReactiveCommand().WithSubscribe(() =>
  {
    // Every layer is deselected and the selection returns to a fresh template layer.
    foreach (var item in Gm.Layers)
    {
      if (item.IsSelected)
      {
        item.IsSelected = false;
      }
    }
    SelectedLayer.Value = initGLayer();
  }).AddTo(Disposables);

  public ReactiveCommand AddTextCmd => new ReactiveCommand().WithSubscribe(() =>
  {
    // New text layer is 150×30, centred with integer division, e.g. a canvas 400 wide gives X 125.
    // Its text and font come from the current selection.
    var w = 150;
    var h = 30;
    var g = new GLayer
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
    Gm.Layers.Add(g);
    SelectedLayer.Value = g;
  }).AddTo(Disposables);

  public ReactiveCommand AddLogoCmd => new ReactiveCommand().WithSubscribe(() =>
  {
    OpenFileDialog openFileDialog = new()
    {
      Multiselect = true,
      Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp"
    };
    var result = openFileDialog.ShowDialog();
    if (result != true) return;
    // Only the first chosen file is used; it is re-saved as a PNG in the project folder under a
    // new GUID name, and the layer points to that copy.
    var file = Path.Combine(GModel.ProjectPath, Guid.NewGuid().ToString() + ".png");

    using var img = new System.Drawing.Bitmap(openFileDialog.FileName);
    img.Save(file);

    // Logo is fitted into a box at most a tenth of the canvas and at most 70 px on each side, then
    // centred.
    var t = Utils.Scale(Math.Min(Gm.CWidth * 0.1, 70), Math.Min(Gm.CHeight * 0.1, 70), img.Width, img.Height);
    var w = t.Width;
    var h = t.Height;

    var g = new GLayer
    {
      Id = Guid.NewGuid().ToString(),
      IsImg = true,
      Logo = file,
      W = w,
      H = h,
      X = (Gm.CWidth - w) / 2,
      Y = (Gm.CHeight - h) / 2,
      FontSize = 24,
      FontWeight = System.Windows.FontWeights.Bold,
      FontFamily = new FontFamily("宋体"),
      Color = Colors.OrangeRed
    };
    SelectedLayer.Value = g;
    Gm.Layers.Add(g);
  }).AddTo(Disposables);

  /// <summary>
  /// Removes the layer with the given Id and resets the selection to a template layer, under the
  /// same lock the playback loop uses.
  /// </summary>
  public ReactiveCommand<string> DeletLayerCmd => new ReactiveCommand<string>().WithSubscribe(x =>
  {
    lock (_lock)
    {
      try
      {
        var layer = Gm.Layers.FirstOrDefault(o => o.Id == x);
        Gm.Layers.Remove(layer);
        SelectedLayer.Value = initGLayer();
      }
      catch
      { }
    }
  }).AddTo(Disposables);

  /// <summary>
  /// Any argument other than "no" asks for confirmation first; "no" is passed after an export so
  /// the editor resets without asking.
  /// </summary>
  public AsyncReactiveCommand<string> ReStartCmd => new AsyncReactiveCommand<string>().WithSubscribe(async x =>
  {
    if (x != "no")
    {
      CustomDialog dialog = new() { DialogContentMargin = new GridLength(0), Background = Brushes.Transparent };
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
      dialog.Content = new MsgView { DataContext = vvm };

      await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
      await dialog.WaitUntilUnloadedAsync();
      var dr = vvm.DialogResult;
      if (dr != true) return;
    }
    // Setting Pattern to None comes last, so PlayEffectDo runs against the new empty model and
    // returns at once.
    StopAnimation();
    Init = false;
    Gm = new GModel();
    SelectedLayer.Value = initGLayer();
    gItems = null;
    Max = 0;
    timeRange.EndTime = Max;
    timeRange.StartTime = 0;
    WBitmap = null;
    Pattern = Pattern.None;
  }).AddTo(Disposables);

  /// <summary>
  /// Template layer that holds default text settings for the next text layer.
  /// </summary>
  private GLayer initGLayer()
  {
    return new GLayer() { FontSize = 24, FontWeight = System.Windows.FontWeights.Bold, FontFamily = new FontFamily("宋体"), Color = Colors.OrangeRed };
  }

  /// <summary>
  /// Shows the save settings dialog, then, without IsVip, a prompt where true runs VipCmd and null
  /// cancels, while false continues. The result dialog then runs RunAction. Each step reuses the
  /// same CustomDialog.
  /// </summary>
  public AsyncReactiveCommand StartGenerateCmd => new AsyncReactiveCommand().WithSubscribe(async () =>
  {
    CustomDialog dialog = new() { DialogContentMargin = new GridLength(0), Background = Brushes.Transparent };
    var vm = new SaveSettingViewModel();
    vm.CloseAction = async () =>
    {
      await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
    };
    vm.ChicunShow = Visibility.Visible;
    vm.HuazhiShow = Visibility.Visible;
    // Default name is derived by Utils.GetName from a placeholder name in the output folder.
    vm.FileName.Value = Path.GetFileName(Utils.GetName(Path.Combine(vm.Outdir.Value, "未命名.gif")));
    dialog.Content = new SaveSettingView { DataContext = vm };
    await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
    await dialog.WaitUntilUnloadedAsync();
    var dr = vm.DialogResult;
    if (dr != true) return;
    if (!UserConfig.Instance.IsVip)
    {
      var vvm = new VipTipViewModel();
      vvm.CloseAction = async () =>
      {
        await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
      };
      dialog.Content = new VipTipView { DataContext = vvm };
      await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
      await dialog.WaitUntilUnloadedAsync();
      dr = vvm.DialogResult;
      if (dr == true)
      {
        App.AppVm.VipCmd.Execute();
        return;
      }
      else if (dr == null)
      {
        return;
      }
    }

    ResultViewModel rvm = new ResultViewModel();
    rvm.CloseAction = async () =>
    {
      await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
    };
    rvm.FileName = vm.FileName.Value;
    rvm.Outdir = vm.Outdir.Value;
    rvm.RunAction = () =>
    {
      var opt = new GMOption
      {
        BgColor = Gm.BgColor,
        Width = Gm.CWidth,
        Height = Gm.CHeight,
      };
      // Trim range and frames are compared as rectangles on the X axis only; the height of 5 is a
      // constant.
      var curR = new Rect(timeRange.StartTime, 0, timeRange.EndTime - timeRange.StartTime, 5);
      foreach (var item in Gm.Items.ToList())
      {
        var itemTR = new Rect(item.StartTime, 0, item.EndTime - item.StartTime, 5);
        if (curR.IntersectsWith(itemTR))
        {
          var frame = (GItem)item.Clone();
          // Clips a frame that straddles the range edge, e.g. frame 101–200 with trim start 150
          // keeps 50 ms of Delay. When the range falls inside a single frame, both sides are
          // clipped.
          if (frame.StartTime < timeRange.StartTime)
          {
            frame.Delay -= (timeRange.StartTime - frame.StartTime);
            frame.StartTime = Convert.ToInt32(timeRange.StartTime);
          }
          if (frame.EndTime > timeRange.EndTime)
          {
            frame.Delay -= (frame.EndTime - timeRange.EndTime);
            frame.EndTime = Convert.ToInt32(timeRange.EndTime);
          }
          // Delay goes from milliseconds to seconds and is divided by speed, e.g. 100 ms at Fast 2
          // becomes 0.05.
          frame.Delay = (frame.Delay / fast) / 1000;
          // Rotation and flips are copied onto every exported frame.
          frame.Angle = Angle;
          frame.FlipX = FlipX;
          frame.FlipY = FlipY;
          opt.Items.Add(frame);
        }
      }
      // With IsVip every layer is exported; otherwise image layers are dropped and text layers
      // lose their effects.
      if (UserConfig.Instance.IsVip)
      {
        foreach (var item in Gm.Layers)
        {
          opt.Layers.Add((GLayer)item.Clone());
        }
      }
      else
      {
        foreach (var item in Gm.Layers)
        {
          if (!item.IsImg)
          {
            var layer = (GLayer)item.Clone();
            layer.Effects = Effects.None;
            opt.Layers.Add(layer);
          }
        }
      }
      // Watermark layer is added when IsVip is off or the watermark is set to show; ZIndex 999 and
      // a 45-degree angle are fixed here.
      if (!UserConfig.Instance.IsVip || Watermark == WatermarkState.Show)
      {
        var mark = new GLayer
        {
          IsImg = false,
          Color = System.Windows.Media.Color.FromArgb(200, 255, 255, 255),
          X = 5,
          Y = 5,
          FontFamily = new FontFamily("Microsoft YaHei"),
          FontSize = LogoSize,
          Text = "#-#-|转转大师GIF",
          Angle = 45,
          Effects = Effects.None,
          ZIndex = 999
        };
        opt.Layers.Add(mark);
      }

      var dest = Path.Combine(vm.Outdir.Value, vm.FileName.Value);
      // The .gif extension is added when missing, with case ignored.
      if (!dest.ToLower().EndsWith(".gif")) dest += ".gif";

      FileInfo fileInfo = new FileInfo(dest);
      // An existing file is deleted; if that throws, a new name is derived with Utils.GetName and
      // the output goes there.
      if (fileInfo.Exists)
      {
        try
        {
          fileInfo.Delete();
        }
        catch
        {
          vm.FileName.Value = Path.GetFileName(Utils.GetName(Path.Combine(vm.Outdir.Value, vm.FileName.Value)));
          dest = Path.Combine(vm.Outdir.Value, vm.FileName.Value);
        }
      }
      else
      {
        // The target folder is created when missing.
        if (!fileInfo.Directory.Exists)
          fileInfo.Directory.Create();
      }
      // Huazhi picks quality 60, 80 or 100, and Chicun picks one of six output sizes.
      var quality = new int[] { 60, 80, 100 }[vm.Huazhi];
      var wh = new int[] { 240, 360, 450, 480, 750, 1280 }[vm.Chicun];
      // The largest size exports from the capped source size kept in originalWidth and
      // originalHeight, not the on-screen canvas, shaped by SetOutputSize. Zoom carries the ratio
      // from canvas height to the output height.
      if (wh == 1280)
      {
        opt.Width = originalWidth;
        opt.Height = originalHeight;
      }
      opt.SetOutputSize(Ratio, wh);
      if (wh == 1280)
        opt.Zoom = Convert.ToSingle(opt.Height) / gm.CHeight;
      var img = new ImgUtil();
      img.Generate(opt, dest, quality, Config.Instance.TempDir);
      // History database sits in a folder under Documents that is created if missing.
      using (var db = new LiteDatabase(Path.Combine(Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GifAdvanced")).FullName, "data.db")))
      {
        var collection = db.GetCollection<History>("History");
        var history = new History
        {
          Name = Path.GetFileNameWithoutExtension(dest),
          Img = dest,
          CreateTime = DateTime.Now,
          FileSize = new FileInfo(dest).Length,
          Size = $"{opt.Width}x{opt.Height}",
        };
        // Index on CreateTime is declared unique before each insert.
        collection.EnsureIndex(x => x.CreateTime, true);
        collection.Insert(history);
      }
    };

    dialog.Content = new ResultView { DataContext = rvm };
    await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
    await dialog.WaitUntilUnloadedAsync();
    dr = rvm.DialogResult;

    // A true result resets the editor without asking.
    if (dr == true)
      ReStartCmd.Execute("no");
  }).AddTo(Disposables);

  public ReactiveCommand<RoutedEventArgs> CropChangedCmd => new ReactiveCommand<RoutedEventArgs>().WithSubscribe(r =>
  {
    // The crop control's start and end become the trim range, and the playback index is rebuilt
    // for it.
    var control = r.Source as GifClient.Controls.CropControl;
    timeRange.StartTime = control.StartTime;
    timeRange.EndTime = control.EndTime;
    GetIndexRange(timeRange);
  }).AddTo(Disposables);

  /// <summary>
  /// Available view size; the ratio fitting and the load both fit content into it.
  /// </summary>
  public void SetCWH(double w, double h)
  {
    ActualWidth = w;
    ActualHeight = h;
  }

  void PlayEffectDo(Pattern oldEffect, Pattern newEffect)
  {
    // No frames means nothing to reorder or retime.
    if (Gm.Items.Count == 0)
      return;
    //旧的反向
    if (oldEffect == Pattern.PingPong)
    {
      // PingPong doubled the list, so dropping the second half restores it, e.g. 6 items give half
      // 3 and indices 5, 4 and 3 are removed.
      var half = Gm.Items.Count / 2;
      var last = Gm.Items.Count - 1;
      for (int i = last; i >= half; i--)
      {
        Gm.Items.RemoveAt(i);
      }
    }
    else if (oldEffect == Pattern.Reverse)
    {
      // Reversing a second time restores the original order.
      var items = Gm.Items.Reverse().ToList();
      Gm.Items.Clear();
      foreach (var item in items)
      {
        Gm.Items.Add(item);
      }
    }
    //新的效果
    if (newEffect == Pattern.PingPong)
    {
      // Appends reversed clones, so A B C becomes A B C C' B' A'.
      var items = Gm.Items.ToList();
      var mirrored = new List<GItem>();
      foreach (var item in items)
      {
        mirrored.Add(item.Clone() as GItem);
      }
      mirrored.Reverse();
      foreach (var item in mirrored)
      {
        Gm.Items.Add(item);
      }
    }
    else if (newEffect == Pattern.Reverse)
    {
      var items = Gm.Items.Reverse().ToList();
      Gm.Items.Clear();
      foreach (var item in items)
      {
        Gm.Items.Add(item);
      }
    }
    // Timings are rebuilt with the same span scheme AddAsync uses, and the trim range resets to
    // the full length.
    var start = 0;
    for (int i = 0; i < Gm.Items.Count; i++)
    {
      var delay = Convert.ToInt32(Gm.Items[i].Delay);
      Gm.Items[i].StartTime = start + (i == 0 ? 0 : 1);
      Gm.Items[i].EndTime = start + delay;
      start += delay;
    }
    gItems = Gm.Items.Select(o => new FrameSpan { StartTime = o.StartTime, EndTime = o.EndTime, FileName = o.FileName }).ToList();
    Max = Gm.Items.Max(o => o.EndTime);
    timeRange.EndTime = Max;
    timeRange.StartTime = 0;
    GetTimeLineImgs(Max, gItems);
    GetIndexRange(timeRange);
  }

  /// <summary>
  /// Picks ten thumbnails at evenly spaced times; each is the latest frame starting at or before
  /// that time, e.g. Max 1000 samples 0, 100 … 900. The first span starts at 0, so every point
  /// finds a frame.
  /// </summary>
  private void GetTimeLineImgs(double max, List<FrameSpan> ts)
  {
    Application.Current.Dispatcher.Invoke(() => Imgs.Clear());
    var w = max / 10;
    double all = 0;
    for (int i = 0; i < 10; i++)
    {
      var img = ts.Where(o => o.StartTime <= all).OrderByDescending(o => o.StartTime).FirstOrDefault().FileName;
      Application.Current.Dispatcher.Invoke(() => Imgs.Add(img));
      all += w;
    }
  }

  /// <summary>
  /// Starts two loops: one paints frames at their own durations, the other moves the Pos cursor in
  /// 5 ms steps; the two are not synchronised.
  /// </summary>
  public void StartAnimation()
  {
    StopAnimation();
    cancellationTokenSource = new CancellationTokenSource();
    // Each pair of loops checks its own token, so a later start's new source never revives them.
    var token = cancellationTokenSource.Token;
    double curTime = 0;
    double interval = 5;
    // Without a bitmap no loops start.
    if (WBitmap == null) return;
    Task.Factory.StartNew(async () =>
    {
      while (!token.IsCancellationRequested)
      {
        try
        {
          stopwatch.Restart();
          // GifFrames is keyed by position in the start-time order. Between startIndex and
          // endIndex every key is present, because the overlap test picks a contiguous run. It is
          // read under the lock that GetIndexRange rebuilds it under; if it is empty, the lookup
          // throws and the catch below waits and retries.
          (string file, double milliseconds) frame;
          lock (_lock) frame = GifFrames[gifIndex];
          using var bitmap = new System.Drawing.Bitmap(frame.file);
          var bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
              System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
          try
          {
            var rect = new System.Windows.Int32Rect(0, 0, bitmap.Width, bitmap.Height);
            Application.Current.Dispatcher.Invoke(() =>
            {
              WBitmap.Lock();
              WBitmap.WritePixels(rect, bitmapData.Scan0, bitmapData.Stride * bitmap.Height, bitmapData.Stride);
              WBitmap.AddDirtyRect(rect);
              WBitmap.Unlock();
            });
          }
          finally
          {
            bitmap.UnlockBits(bitmapData);
          }
          lock (_lock)
          {
            gifIndex++;
            // Past the last frame in range, playback wraps to the first.
            if (gifIndex > endIndex) { gifIndex = startIndex; }
          }
          stopwatch.Stop();
          // Waits the frame duration less the time already spent and a 4 ms margin, divided by
          // speed, e.g. 100 ms with 30 ms spent at Fast 1 waits 66 ms; never less than 1 ms.
          int d = (int)((frame.milliseconds - stopwatch.ElapsedMilliseconds - 4) / Fast);
          if (d <= 0) d = 1;
          await Task.Delay(d);
        }
        catch
        {
          // Any failure in a step, such as an empty GifFrames or an unreadable file, waits 5 ms
          // and retries.
          await Task.Delay((int)interval);
        }
      }
    }, token);
    Task.Factory.StartNew(async () =>
    {
      while (!token.IsCancellationRequested)
      {
        try
        {
          // The cursor moves up 5 ms per tick and wraps to StartTime once it passes EndTime or is
          // below StartTime.
          Pos = curTime;
          curTime += interval;
          if (curTime < timeRange.StartTime)
            curTime = timeRange.StartTime;
          else if (curTime > timeRange.EndTime)
            curTime = timeRange.StartTime;
          await Task.Delay((int)(interval / Fast));
        }
        catch (Exception)
        {
          await Task.Delay((int)(interval / Fast));
        }
      }
    }, token);
  }

  /// <summary>
  /// Cancels the current source once; both loops see it at their next loop check.
  /// </summary>
  public void StopAnimation()
  {
    if (cancellationTokenSource != null && !cancellationTokenSource.IsCancellationRequested)
    {
      cancellationTokenSource.Cancel();
    }
  }

  /// <summary>
  /// Keyed by position in the start-time order of gItems; values hold the frame file and its
  /// duration clipped to the trim range.
  /// </summary>
  private Dictionary<int, (string file, double milliseconds)> GifFrames = new Dictionary<int, (string file, double milliseconds)>();

  /// <summary>
  /// 起始结束index
  /// </summary>
  /// <param name="range"></param>
  private void GetIndexRange(TimeRange range)
  {
    // A span is kept when EndTime ≥ range start and StartTime < range end, with its duration
    // clipped, e.g. spans 0–100 and 101–200 with range 150–200 keep only the second at 50 ms. With
    // no match startIndex stays at Count and endIndex at 0, leaving GifFrames empty.
    lock (_lock)
    {
      GifFrames.Clear();
      if (gItems == null) return;
      var items = gItems.OrderBy(o => o.StartTime).ToList();
      startIndex = items.Count;
      endIndex = 0;
      for (int i = 0; i < items.Count; i++)
      {
        if (items[i].EndTime >= range.StartTime && items[i].StartTime < range.EndTime)
        {
          var s = items[i].StartTime;
          var e = items[i].EndTime;
          if (s < range.StartTime) s = range.StartTime;
          if (e > range.EndTime) e = range.EndTime;
          GifFrames.Add(i, (items[i].FileName, e - s));
          if (startIndex > i) startIndex = i;
          if (endIndex < i) endIndex = i;
        }
      }
      // Playback restarts from the first frame in range.
      gifIndex = startIndex;
    }
  }
  /// <summary>
  /// Disposing stops the playback loops.
  /// </summary>
  protected virtual void Dispose(bool disposing)
  {
    if (disposing)
    {
      StopAnimation();
    }
  }

  #region 帮助

  /// <summary>
  /// Time span of one frame in milliseconds plus its PNG path.
  /// </summary>
  private class FrameSpan { public double StartTime; public double EndTime; public string FileName; }

  /// <summary>
  /// Returns null for a blank path. OnLoad caching reads the whole stream during EndInit, so the
  /// stream can close on return; FileShare.ReadWrite allows other open handles on the file.
  /// </summary>
  private BitmapImage SourceFrom(string fileSource, Rotation rotation = Rotation.Rotate0)
  {
    if (string.IsNullOrWhiteSpace(fileSource)) return null;
    using var stream = new FileStream(fileSource, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    var bs = new BitmapImage();
    bs.BeginInit();
    bs.CacheOption = BitmapCacheOption.OnLoad;
    bs.StreamSource = stream;
    bs.Rotation = rotation;
    bs.EndInit();
    return bs;
  }

  /// <summary>
  /// Inclusive range of GifFrames keys for playback and the current key; all three are guarded by
  /// _lock.
  /// </summary>
  private int startIndex = 0;
  private int endIndex = 0;
  private int gifIndex = 0;

  #endregion
}
