/*
 * Message page code-behind. Links open through Process.Start after WebUtil adjusts the address for
 * the selected product group and language code. Cancel calls RequestCancel on InstallerData.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using ZalroTra.GuiTest.Model;
using ZalroTra.GuiTest.Util;

namespace ZalroTra.GuiTest.GUI
{
	public partial class PageMessageDlg : UserControl
	{
		public PageMessageDlg()
		{
			InitializeComponent();
		}

		private void Hyperlink_RequestNavigate( object sender, RequestNavigateEventArgs e )
		{
			var data = (InstallerData) DataContext;
			var webUrl = WebUtil.PrepareWebUrl( e.Uri.AbsoluteUri, data.SelectedProduct.ProductGroup, data.Loc.LangCode );
			Process.Start( new ProcessStartInfo( webUrl ) );
			// Marks the navigation request handled once the process has been started.
			e.Handled = true;
		}

		private void BtnCancel_Click( object sender, RoutedEventArgs e )
		{
			var data = (InstallerData) DataContext;
			data.RequestCancel();
		}
	}
}
