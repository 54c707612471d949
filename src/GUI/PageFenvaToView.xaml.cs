/*
 * Code-behind whose OK and Cancel buttons report the choice to the InstallerData DataContext
 * through CloseFenvaToView, with true for OK and false for Cancel.
 */
using System.Windows;
using System.Windows.Controls;
using ZalroTra.GuiTest.Model;

namespace ZalroTra.GuiTest.GUI
{
	public partial class PageFenvaToView : UserControl
	{
		public PageFenvaToView()
		{
			InitializeComponent();
		}

		private void BtnOK_Click( object sender, RoutedEventArgs e )
		{
			var model = (InstallerData) DataContext;
			model.CloseFenvaToView( true );
		}

		private void BtnCancel_Click( object sender, RoutedEventArgs e )
		{
			var model = (InstallerData) DataContext;
			model.CloseFenvaToView( false );
		}
	}
}
