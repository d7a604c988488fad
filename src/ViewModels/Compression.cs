/*
 * Holds one GIF in the compression list: its source path and size, the chosen size limit, the run
 * state and progress that the batch updates, and the output file. State 1 marks the item as
 * running and disables it. Picking a different limit clears Check and resets State to 0, so the
 * next run compresses the item again. Two commands open the output, either selected in Explorer or
 * in its associated program.
 */
using FFMediaToolkit.Decoding;
using LiteDB;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.IO;
using System.Windows;

namespace GifClient.ViewModels
{
    public class Compression : ViewModelBase
    {
        public string FileName { get; set; }

        public string Name
        {
            get
            {
                return Path.GetFileName(this.FileName);
            }
        }

        public long Length { get; set; }

        /// <summary>
        /// Default limit label; the batch reads its digits and unit from this text, so it must keep
        /// the form of the Limits entries.
        /// </summary>
        private string outSize = "<2M自媒体（推荐）";
        public string OutSize
        {
            get { return outSize; }
            set
            {
                // Compared before the new value is stored: a different limit clears Check, while
                // setting the same value sets Check to true.
                this.Check = value == this.outSize;
                this.SetProperty(ref outSize, value);
                this.State = 0;
            }
        }

        public bool LockWH { get; set; }

        private long newLength;
        public long NewLength
        {
            get { return newLength; }
            set
            {
                SetProperty(ref newLength, value);
            }
        }

        private bool check;
        public bool Check
        {
            get { return check; }
            set
            {
                SetProperty(ref check, value);
            }
        }

        private int state;
        public int State
        {
            get { return state; }
            set
            {
                SetProperty(ref state, value);
                // Only State 1, the running state, disables the item.
                this.IsEnabled = value != 1;
            }
        }

        private bool isEnabled = true;
        public bool IsEnabled
        {
            get { return isEnabled; }
            set { SetProperty(ref isEnabled, value); }
        }

        public string OutFile { get; set; }

        private int progress;
        public int Progress
        {
            get { return progress; }
            set { SetProperty(ref progress, value); }
        }

        public ReactiveCommand OpenFolderCmd => new ReactiveCommand().WithSubscribe(() =>
        {
            try
            {
                // The /select switch opens the containing folder with the file highlighted; any
                // failure is ignored.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + this.OutFile + "\"");
            }
            catch { }
        }).AddTo(this.Disposables);

        public ReactiveCommand OpenImgCmd => new ReactiveCommand().WithSubscribe(() =>
        {
            System.Diagnostics.Process p = new System.Diagnostics.Process();

            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(this.OutFile);
            p.StartInfo = info;
            // Shell execution opens the path with the program associated with its extension.
            p.StartInfo.UseShellExecute = true;
            try
            {
                p.Start();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
            finally
            {
                try
                {
                    if (p != null)
                    {
                        // Close frees only the Process object; the opened program keeps running.
                        p.Close();
                        p = null;
                    }
                }
                catch
                {
                }
            }
        }).AddTo(this.Disposables);
    }
}
