/*
 * Keeps the list of GIF items, fills it from file and folder pickers, saves the output folder in
 * the config, and runs a batch that shrinks each item below its size limit. The batch runs on a
 * background task and, per item, calls the gifsicle encoder again and again with stronger settings
 * in three stages, checking the output size after each call. Each encoder call stores a new
 * cancellation source in tokenSource and its process in instance; ClearCmd cancels and kills
 * those, and the loops stop when they see the cancel.
 */
using GifClient.Util;
using GifClient.Views;
using LiteDB;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace GifClient.ViewModels
{
    public class CompressionViewModel : ViewModelBase
    {
        private MahApps.Metro.Controls.Dialogs.IDialogCoordinator _dialogCoordinator;
        /// <summary>
        /// Replaced by every encoder call and cleared at the start of a run; the run's loops read
        /// it to notice a cancel from ClearCmd.
        /// </summary>
        private CancellationTokenSource tokenSource;
        private Instances.IProcessInstance instance;

        public MahApps.Metro.Controls.Dialogs.IDialogCoordinator DialogCoordinator
        {
            get
            {
                return _dialogCoordinator;
            }
            set
            {
                _dialogCoordinator = value;
            }
        }

        public CompressionViewModel(MahApps.Metro.Controls.Dialogs.IDialogCoordinator dialogCoordinator)
        {
            _dialogCoordinator = dialogCoordinator;

            this.Compressions = new ObservableCollection<Compression>();
            this.Outdir = GifClient.Util.Config.Instance.Outdir;

            // With true, ObserveProperty also emits the current value at once, so the command
            // starts enabled only if a non-empty output folder was loaded.
            var canExecute = this.ObserveProperty(o => o.Outdir, true)
                .Select(x => !string.IsNullOrEmpty(x))
                .ToReadOnlyReactiveProperty();
            this.CompressionCmd = new AsyncReactiveCommand(canExecute).WithSubscribe(this.CompressionAsync);

            // Stores a changed folder in the config and saves it; the initial emission equals the
            // stored value and is skipped, so the config is not rewritten on start.
            this.ObserveProperty(o => o.Outdir, true)
                .Subscribe(x =>
                {
                    if (!string.IsNullOrEmpty(x) && x != GifClient.Util.Config.Instance.Outdir)
                    {
                        GifClient.Util.Config.Instance.Outdir = x;
                        Config.Save();
                    }
                })
                .AddTo(this.Disposables);
        }

        /// <summary>
        /// Each label's leading digits give the limit and its text picks the unit: labels
        /// containing 10M, 5M, 3M, 2M or 1M are megabytes, the rest kilobytes, so the last entry
        /// means 200 × 1024 = 204800 bytes.
        /// </summary>
        public static List<string> Limits { get; } = new List<string>()
        {
            "<10M 公众号(最大)",
            "<5M 公众号(推荐)",
            "<3M使用较多",
            "<2M自媒体（推荐）",
            "<1M 表情（最大）",
            "<500K 表情（推荐）",
            "<200k 最小尺寸"
        };

        private string outdir;
        public string Outdir
        {
            get { return outdir; }
            set
            {
                SetProperty(ref outdir, value);
            }
        }

        private bool loading = false;
        public bool Loading
        {
            get { return loading; }
            set { SetProperty(ref loading, value); }
        }

        public ObservableCollection<Compression> Compressions { get; }

        public AsyncReactiveCommand CompressionCmd { get; }
        /// <summary>
        /// Runs the batch. Free users see the VIP prompt first; whatever they answer, the run goes
        /// on, but for a non-VIP user it stops at the second unchecked item.
        /// </summary>
        private async Task CompressionAsync()
        {
            if (this.Compressions.Count == 0)
                return;

            var dialog = new MahApps.Metro.Controls.Dialogs.CustomDialog()
            {
                DialogContentMargin = new GridLength(0),
                Background = Brushes.Transparent,
            };

            if (!UserConfig.Instance.IsVip)
            {
                var vm = new VipConfirmViewModel()
                {
                    CloseAction = async () => { await _dialogCoordinator.HideMetroDialogAsync(this, dialog); },
                };
                dialog.Content = new VipConfirmView() { DataContext = vm };
                await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
                // Waits for the dialog to close so that DialogResult holds the user's answer.
                await dialog.WaitUntilUnloadedAsync();
                if (vm.DialogResult == true)
                {
                    App.AppVm.VipCmd.Execute();
                }
            }

            this.Loading = true;
            // Drops a source cancelled in an earlier run, so the checks below see no cancel until
            // the first encoder call creates a new one.
            tokenSource = null;
            Regex regex = new Regex(@"\d+", RegexOptions.Compiled);
            await Task.Run(async delegate
            {
                // The item being compressed, put back to pending if the batch fails on it.
                Compression current = null;
                try
                {
                    int count = 0;

                    // Checked items are already done or up to date, and they do not count toward
                    // the free-user limit. The run goes through a copy of the list, so files added
                    // meanwhile wait for the next run and files deleted meanwhile are skipped.
                    foreach (var c in this.Compressions.ToList())
                    {
                        if (c.Check || !this.Compressions.Contains(c))
                            continue;

                        if (tokenSource?.IsCancellationRequested == true)
                            break;
                        // count grows for every unchecked item reached, including one already
                        // under its limit, which still uses up the single free item.
                        if (++count > 1 && !UserConfig.Instance.IsVip)
                        {
                            break;
                        }

                        current = c;
                        c.State = 1;
                        c.Progress = 2;
                        int progress = 5;

                        // Example: "<2M..." gives digits 2 and the 2M test makes 2 × 1024 × 1024 =
                        // 2097152 bytes; "<500K..." gives 500 × 1024 = 512000 bytes. limitNumber
                        // keeps the bare digits for the output name.
                        int outSize = Convert.ToInt32(regex.Match(c.OutSize).Value);
                        int limitNumber = outSize;
                        if (c.OutSize.Contains("10M") || c.OutSize.Contains("5M") || c.OutSize.Contains("3M") || c.OutSize.Contains("2M") || c.OutSize.Contains("1M"))
                        {
                            outSize = outSize * 1024 * 1024;
                        }
                        else
                        {
                            outSize = outSize * 1024;
                        }

                        if (!Directory.Exists(this.Outdir))
                            Directory.CreateDirectory(this.Outdir);

                        // A file already under the limit is marked done without running the
                        // encoder; it opens as it is.
                        if (c.Length < outSize)
                        {
                            c.OutFile = c.FileName;
                            c.State = 2;
                            c.NewLength = c.Length;
                            c.Check = true;
                            continue;
                        }

                        // The output name is the lowercased source name with .gif replaced by
                        // _<digits>m.gif, so Cat.GIF with the 2M limit becomes cat_2m.gif in
                        // Outdir.
                        string ofile = Path.Combine(this.Outdir, Path.GetFileName(c.FileName).ToLower().Replace(".gif", "_" + limitNumber.ToString() + "m.gif"));

                        // isok turns true once an output under the limit exists, and each later
                        // stage runs only while it is false; lossy and scale carry over between
                        // stages.
                        bool isok = false;
                        int lossy = 20;
                        double scale = 1;
                        {
                            // Only the pixel size is needed; the bitmap is disposed at once so the
                            // file is not held open while the encoder reads it.
                            System.Drawing.Bitmap bit = new System.Drawing.Bitmap(c.FileName);
                            int bitW = bit.Width;
                            int bitH = bit.Height;
                            bit.Dispose();
                            // Stage 1, for unlocked images wider or taller than 800 px: scale
                            // drops one step per try at lossy 20, by 0.1 when the smaller side
                            // exceeds 2000 px, else 0.05. Example: 1200 × 900 tries 0.95, 0.90, …
                            // and stops after the try at about 0.40, where 900 × scale first falls
                            // under 400.
                            if (!c.LockWH && (bitW > 800 || bitH > 800))
                            {
                                double scaleStep = Math.Min(bitW, bitH) > 2000 ? 0.1 : 0.05;
                                while (true)
                                {
                                    if (tokenSource?.IsCancellationRequested == true)
                                    {
                                        break;
                                    }

                                    scale -= scaleStep;

                                    await CMDAsync(new string[] {
                                        c.FileName,
                                        "-o",
                                        ofile,
                                        "--lossy=" + lossy,
                                        "--scale=" + scale,
                                        "--colors=256",
                                        "--resize-method=sample" });


                                    FileInfo fi = new FileInfo(ofile);
                                    if (fi.Exists && fi.Length < outSize)
                                    {
                                        c.NewLength = fi.Length;
                                        isok = true;

                                        break;
                                    }

                                    progress += 2;
                                    c.Progress = progress;

                                    if (Math.Min(bitW * scale, bitH * scale) < 400 || scale < 0.4)
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                        // Stage 2: lossy rises by 20 per try from 40, at the scale stage 1 ended
                        // on. It gives up when the encoder wrote nothing, when the output grew
                        // compared with the try before, or after the try at lossy 160, the first
                        // value above 150.
                        long? last = null;
                        while (!isok)
                        {
                            if (tokenSource?.IsCancellationRequested == true)
                            {
                                break;
                            }

                            lossy += 20;

                            await CMDAsync(new string[] {
                                c.FileName,
                                "-o",
                                ofile,
                                "--lossy=" + lossy,
                                "--scale=" + scale,
                                "--colors=256",
                                "--resize-method=sample" });


                            FileInfo fi = new FileInfo(ofile);
                            // If the encoder wrote no file, this stage ends and stage 3 tries on.
                            if (fi.Exists && fi.Length < outSize)
                            {
                                c.NewLength = fi.Length;
                                isok = true;

                                break;
                            }

                            if (!fi.Exists || (last != null && fi.Length > last))
                            {
                                break;
                            }
                            else
                            {
                                progress += 5;
                                c.Progress = progress;

                                if (lossy > 150)
                                {
                                    break;
                                }

                                last = fi.Length;
                            }
                        }

                        // Stage 3: each try raises lossy by 5 up to 200, lowers scale by 0.02
                        // while unlocked and above 0.3, and cuts the palette 256, 128, 64;
                        // maxColor is decremented after use, so once it reaches 5 colors stays 64.
                        int maxColor = 8;
                        int colors = 256;
                        while (!isok)
                        {
                            if (tokenSource?.IsCancellationRequested == true)
                            {
                                break;
                            }
                            if (!c.LockWH && scale > 0.3)
                            {
                                scale -= 0.02f;
                            }
                            if (lossy < 200)
                            {
                                lossy += 5;
                            }
                            if (maxColor > 5)
                            {
                                colors = Convert.ToInt32(Math.Pow(2, maxColor--));
                            }

                            await CMDAsync(new string[] {
                                "--lossy=" + lossy,
                                "--colors=" + colors,
                                "--scale=" + scale,
                                "--resize-method=sample",
                                "-i",
                                c.FileName,
                                "-o",
                                ofile,
                                });

                            FileInfo fi = new FileInfo(ofile);

                            if (fi.Exists && fi.Length < outSize)
                            {
                                c.NewLength = fi.Length;
                                isok = true;

                                break;
                            }
                            else
                            {
                                progress += 1;
                                c.Progress = progress;
                                // Gives up only when nothing is left to tighten: scale locked or
                                // under 0.3, lossy at 200 and the palette at 64. The oversize
                                // output's length still goes to NewLength; with no output,
                                // NewLength keeps its old value.
                                if (c.LockWH || scale < 0.3)
                                {
                                    if (lossy >= 200 && maxColor <= 5)
                                    {
                                        if (!fi.Exists)
                                        {
                                            break;
                                        }
                                        c.NewLength = fi.Length;
                                        break;
                                    }
                                }
                            }
                        }

                        // Also reached when a stage gave up or a cancel stopped it, so the item is
                        // marked done with whatever ofile the last try left, which may be over the
                        // limit or absent.
                        c.State = 2;
                        c.OutFile = ofile;
                        c.Check = true;
                    }
                }
                catch (Exception e)
                {
                    // An error ends the run: it is logged and shown, and the item it stopped on
                    // is pending again.
                    LogUtil.Error(e.ToString());
                    // Only an item still in State 1 is put back; one already finished keeps its
                    // result.
                    if (current?.State == 1)
                    {
                        current.State = 0;
                        current.Progress = 0;
                    }
                    Application.Current.Dispatcher.Invoke(() => MessageBox.Show("压缩失败：" + e.Message));
                }
            });
            // Loading is reset here on the UI thread, after a finished or a failed run.
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.Loading = false;
            }));
        }

        /// <summary>
        /// The dialog runs on the UI thread, file sizes are read on a worker, and each item is
        /// added to Compressions through the dispatcher. A file picked twice becomes two items.
        /// </summary>
        public AsyncReactiveCommand AddFileCmd => new AsyncReactiveCommand().WithSubscribe(this.AddFileAsync).AddTo(this.Disposables);
        private async Task AddFileAsync()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog()
            {
                Multiselect = true,
                Filter = "gif|*.gif",
            };
            bool? ret = dlg.ShowDialog();
            if (!ret.GetValueOrDefault())
            {
                return;
            }

            this.Loading = true;

            await Task.Factory.StartNew(() =>
            {
                foreach (var fileName in dlg.FileNames)
                {
                    var compression = Add(fileName);

                    Application.Current.Dispatcher.Invoke(() => {
                        this.Compressions.Add(compression);
                    });
                }
            });

            this.Loading = false;
        }

        public AsyncReactiveCommand AddFolderCmd => new AsyncReactiveCommand().WithSubscribe(this.AddFolderAsync).AddTo(this.Disposables);
        private async Task AddFolderAsync()
        {
            var folderBrowser = new System.Windows.Forms.FolderBrowserDialog();
            var ret = folderBrowser.ShowDialog();
            if (ret != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            // Only .gif files directly in the chosen folder are taken; subfolders are not
            // searched.
            var fileNames = Directory.GetFiles(folderBrowser.SelectedPath, "*.gif");

            this.Loading = true;

            await Task.Factory.StartNew(() =>
            {
                foreach (var fileName in fileNames)
                {
                    var compression = Add(fileName);

                    Application.Current.Dispatcher.Invoke(() => {
                        this.Compressions.Add(compression);
                    });
                }
            });

            this.Loading = false;
        }

        /// <summary>
        /// Cancels the current encoder call's source and kills its process, then empties the list.
        /// A running batch stops its loops at the next token check and skips the removed items
        /// through its Contains check; errors from cancel or kill are ignored.
        /// </summary>
        public ReactiveCommand ClearCmd => new ReactiveCommand().WithSubscribe(() =>
        {
            try
            {
                tokenSource?.Cancel();
            }
            catch (Exception e)
            {
            }
            try
            {
                instance?.Kill();
            }
            catch (Exception e)
            {
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.Compressions.Clear();
            });
        }).AddTo(this.Disposables);

        /// <summary>
        /// A running batch skips the removed item if it has not reached it yet, since it checks
        /// Contains before each item.
        /// </summary>
        public ReactiveCommand<Compression> DeleteCmd => new ReactiveCommand<Compression>().WithSubscribe(o =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.Compressions.Remove(o);
            });
        }).AddTo(this.Disposables);

        /// <summary>
        /// Setting Outdir already stores and saves the folder through the constructor's
        /// subscription; the config is then written again with the same value. The string parameter
        /// is not used.
        /// </summary>
        public ReactiveCommand<string> SelectFolderCmd => new ReactiveCommand<string>().WithSubscribe(o =>
        {
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.Outdir = folderDialog.SelectedPath;
                GifClient.Util.Config.Instance.Outdir = folderDialog.SelectedPath;
                GifClient.Util.Config.Save();
            }
        }).AddTo(this.Disposables);

        /// <summary>
        /// The size is read once here, and the run compares this stored Length with the limit.
        /// </summary>
        private Compression Add(string file)
        {
            var info = new FileInfo(file);
            var compression = new Compression()
            {
                Length = info.Length,
                FileName = info.FullName,
            };
            return compression;
        }

        /// <summary>
        /// Runs gifsicle once and waits for it. Arguments are joined with spaces, and any
        /// containing a space, such as a file path, is quoted. A nonzero exit is logged, and
        /// exceptions are logged and not rethrown, so callers judge the result only by the output
        /// file.
        /// </summary>
        private async Task CMDAsync(string[] arguments)
        {
            // A fresh source per call, so a cancel from ClearCmd reaches this call and the loop
            // checks after it, until the next call replaces it.
            tokenSource = new CancellationTokenSource();
            try
            {
                // The encoder is resolved from the application folder, whatever the working
                // directory.
                var exe = Path.Combine(AppContext.BaseDirectory, "lib\\gifsicle\\x86\\gifsicle.exe ");
                var sb = new StringBuilder();
                foreach (var a in arguments)
                {
                    if (a.Contains(" "))
                    {
                        sb.Append("\"" + a + "\" ");
                    }
                    else
                    {
                        sb.Append(a + " ");
                    }
                }
                // Stored before waiting so that ClearCmd can kill this process while it runs.
                instance = Instances.Instance.Start(
                    exe,
                    sb.ToString());
                var result = await instance.WaitForExitAsync(tokenSource.Token);
                if (result.ExitCode != 0)
                {
                    LogUtil.Information(string.Join("\n", result.ErrorData));
                    LogUtil.Error($"command failed with exit code {result.ExitCode}: {string.Join("\n", result.ErrorData)}");
                }
            }
            catch (Exception e)
            {
                LogUtil.Error(e.ToString());
            }
        }
    }
}
