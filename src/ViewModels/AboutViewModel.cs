/*
 * Backs the About dialog with a command that closes it through a caller-supplied action, and a
 * command that opens a given URL in the system's default handler.
 */
namespace GifClient.ViewModels
{
	using Reactive.Bindings;
	using Reactive.Bindings.Extensions;
	using System;
	using System.Diagnostics;

	public class AboutViewModel : ViewModelBase
	{
		public Action CloseAction { get; set; }

		/// <summary>
		/// Each read of this property builds a new command and adds it to Disposables.
		/// </summary>
		public ReactiveCommand CloseCmd
		{
			get
			{
				return new ReactiveCommand().WithSubscribe(() =>
				{
					CloseAction?.Invoke();
				}).AddTo(Disposables);
			}
		}

		public ReactiveCommand<string> OpenUrlCmd
		{
			get
			{
				return new ReactiveCommand<string>().WithSubscribe(OpenUrl).AddTo(Disposables);
			}
		}

		private void OpenUrl(string url)
		{
			if (string.IsNullOrWhiteSpace(url))
			{
				return;
			}
			// UseShellExecute lets the shell pick the program for the URL; Close only frees the
			// handle and leaves the opened program running.
			var process = new Process() {
				StartInfo = new ProcessStartInfo {
					FileName = url,   //由系统默认程序打开
					UseShellExecute = true  //是否启用shell执行命令
				}
			};
			process.Start();
			process.Close();
		}
	}
}
