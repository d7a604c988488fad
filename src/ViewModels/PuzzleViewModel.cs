/*
 * Lays image files into a template chosen by how many files there are, lets the user switch
 * templates and aspect ratios, and generates a GIF from the filled cells through a chain of
 * dialogs. Each SelectedItem change carries the filled cells of the previous template into the new
 * one and recomputes IsReady, which enables StartGenerateCmd. Ratio changes resize the canvas only
 * after adding files has set Init, and ReStartCmd empties every template and clears Init. A single
 * CustomDialog is reused for the settings, VIP-tip and result views; each view is shown and
 * awaited until it unloads before the content is swapped.
 */
using GifClient.Controls;
using GifClient.Model;
using GifClient.Util;
using GifClient.Views;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace GifClient.ViewModels
{
    /// <summary>
    /// 拼图制作
    /// </summary>
    public class PuzzleViewModel : ViewModelBase
    {
        /// <summary>
        /// 模态框
        /// </summary>
        MahApps.Metro.Controls.Dialogs.IDialogCoordinator _dialogCoordinator;
        /// <summary>
        /// Every dialog in this class is shown and hidden through this coordinator, which the
        /// constructor receives.
        /// </summary>
        public MahApps.Metro.Controls.Dialogs.IDialogCoordinator DialogCoordinator
        {
            get => _dialogCoordinator;
            set => _dialogCoordinator = value;
        }

        private object _lock = new object();


        /// <summary>
        /// Holds the LayoutType of the template selected last. The SelectedItem subscription reads
        /// it to find the cells to carry over and then overwrites it. An empty value means nothing
        /// has been selected yet, so no carry-over happens.
        /// </summary>
        private string layoutType = "";

        /// <summary>
        /// These values are read only when RunAction executes and are passed to PzUtil.Generate.
        /// The defaults are a width of 8 and white.
        /// </summary>
        public ReactivePropertySlim<int> Border { get; } = new ReactivePropertySlim<int>(8);
        public ReactivePropertySlim<string> BorderColor { get; } = new ReactivePropertySlim<string>("#FFFFFF");

        public PuzzleViewModel(MahApps.Metro.Controls.Dialogs.IDialogCoordinator dialogCoordinator)
        {
            _dialogCoordinator = dialogCoordinator;
            // AddAsync indexes Items up to 13, so PuzzleModel must supply at least fourteen
            // templates.
            Pm = new PuzzleModel();
            // Assigned before the subscription below exists. ObserveProperty pushes this value
            // when it subscribes, so the first template is processed at once and sets layoutType
            // and IsReady.
            SelectedItem = Pm.Items[0];

            this.ObserveProperty(x => x.SelectedItem).Subscribe(x =>
            {
                if (x == null)
                {
                    return;
                }
                if (!string.IsNullOrEmpty(layoutType))
                {
                    // Finds the previous template by LayoutType, taking the first match. SetItems
                    // then writes its non-empty cells, in order, into the newly selected template.
                    var previous = Pm.Items.FirstOrDefault(o => o.LayoutType == layoutType);
                    var previousItems = GetItems(previous);
                    SetItems(previousItems);
                }
                layoutType = x.LayoutType;
                // Ready when every cell holds a picture: slots past the layout's cells are set
                // only with filled ones.
                IsReady = GetItems(x).All(o => !o.Empty);
            });

            this.ObserveProperty(o => o.Ratio).Subscribe(o =>
            {
                // Before any files are added, a ratio change is only stored and the canvas keeps
                // its size. RunAction still reads Ratio to choose which edge it scales by.
                if (!Init)
                {
                    return;
                }
                // Each branch rebuilds the canvas from InitWidth and InitHeight and resets Scale
                // to 1. For 16:9 the height is kept: with InitHeight 500, unit is 55.56, which
                // gives 889×500 after Convert.ToInt32 rounding. For 9:16 the width is kept in the
                // same way.
                if (o == WidthHeightRatio.D11)
                {
                    Pm.CWidth = Pm.InitWidth;
                    Pm.CHeight = Pm.InitHeight;
                    Scale = 1;
                }
                else if (o == WidthHeightRatio.D169)
                {
                    double unit = Pm.InitHeight / 9d;
                    Pm.CWidth = Convert.ToInt32(unit * 16);
                    Pm.CHeight = Convert.ToInt32(unit * 9);
                    Scale = 1;
                }
                else if (o == WidthHeightRatio.D916)
                {
                    double unit = Pm.InitWidth / 9d;
                    Pm.CWidth = Convert.ToInt32(unit * 9);
                    Pm.CHeight = Convert.ToInt32(unit * 16);
                    Scale = 1;
                }
            });

            // The command can run only while IsReady is true. Because it is an
            // AsyncReactiveCommand, it also cannot start again while StartGenerate is still
            // awaiting.
            StartGenerateCmd = this.ObserveProperty(o => o.IsReady)
                .ToAsyncReactiveCommand()
                .WithSubscribe(StartGenerate)
                .AddTo(Disposables);
        }

        public ReactiveProperty<Thickness> Radius { get; }
        public ReactiveProperty<SolidColorBrush> BorderBrush { get; }

        //比例
        private double scale;
        public double Scale
        {
            get => scale;
            // Every set, including the resets to 1 on ratio changes and file adds, also raises a
            // change for InvertedScale.
            set
            {
                SetProperty(ref scale, value);
                RaisePropertyChanged("InvertedScale");
            }
        }

        private PuzzleModel pm;
        public PuzzleModel Pm
        {
            get => pm;
            set => SetProperty(ref pm, value);
        }

        private bool isReady;
        public bool IsReady
        {
            get => isReady;
            set => SetProperty(ref isReady, value);
        }

        private WidthHeightRatio ratio = WidthHeightRatio.D11;
        public WidthHeightRatio Ratio
        {
            get => ratio;
            set => SetProperty(ref ratio, value);
        }

        private PuzzleItem selectedItem;
        public PuzzleItem SelectedItem
        {
            get => selectedItem;
            set => SetProperty(ref selectedItem, value);
        }

        private bool init;
        /// <summary>
        /// Set to true by AddAsync and back to false by ReStartCmd. The Ratio handler checks it.
        /// </summary>
        public bool Init
        {
            get => init;
            set => SetProperty(ref init, value);
        }

        private bool loading;
        /// <summary>
        /// 组件加载中
        /// </summary>
        public bool Loading
        {
            get => loading;
            set => SetProperty(ref loading, value);
        }

        /// <summary>
        /// 拖拽
        /// </summary>
        public AsyncReactiveCommand<DragEventArgs> DropUploadCmd
            => new AsyncReactiveCommand<DragEventArgs>().WithSubscribe(x =>
            {
                return DropUploadAsync(x);
            }).AddTo(Disposables);

        /// <summary>
        /// Drops that hold no file list, or no file with an accepted extension, return without
        /// touching any template. The extension check is case-insensitive: "a.JPG" passes and
        /// "a.webp" does not.
        /// </summary>
        public async Task DropUploadAsync(DragEventArgs e)
        {
            //获取选中的文件
            if (!(e.Data.GetData(DataFormats.FileDrop) is string[] files))
            {
                return;
            }
            if (files.Length == 0)
            {
                return;
            }
            string[] media = new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };  //获取指定的文件格式
            var all = files.Where(s => media.Contains(System.IO.Path.GetExtension(s).ToLowerInvariant())).ToList();
            if (all.Count == 0)
            {
                return;
            }
            await AddAsync(all.ToArray());
        }

        /// <summary>
        /// 拖拽进入
        /// </summary>
        public ReactiveCommand<DragEventArgs> DragEnterCmd
            => new ReactiveCommand<DragEventArgs>().WithSubscribe(e =>
            {
                // Gives a file drag the Copy effect and gives any other drag None.
                e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            }).AddTo(Disposables);


        /// <summary>
        /// 选中文件
        /// </summary>
        public AsyncReactiveCommand OpenGifFileCmd
            => new AsyncReactiveCommand().WithSubscribe(OpenGifFileAsync).AddTo(Disposables);

        private async Task OpenGifFileAsync()
        {
            var openFileDialog = new OpenFileDialog()
            {
                Multiselect = true,
                Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif"
            };
            // ShowDialog returns false or null when the user cancels, so files are added only
            // after a confirmed choice.
            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }
            await AddAsync(openFileDialog.FileNames);
        }

        /// <summary>
        /// The count of files picks a template with as many tiles (at most 9 files are placed);
        /// the files then fill its tiles in order.
        /// </summary>
        private async Task AddAsync(string[] files)
        {
            // Init is set before the files are placed, so that later Ratio changes resize the
            // canvas.
            Loading = true;
            Init = true;

            if (!System.IO.Directory.Exists(GModel.ProjectPath))
            {
                System.IO.Directory.CreateDirectory(GModel.ProjectPath);
            }

            // The background task only waits. All the work runs on the UI thread through
            // Dispatcher.Invoke because it changes bound properties and template cells, and
            // Loading stays true until that work is done.
            await Task.Factory.StartNew(() =>
            {
                //重新设置模板，这样不会有界面问题
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Changing SelectedItem here first runs its subscription, which carries over
                    // the old cells. For example, 5 files select Items[12] and fill cells 0 to 4,
                    // while 10 files select Items[13] and only the first 9 files are placed.
                    if (files.Length < 3)
                    {
                        SelectedItem = Pm.Items[0];
                    }
                    else if (files.Length == 3)
                    {
                        SelectedItem = Pm.Items[2];
                    }
                    else if (files.Length == 4)
                    {
                        SelectedItem = Pm.Items[6];
                    }
                    else if (files.Length <= 6)
                    {
                        SelectedItem = Pm.Items[12];
                    }
                    else
                    {
                        SelectedItem = Pm.Items[13];
                    }
                    // The selection change carried the filled tiles over; the files now replace
                    // them from the first tile on.
                    var cells = GetItems(SelectedItem);
                    // The cap of 9 matches the most slots that GetItems can return.
                    for (int i = 0; i < Math.Min(files.Length, 9); i++)
                    {
                        cells[i].FileName = files[i];
                        Scale = 1;
                    }
                    // Recomputed here because filling cells does not change SelectedItem, so its
                    // subscription does not run again.
                    IsReady = GetItems(SelectedItem).All(o => !o.Empty);
                });
            });
            Loading = false;
        }


        /// <summary>
        /// Collects the non-null slots Item0 to Item8 in slot order and skips any gaps. A list
        /// index matches its slot number only when no earlier slot is null. The list holds at most
        /// nine entries and is empty when every slot is null.
        /// </summary>
        private List<PzLayItem> GetItems(PuzzleItem puzzleItem)
        {
            var cells = new List<PzLayItem>();
            if (puzzleItem.Item0 != null)
            {
                cells.Add(puzzleItem.Item0);
            }
            if (puzzleItem.Item1 != null)
            {
                cells.Add(puzzleItem.Item1);
            }
            if (puzzleItem.Item2 != null)
            {
                cells.Add(puzzleItem.Item2);
            }
            if (puzzleItem.Item3 != null)
            {
                cells.Add(puzzleItem.Item3);
            }
            if (puzzleItem.Item4 != null)
            {
                cells.Add(puzzleItem.Item4);
            }
            if (puzzleItem.Item5 != null)
            {
                cells.Add(puzzleItem.Item5);
            }
            if (puzzleItem.Item6 != null)
            {
                cells.Add(puzzleItem.Item6);
            }
            if (puzzleItem.Item7 != null)
            {
                cells.Add(puzzleItem.Item7);
            }
            if (puzzleItem.Item8 != null)
            {
                cells.Add(puzzleItem.Item8);
            }
            return cells;
        }

        /// <summary>
        /// Writes the non-empty cells of the list into the current selection's slots from Item0
        /// onward, closing any gaps. For example, filled cells at positions 0 and 2 become Item0
        /// and Item1, and the remaining slots are left as they were. Returns without doing anything
        /// when nothing is selected.
        /// </summary>
        private void SetItems(List<PzLayItem> lists)
        {
            if (SelectedItem == null)
            {
                return;
            }
            var temp = lists.Where(o => !o.Empty).ToList();
            if (temp.Count >= 1)
            {
                this.selectedItem.Item0 = temp[0];
            }
            if (temp.Count >= 2)
            {
                this.selectedItem.Item1 = temp[1];
            }
            if (temp.Count >= 3)
            {
                this.selectedItem.Item2 = temp[2];
            }
            if (temp.Count >= 4)
            {
                this.selectedItem.Item3 = temp[3];
            }
            if (temp.Count >= 5)
            {
                this.selectedItem.Item4 = temp[4];
            }
            if (temp.Count >= 6)
            {
                this.selectedItem.Item5 = temp[5];
            }
            if (temp.Count >= 7)
            {
                this.selectedItem.Item6 = temp[6];
            }
            if (temp.Count >= 8)
            {
                this.selectedItem.Item7 = temp[7];
            }
            if (temp.Count >= 9)
            {
                this.selectedItem.Item8 = temp[8];
            }
        }

        /// <summary>
        /// 重新开始制作
        /// </summary>
        private AsyncReactiveCommand<string> reStartCmd;
        /// <summary>
        /// The command is built once and cached in reStartCmd. The argument "no" skips the
        /// confirmation, which StartGenerate relies on; any other value asks first and continues
        /// only if the answer is true.
        /// </summary>
        public AsyncReactiveCommand<string> ReStartCmd
            => reStartCmd ??= new AsyncReactiveCommand<string>().WithSubscribe(async x =>
            {
                if (x != "no")
                {
                    var dialog = new CustomDialog()
                    {
                        DialogContentMargin = new GridLength(0),
                        Background = Brushes.Transparent
                    };
                    MsgViewModel vvm = new MsgViewModel()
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
                    dialog.Content = new MsgView()
                    {
                        DataContext = vvm
                    };
                    await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
                    // Waiting for the unload holds the command here until CloseAction hides the
                    // dialog, so DialogResult is final when it is read.
                    await dialog.WaitUntilUnloadedAsync();
                    if (vvm.DialogResult != true)
                    {
                        return;
                    }
                }

                // Clearing Init makes the Ratio handler ignore changes until files are added
                // again.
                Init = false;
                // Every template gets empty cells again, so no picture of the last GIF is carried
                // into the new one.
                var fresh = new PuzzleModel();
                // Templates are paired by index, so fresh.Items must be at least as long as
                // Pm.Items. All nine slots of each template are replaced with the fresh, empty
                // ones.
                for (int i = 0; i < Pm.Items.Count; i++)
                {
                    var (item, empty) = (Pm.Items[i], fresh.Items[i]);
                    (item.Item0, item.Item1, item.Item2, item.Item3, item.Item4, item.Item5, item.Item6, item.Item7, item.Item8)
                        = (empty.Item0, empty.Item1, empty.Item2, empty.Item3, empty.Item4, empty.Item5, empty.Item6, empty.Item7, empty.Item8);
                }
                IsReady = false;

                // layoutType still names the old template, but its cells are now empty, so
                // SetItems carries nothing over and IsReady is recomputed for Items[0].
                SelectedItem = Pm.Items[0];

            }).AddTo(Disposables);

        /// <summary>
        /// 开始制作
        /// </summary>
        public AsyncReactiveCommand StartGenerateCmd { get; }

        /// <summary>
        /// 开始制作
        /// </summary>
        /// <returns></returns>
        private async Task StartGenerate()
        {

            // Parsed from the template's LayoutType string and used only for the VIP check below,
            // where values of 6 and above require VIP. This local shadows the layoutType field.
            int layoutType = Convert.ToInt32(SelectedItem.LayoutType);

            // This one dialog is reused for the settings, VIP-tip and result views in turn. Each
            // show is awaited until the dialog unloads before its content is replaced.
            var dialog = new CustomDialog()
            {
                DialogContentMargin = new GridLength(0),
                Background = Brushes.Transparent
            };

            //设置ViewModel到主窗体DialogContent
            SaveSettingViewModel vm = new SaveSettingViewModel();
            vm.CloseAction = async () =>
            {
                await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
            };
            vm.ChicunShow = Visibility.Visible;
            // Removes the last size option from the settings list. RunAction later uses vm.Chicun
            // to index its own six-entry size table by position.
            vm.Chicuns.RemoveAt(vm.Chicuns.Count - 1);
            vm.HuazhiShow = Visibility.Visible;
            // Proposes a default file name in the dialog's output folder and keeps only the name
            // part.
            vm.FileName.Value = System.IO.Path.GetFileName(Utils.GetName(System.IO.Path.Combine(vm.Outdir.Value, "未命名.gif")));
            dialog.Content = new SaveSettingView()
            {
                DataContext = vm
            };
            await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
            await dialog.WaitUntilUnloadedAsync();
            // Any result other than true ends the flow without generating anything.
            if (vm.DialogResult != true)
            {
                return;
            }

            //判断是否VIP
            if (!UserConfig.Instance.IsVip)
            {
                VipTipViewModel vvm = new VipTipViewModel();
                vvm.CloseAction = async () =>
                {
                    await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
                };
                dialog.Content = new VipTipView()
                {
                    DataContext = vvm
                };
                await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
                await dialog.WaitUntilUnloadedAsync();
                // Outcomes of the VIP tip: true starts the VIP flow and stops, and null stops.
                // False continues, but only for templates below 6.
                if (vvm.DialogResult == true)
                {
                    App.AppVm.VipCmd.Execute();
                    return;
                }
                if (!vvm.DialogResult.HasValue)
                {
                    return;
                }
                if (layoutType >= 6)
                {
                    var settings = new MetroDialogSettings()
                    {
                        AffirmativeButtonText = "确定"
                    };
                    await _dialogCoordinator.ShowMessageAsync(this, "提示", "非VIP会员无法使用此模板！", MessageDialogStyle.Affirmative, settings);
                    return;
                }
            }

            // RunAction reads the template, its cells, the border, the color and the canvas size
            // when it is invoked, not when it is built.
            ResultViewModel rvm = new ResultViewModel();
            rvm.CloseAction = async () =>
            {
                await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
            };
            rvm.FileName = vm.FileName.Value;
            rvm.Outdir = vm.Outdir.Value;
            rvm.RunAction = () =>
            {
                string layout = SelectedItem.LayoutType;
                List<PzLayItem> items = GetItems(SelectedItem);
                int border = Border.Value;
                string borderColor = BorderColor.Value;
                int width = Pm.CWidth;
                int height = Pm.CHeight;

                // Appends .gif unless the path already ends with it in any letter case: "clip"
                // becomes "clip.gif" and "clip.GIF" stays as it is.
                string outPath = System.IO.Path.Combine(vm.Outdir.Value, vm.FileName.Value);
                if (!(outPath.ToLower().EndsWith(".gif")))
                {
                    outPath += ".gif";
                }

                var fi = new System.IO.FileInfo(outPath);
                // An existing file is deleted first. If the delete throws, a new name from
                // Utils.GetName is written back to vm.FileName and used for outPath.
                if (fi.Exists)
                {
                    try
                    {
                        fi.Delete();
                    }
                    catch
                    {
                        // Utils.GetName keeps the .gif that outPath was given above.
                        vm.FileName.Value = System.IO.Path.GetFileName(Utils.GetName(outPath));
                        outPath = System.IO.Path.Combine(vm.Outdir.Value, vm.FileName.Value);
                    }
                }
                else if (!fi.Directory.Exists)
                {
                    fi.Directory.Create();
                }

                // The dialog's Huazhi index selects 60, 80 or 100 by position, and that value is
                // passed to PzUtil.
                int[] huazhis = new int[] { 60, 80, 100 };
                int huazhi = huazhis[vm.Huazhi];

                int[] chicuns = new int[] { 240, 360, 450, 480, 750, 1280 };
                int chicun = chicuns[vm.Chicun];
                float scale = 1;
                // Maps the canvas to the chosen size: by height for 1:1 and 9:16, and by width for
                // 16:9, so the long edge (either edge when square) becomes chicun. For example, an
                // 889×500 canvas at 16:9 with chicun 480 gives a scale of about 0.54 and a Size of
                // "480x270".
                if (Ratio == WidthHeightRatio.D11)
                {
                    scale = chicun / Convert.ToSingle(Pm.CHeight);
                }
                else if (Ratio == WidthHeightRatio.D169)
                {
                    scale = chicun / Convert.ToSingle(Pm.CWidth);
                }
                else
                {
                    scale = chicun / Convert.ToSingle(Pm.CHeight);
                }

                PzUtil util = new PzUtil(outPath, huazhi, Config.Instance.TempDir);
                util.Generate(width, height, layout, items, border, borderColor, scale);

                //插入本地数据
                string directoryPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GifAdvanced");
                if (!System.IO.Directory.Exists(directoryPath))
                {
                    System.IO.Directory.CreateDirectory(directoryPath);
                }
                // Each history record goes into data.db under Documents\GifAdvanced. The unique
                // index on CreateTime makes Insert throw if a record with the same timestamp
                // exists. FileSize is read after Generate returns, and FileInfo.Length throws if
                // nothing is at outPath.
                using (var data = new LiteDB.LiteDatabase(System.IO.Path.Combine(directoryPath, "data.db")))
                {
                    var collection = data.GetCollection<History>("History", LiteDB.BsonAutoId.ObjectId);
                    History history = new History()
                    {
                        Name = System.IO.Path.GetFileNameWithoutExtension(outPath),
                        Img = outPath,
                        CreateTime = DateTime.Now,
                        FileSize = new System.IO.FileInfo(outPath).Length,
                        Size = $"{Convert.ToInt32(width * scale)}x{Convert.ToInt32(height * scale)}"
                    };
                    // create a unique index
                    collection.EnsureIndex(x => x.CreateTime, true);
                    collection.Insert(history);
                }

            };
            dialog.Content = new ResultView()
            {
                DataContext = rvm
            };
            await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
            await dialog.WaitUntilUnloadedAsync();
            // A true result starts again at once by passing "no", which skips the confirmation.
            if (rvm.DialogResult == true)//再次制作
            {
                ReStartCmd.Execute("no");
            }
        }

        /// <summary>
        /// Returns a GLayer preset with font size 24, bold weight, a fixed font family and the
        /// color OrangeRed.
        /// </summary>
        private GLayer initGLayer()
        {
            return new GLayer()
            {
                FontSize = 24,
                FontWeight = System.Windows.FontWeights.Bold,
                FontFamily = new System.Windows.Media.FontFamily("宋体"),
                Color = System.Windows.Media.Colors.OrangeRed
            };
        }

    }
}
