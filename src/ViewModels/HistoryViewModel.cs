/*
 * Loads saved History records from a LiteDB file, data.db, in a GifAdvanced folder under My
 * Documents into Items, newest first, and offers commands to close the view, reveal or open a file
 * path, and delete a record from both the database and the list. Each command opens its own
 * short-lived database connection. LoginInfo derives membership flags and an expiry label from a
 * day count.
 */
using GifClient.Model;
using LiteDB;
using LiteDB.Engine;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using static System.Math;
using static System.Double;

namespace GifClient.ViewModels
{
    public class HistoryViewModel : ViewModelBase
    {
        /// <summary>
        /// Assigned by the view; CloseCmd does nothing while it is null.
        /// </summary>
        public Action CloseAction { get; set; }

        /// <summary>
        /// Each read of this property builds a new command and adds it to Disposables.
        /// </summary>
        public ReactiveCommand CloseCmd => new ReactiveCommand().WithSubscribe(() =>
        {
            CloseAction?.Invoke();

        }).AddTo(Disposables);

        public ReactiveCommand<string> OpenFolderCmd => new ReactiveCommand<string>().WithSubscribe(s =>
        {
            try
            {
                // /select opens Explorer with the file at path s highlighted; the quotes keep
                // paths with spaces whole. Start failures are ignored.
                Process.Start("explorer.exe", $"/select,\"{s}\"");
            }
            catch
            {
                return;
            }
        }).AddTo(Disposables);

        public ReactiveCommand<string> OpenImgCmd => new ReactiveCommand<string>().WithSubscribe(s =>
        {
            try
            {
                if (File.Exists(s))
                {
                    // UseShellExecute hands the file to its default application; missing paths are
                    // skipped.
                    Process.Start(new ProcessStartInfo(s) { UseShellExecute = true });
                }
            }
            catch
            {
                return;
            }
        }).AddTo(Disposables);

        public ReactiveCommand<History> DeleteCmd => new ReactiveCommand<History>().WithSubscribe(s =>
        {
            try
            {
                // Same path the constructor uses; the folder is expected to exist because the
                // constructor created it.
                using (var db = new LiteDatabase(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GifAdvanced",
                            "data.db")))
                {
                    var col = db.GetCollection<History>("History");

                    col.Delete(s.Id);

                    // Reached only if the database delete did not throw, so a failed delete leaves
                    // the list unchanged.
                    Items.Remove(s);
                }
            }
            catch
            {
                return;
            }
        }).AddTo(Disposables);

        public ObservableCollection<History> Items { get; } = new ObservableCollection<History>();

        public HistoryViewModel()
        {
            // CreateDirectory returns the existing folder if present, so the first run has the
            // folder before LiteDB creates data.db.
            using (var db = new LiteDatabase(Path.Combine(Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GifAdvanced")).FullName,
                        "data.db")))
            {
                var col = db.GetCollection<History>("History");

                // ToList reads all results before the database is disposed.
                foreach (var item in col.Query().OrderByDescending(o => o.CreateTime).ToList())
                {
                    Items.Add(item);
                }
            }

        }
    }

    public class LoginInfo : BindableBase
    {
        private string nickname;
        private int packDay;
        private bool isLogin;
        private string userPhoto;

        public string Nickname { get => nickname; set => SetProperty(ref nickname, value); }
        public string UserPhoto { get => userPhoto; set => SetProperty(ref userPhoto, value); }

        public int PackDay
        {
            get => packDay;
            set
            {
                // IsVip and ETime both derive from PackDay, so their change notices are raised
                // here too.
                packDay = value;

                RaisePropertyChanged(nameof(PackDay));
                RaisePropertyChanged(nameof(IsVip));
                RaisePropertyChanged(nameof(ETime));
            }
        }

        public string ETime
        {
            get
            {
                if (PackDay == 0) return "暂未开通";

                try
                {
                    // PackDay 30 shows the date 30 days from today; 20000 days lies beyond 30
                    // years and shows the permanent-member text.
                    return DateTime.Today.AddDays(PackDay) > DateTime.Today.AddYears(30) ? "永久会员" :  DateTime.Today.AddDays(PackDay).ToShortDateString();
                }
                catch
                {
                    // AddDays throws when the date passes DateTime.MaxValue, for example with
                    // int.MaxValue days.
                    return "暂未开通";
                }

            }
        }
        public bool IsLogin { get => isLogin; set => SetProperty(ref isLogin, value); }
        public bool IsVip => PackDay > 0;
        /// <summary>
        /// True for zero or negative days, or an expiry within 30 years.
        /// </summary>
        public bool ShowRenew => PackDay == 0 || DateTime.Today.AddDays(PackDay) < DateTime.Today.AddYears(30);
    }
}
