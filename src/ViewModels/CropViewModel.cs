/*
 * View model for a GIF crop screen. A GIF is picked by drag-and-drop or an open-file dialog, and
 * its pixel size and vertical DPI are read on a background thread before ImagePath and Init are
 * set on the UI thread, with Loading raised in between. Saving reuses one CustomDialog for each
 * step by swapping its content: first save settings, then a VIP prompt for non-VIP users, then a
 * result dialog. The result dialog's run action calls gifsicle with the crop rectangle in Rect and
 * records the output in a LiteDB history database. Reset clears Init, Rect and ImagePath,
 * optionally after a confirmation dialog.
 */
using GifClient.Util;
using GifClient.Views;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GifClient.ViewModels
{
    public class CropViewModel : ViewModelBase
    {

        string imagePath;
        bool init;
        bool loading;
        int w;
        int h;

        public string ImagePath
        {
            set { SetProperty(ref imagePath, value); }
            get { return imagePath; }
        }
        public bool Init
        {
            set { SetProperty(ref init, value); }
            get { return init; }
        }
        public bool Loading
        {
            set { SetProperty(ref loading, value); }
            get { return loading; }
        }

        public int W
        {
            set { SetProperty(ref w, value); }
            get { return w; }
        }

        public int H
        {
            set { SetProperty(ref h, value); }
            get { return h; }
        }
        /// <summary>
        /// Vertical DPI of the loaded image, set by GetSize and read only by Sz.
        /// </summary>
        double imgResolution;
        public double Resolution { get; set; }
        public Int32Rect Rect { get; set; }

        /// <summary>
        /// Ratio of the loaded image's vertical DPI to Resolution; for example, 192 DPI over a
        /// Resolution of 96 gives 2.
        /// </summary>
        public double Sz
        {
            get
            {
                try { return imgResolution / Resolution; } catch { return 0; }
            }
        }

        private IDialogCoordinator _dialogCoordinator;
        public CropViewModel(IDialogCoordinator dialogCoordinator)
        {
            this._dialogCoordinator = dialogCoordinator;
        }

        /// <summary>
        /// The getter builds a new command and adds it to Disposables on every read, so each
        /// binding gets its own instance.
        /// </summary>
        public AsyncReactiveCommand<DragEventArgs> DropUploadCmd => new AsyncReactiveCommand<DragEventArgs>()
            .WithSubscribe(x => DropUploadAsync(x))
            .AddTo(Disposables);

        /// <summary>
        /// 拖拽上传文件
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public async Task DropUploadAsync(DragEventArgs e)
        {
            // FileDrop data is an array of paths, and any other payload casts to null, which ends
            // the drop with nothing loaded.
            var fileNames = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (fileNames == null)
            {
                return;
            }
            if (fileNames.Length == 0)
            {
                return;
            }
            // Only the first dropped file with a .gif extension is loaded.
            var exs = fileNames.Select(s => Path.GetExtension(s).ToLowerInvariant()).ToList();
            string[] media = new string[] { ".gif" };
            // exs already holds extensions, and GetExtension of ".gif" is ".gif" again, so this
            // counts the .gif entries; a count of zero means nothing to load.
            var count = exs.Count(x => !string.IsNullOrEmpty(x) && media.Contains(Path.GetExtension(x)));
            if (count == 0)
            {
                return;
            }
            // exs lines up index for index with fileNames, so the first .gif position picks the
            // path in its original casing.
            var file = fileNames[exs.FindIndex(x => media.Contains(x))];
            // Loading is raised before the short delay, so the UI can show the loading state
            // before the blocking bitmap read starts.
            Loading = true;
            await Task.Delay(30);
            // GetSize runs off the UI thread, and the state that the view binds to is switched
            // through the Dispatcher once the size is known.
            var load = Task.Run(() =>
            {
                GetSize(file);
                App.Current.Dispatcher.Invoke(() =>
                {
                    this.ImagePath = file;
                    Loading = false;
                    Init = true;
                });
            });
            // A GIF that cannot be read ends the loading state and leaves the view empty.
            try { await load; } catch (Exception) { Loading = false; }
        }

        public ReactiveCommand<DragEventArgs> DragEnterCmd
           => new ReactiveCommand<DragEventArgs>()
               .WithSubscribe((DragEventArgs e) =>
               {
                   // Copy is offered for any file drag; the .gif filter applies only when the
                   // files are dropped.
                   e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
               })
               .AddTo(Disposables);


        public AsyncReactiveCommand OpenGifFileCmd => new AsyncReactiveCommand()
            .WithSubscribe(OpenGifFileAsync)
            .AddTo(Disposables);

        private async Task OpenGifFileAsync()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog() { Multiselect = false, Filter = "gif|*.gif" };

            if (openFileDialog.ShowDialog() != true)
                return;
            if (!Directory.Exists(Config.Instance.TempDir))
                Directory.CreateDirectory(Config.Instance.TempDir);
            Loading = true;
            await Task.Delay(30);
            // Same background load as in DropUploadAsync, using the single path chosen in the
            // dialog.
            var load = Task.Factory.StartNew(() =>
            {
                GetSize(openFileDialog.FileName);
                App.Current.Dispatcher.Invoke(() =>
                {
                    this.ImagePath = openFileDialog.FileName;
                    Loading = false;
                    Init = true;
                });
            });
            try { await load; } catch (Exception) { Loading = false; }
        }

        /// <summary>
        /// Opens the file as a System.Drawing Bitmap to read width, height and vertical DPI, then
        /// disposes it so the file is not held open. A file that cannot be read as an image throws,
        /// and the callers' catch turns that into Loading = false.
        /// </summary>
        public void GetSize(string s)
        {
            using (Bitmap b = new Bitmap(s))
            {
                W = b.Width;
                H = b.Height;
                imgResolution = b.VerticalResolution;
            }
        }



        public AsyncReactiveCommand SaveCmd => new AsyncReactiveCommand()
            .WithSubscribe(SaveAsync)
            .AddTo(Disposables);
        /// <summary>
        /// Each step shows the shared dialog and then waits until it unloads, which happens when
        /// that step's CloseAction hides it; the next step then swaps in new content.
        /// </summary>
        private async Task SaveAsync()
        {
            CustomDialog dialog = new CustomDialog() { DialogContentMargin = new System.Windows.GridLength(0), Background = System.Windows.Media.Brushes.Transparent };

            SaveSettingViewModel vm = new SaveSettingViewModel();
            vm.CloseAction = async () =>
            {
                await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
            };
            // Proposes a default name in the current output folder; Utils.GetName gets the full
            // path, and only the file-name part is kept.
            vm.FileName.Value = Path.GetFileName(Utils.GetName(Path.Combine(vm.Outdir.Value, "未命名.gif")));

            dialog.Content
                = new SaveSettingView { DataContext = vm };

            await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
            await dialog.WaitUntilUnloadedAsync();
            // Anything other than a confirmed settings dialog ends the save.
            if (vm.DialogResult != true)
                return;
            var binstance = Util.UserConfig.Instance;
            // For non-VIP users, true runs the VIP command and stops the save, null stops it, and
            // false goes on to the result dialog.
            if (!binstance.IsVip)
            {
                VipTipViewModel vvm = new VipTipViewModel();
                vvm.CloseAction = async () =>
                {
                    await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
                };

                dialog.Content
                    = new VipTipView { DataContext = vvm };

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
            ResultViewModel rvm = new ResultViewModel();
            rvm.CloseAction = async () =>
            {
                await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
            };
            rvm.FileName = vm.FileName.Value;
            rvm.Outdir = vm.Outdir.Value;
            // The action is handed to ResultViewModel and is not called here. It crops to Rect as
            // X,Y+WxH, so a Rect at 10,20 sized 100x50 gives the argument 10,20+100x50.
            rvm.RunAction = () =>
            {
                // Appends .gif when missing, so out\clip becomes out\clip.gif, while CLIP.GIF is
                // kept because the check is case-insensitive.
                string outPath = Path.Combine(vm.Outdir.Value, vm.FileName.Value);
                if (!outPath.ToLower().EndsWith(".gif"))
                {
                    outPath += ".gif";
                }

                FileInfo f = new FileInfo(outPath);
                // An existing output is removed before gifsicle writes a new one; when no file
                // exists, only the target folder is created if needed.
                if (f.Exists)
                {
                    try
                    {
                        f.Delete();
                    }
                    catch
                    {
                        // The existing file could not be deleted, so a fresh name is taken from
                        // Utils.GetName, which keeps the ".gif" of outPath, and the output path is
                        // rebuilt from it.
                        vm.FileName.Value = Path.GetFileName(Utils.GetName(outPath));
                        outPath = Path.Combine(vm.Outdir.Value, vm.FileName.Value);
                    }
                }
                else if (!f.Directory.Exists)
                {
                    f.Directory.Create();
                }
                // Blocks the calling thread until the external tool exits, so the history entry
                // below is written only after the output file exists. A tool that fails to start
                // or throws fails the save here, and a failed run that writes no file makes the
                // FileInfo length read throw.
                CMDAsync(new string[] { "--crop",
                                        string.Format("{0},{1}+{2}x{3}",Rect.X,Rect.Y,Rect.Width,Rect.Height),
                                        "-i",ImagePath ,
                                        "-o",outPath }).Wait();
                // History is kept in a LiteDB file under Documents\GifAdvanced, and the folder is
                // created on the first save.
                string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GifAdvanced");
                if (!System.IO.Directory.Exists(path))
                    System.IO.Directory.CreateDirectory(path);
                using (var db = new LiteDB.LiteDatabase(System.IO.Path.Combine(path, "data.db")))
                {
                    var collection = db.GetCollection<Model.History>("History");
                    // FileSize is read from the written output, and Size records the crop size
                    // rather than the source image size.
                    var h = new Model.History()
                    {
                        Name = System.IO.Path.GetFileNameWithoutExtension(outPath),
                        Img = outPath,
                        CreateTime = System.DateTime.Now,
                        FileSize = new System.IO.FileInfo(outPath).Length,
                        Size = $"{Rect.Width}x{Rect.Height}"
                    };
                    // The index on CreateTime is unique, so Insert rejects an entry whose
                    // CreateTime equals one already stored.
                    collection.EnsureIndex(x => x.CreateTime, true);
                    collection.Insert(h);
                }
            };

            dialog.Content
                = new ResultView { DataContext = rvm };

            await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
            await dialog.WaitUntilUnloadedAsync();

            // A confirmed result dialog resets without a prompt, because check defaults to false.
            if (rvm.DialogResult == true)
                await ResetAsync();
        }


        /// <summary>
        /// 同步执行Cmd命令
        /// </summary>
        /// <param name="arguments"></param>
        private static async Task CMDAsync(string[] arguments)
        {
            // Joins the arguments into one command line, wrapping any that contain a space in
            // quotes; for example, -i and C:\my gif.gif become -i "C:\my gif.gif" with a trailing
            // space. Any exception is rethrown with a gifsicle prefix and the original as the
            // inner exception.
            try
            {
                StringBuilder args = new StringBuilder();
                foreach (var s in arguments)
                {
                    if (s.Contains(" "))
                    {
                        args.Append("\"" + s + "\" ");
                    }
                    else
                    {
                        args.Append(s + " ");
                    }
                }

                // The tool is resolved from the application folder, whatever the working directory.
                var res = await Instances.Instance.FinishAsync(Path.Combine(AppContext.BaseDirectory, "lib\\gifsicle\\x86\\gifsicle.exe "), args.ToString());
                // A non-zero exit code is only written to standard error, since gifsicle also
                // exits with 1 after a warning such as a crop that does not fit; an exception
                // reaches the caller.
                if (res.ExitCode != 0)
                    Console.Error.WriteLine(string.Format("command failed with exit code {0}: {1}", res.ExitCode, string.Join('\n', res.ErrorData)));
            }
            catch (Exception ex) { throw new Exception("gifsicle: " + ex.Message, ex); }
        }

        /// <summary>
        /// The reset button passes true, so it always asks before clearing the crop.
        /// </summary>
        public AsyncReactiveCommand ResetCmd => new AsyncReactiveCommand()
            .WithSubscribe(() => ResetAsync(true))
            .AddTo(Disposables);

        /// <summary>
        /// With check set, only the first button, which gives DialogResult true, goes on to clear
        /// the state; dismissing or choosing the second button leaves everything as it is.
        /// </summary>
        private async Task ResetAsync(bool check = false)
        {

            if (check)
            {
                CustomDialog dialog = new CustomDialog() { DialogContentMargin = new System.Windows.GridLength(0), Background = System.Windows.Media.Brushes.Transparent };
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

                dialog.Content
                    = new MsgView { DataContext = vvm };

                await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
                await dialog.WaitUntilUnloadedAsync();

                if (vvm.DialogResult != true)
                {
                    return;
                }
            }//check end

            // Clearing these returns the view to its empty state; W, H and imgResolution keep the
            // last image's values until the next load replaces them.
            Init = false;
            Rect = Int32Rect.Empty;
            ImagePath = String.Empty;
        }

    }
}
