/*
 * Collects an output folder, a file name and three list choices for a save dialog, then closes it
 * with a result. Outdir starts from the saved Config value and FileName starts empty. Each
 * validates its own text, and RunCmd is enabled only while neither reports an error. Run
 * re-validates both and sets DialogResult to true only when both pass, while CloseCmd sets false.
 * The DialogResult subscription then cancels the token and calls CloseAction, which must be set
 * before either command fires. Picking a folder also writes it back to Config and saves it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using GifClient.Util;
using Prism.Mvvm;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;


namespace GifClient.ViewModels
{
    public class SaveSettingViewModel : ViewModelBase
    {
        private readonly CancellationTokenSource tokenSource;
        private bool? dialogResult;

        public Action CloseAction { get; set; }

        public bool? DialogResult
        {
            get { return dialogResult; }
            set => SetProperty(ref dialogResult, value);
        }

        public ReactiveProperty<string> FileName { get; }
        public ReactiveProperty<string> Outdir { get; }

        /// <summary>
        /// Display labels only; Chicun holds the selected index into this list, not the text, and
        /// the same pairing holds for Liucans with Liucan and Huazhis with Huazhi.
        /// </summary>
        public List<string> Chicuns
        {
            get;
        }

        private int chicun;

        public int Chicun
        {
            get { return chicun; }
            set => SetProperty(ref chicun, value);
        }

        private Visibility chicunShow = Visibility.Hidden;

        public Visibility ChicunShow
        {
            get { return chicunShow; }
            set => SetProperty(ref chicunShow, value);
        }

        public List<string> Liucans
        {
            get;
        }

        private int liucan;

        public int Liucan
        {
            get { return liucan; }
            set => SetProperty(ref liucan, value);
        }

        private Visibility liucanShow = Visibility.Hidden;

        public Visibility LiucanShow
        {
            get { return liucanShow; }
            set => SetProperty(ref liucanShow, value);
        }

        public List<string> Huazhis
        {
            get;
        }

        private int huazhi;

        public int Huazhi
        {
            get { return huazhi; }
            set => SetProperty(ref huazhi, value);
        }

        private Visibility huazhiShow = Visibility.Hidden;

        public Visibility HuazhiShow
        {
            get { return huazhiShow; }
            set => SetProperty(ref huazhiShow, value);
        }

        public SaveSettingViewModel()
        {
            Chicuns = new List<string>
            {
                "240P(适合表情分享)",
                "360P(适合公众号素材)",
                "450P(微博配图)",
                "480P(知乎配图)",
                "750P(电商平台)",
                "原图尺寸（最大1280p)"
            };
            ChicunShow = Visibility.Hidden;

            Liucans = new List<string>
            {
                "低(生成图片小)",
                "标准",
                "高(生成图片大)",
            };
            // Index 1 picks the middle of the three entries. Chicun and Huazhi keep their default
            // of 0, which is the first entry.
            Liucan = 1;
            LiucanShow = Visibility.Hidden;

            Huazhis = new List<string>
            {
                "标清",
                "高清",
                "超清",
            };

            HuazhiShow = Visibility.Hidden;


            tokenSource = new();
            // IgnoreInitialValidationError keeps the starting value from being flagged when the
            // dialog opens, so a blank saved folder shows no error until it is edited or forced.
            Outdir = new ReactiveProperty<string>(Config.Instance.Outdir, ReactivePropertyMode.IgnoreInitialValidationError)
                .SetValidateNotifyError(x =>
                {
                    // Blank text or any invalid path character fails. For example, C:\out passes
                    // because neither ':' nor '\' is an invalid path character.
                    if (!string.IsNullOrWhiteSpace(x))
                    {
                        if (x.IndexOfAny(Path.GetInvalidPathChars()) < 0)
                        {
                            return null;
                        }
                    }

                    return "路径错误";
                })
                .AddTo(Disposables);
            FileName = new ReactiveProperty<string>("", ReactivePropertyMode.IgnoreInitialValidationError)
                .SetValidateNotifyError(x =>
                {
                    // Uses the stricter file-name character set, so a:b or a\b fails here even
                    // though both would pass the Outdir check.
                    if (!string.IsNullOrWhiteSpace(x))
                    {
                        if (x.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                        {
                            return null;
                        }
                    }

                    return "名称错误";
                })
                .AddTo(Disposables);
            // Because the empty starting FileName is not flagged, the command starts enabled; the
            // forced validation in Run is what stops an untouched empty name.
            RunCmd = new IObservable<bool>[]
                {
                    Outdir.ObserveHasErrors.Inverse(),
                    FileName.ObserveHasErrors.Inverse(),
                }
                .CombineLatestValuesAreAllTrue()
                .ToReactiveCommand()
                .WithSubscribe(Run)
                .AddTo(Disposables);
            // Ignores the initial null push; the first true or false cancels the token and closes
            // through CloseAction.
            this.ObserveProperty(o => o.DialogResult, isPushCurrentValueAtFirst: true)
                .Subscribe(x =>
                {
                    if (x != null)
                    {
                        tokenSource.Cancel();
                        CloseAction.Invoke();
                    }
                }).AddTo(Disposables);
        }


        public ReactiveCommand CloseCmd => new ReactiveCommand()
            .WithSubscribe(() =>
            {
                DialogResult = false;
            })
            .AddTo(Disposables);

        public ReactiveCommand RunCmd { get; }

        private void Run()
        {
            // ForceValidate runs the checks even on untouched values. An empty starting FileName
            // becomes a visible error, and HasErrors then disables RunCmd.
            Outdir.ForceValidate();
            FileName.ForceValidate();
            if (Outdir.HasErrors || FileName.HasErrors)
            {
                return;
            }

            DialogResult = true;
        }

        public ReactiveCommand<string> SelectPathCmd => new ReactiveCommand<string>()
            .WithSubscribe(x =>
            {
                // Cancelling the folder picker changes nothing. On OK, the new path goes through
                // Outdir's validation and is also persisted, so the next dialog starts from it.
                var path = new System.Windows.Forms.FolderBrowserDialog();
                if (path.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Outdir.Value = path.SelectedPath;
                    Config.Instance.Outdir = path.SelectedPath;
                    Config.Save();
                }
            })
            .AddTo(Disposables);
    }
}
