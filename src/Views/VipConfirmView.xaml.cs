namespace GifClient.Views
{
	using System;
	using System.CodeDom.Compiler;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Markup;

	/// <summary>
	/// VipConfirmView.xaml 的交互逻辑
	/// </summary>
	public class VipConfirmView : UserControl, IComponentConnector
	{
		internal Button close;

		private bool _contentLoaded;

		public VipConfirmView()
		{
			InitializeComponent();
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "5.0.17.0")]
		public void InitializeComponent()
		{
			if (_contentLoaded)
			{
				return;
			}
			_contentLoaded = true;
			Uri resourceLocator = new Uri("/GifAdvanced;V1.0.5.1;component/views/vipconfirmview.xaml", UriKind.Relative);
			Application.LoadComponent(this, resourceLocator);
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "5.0.17.0")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		void IComponentConnector.Connect(int connectionId, object target)
		{
			if (connectionId == 1)
			{
				close = (Button)target;
			}
			else
			{
				_contentLoaded = true;
			}
		}
	}
}
