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
	/// VipView.xaml 的交互逻辑
	/// </summary>
	public class VipView : UserControl, IComponentConnector
	{
		internal VipView root;

		internal Button close;

		internal System.Windows.Controls.Image icon;

		internal TextBlock vname;

		internal TextBlock info3;

		internal TextBlock info2;

		internal TextBlock info1;

		internal RadioButton r1;

		internal RadioButton r2;

		internal Button close2;

		private bool _contentLoaded;

		public VipView()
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
			Uri resourceLocator = new Uri("/GifAdvanced;V1.0.5.1;component/views/vipview.xaml", UriKind.Relative);
			Application.LoadComponent(this, resourceLocator);
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "5.0.17.0")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		void IComponentConnector.Connect(int connectionId, object target)
		{
			switch (connectionId)
			{
				case 1:
					root = (VipView)target;
					break;
				case 2:
					close = (Button)target;
					break;
				case 3:
					icon = (System.Windows.Controls.Image)target;
					break;
				case 4:
					vname = (TextBlock)target;
					break;
				case 5:
					info3 = (TextBlock)target;
					break;
				case 6:
					info2 = (TextBlock)target;
					break;
				case 7:
					info1 = (TextBlock)target;
					break;
				case 8:
					r1 = (RadioButton)target;
					break;
				case 9:
					r2 = (RadioButton)target;
					break;
				case 10:
					close2 = (Button)target;
					break;
				default:
					_contentLoaded = true;
					break;
			}
		}
	}
}
