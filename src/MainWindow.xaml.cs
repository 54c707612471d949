using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ZalroTra.GuiTest.GUI;
using ZalroTra.GuiTest.Model;
using ZalroTra.GuiTest.Model.Product;

namespace ZalroTra.GuiTest
{
	/// <summary>
	/// Shows the page InstallerData.CurrentViewId names, the product versions to choose from and
	/// the signed-in user.
	/// </summary>
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();
			DataContextChanged += MainWindow_DataContextChanged;
		}

		private void MainWindow_DataContextChanged( object sender, DependencyPropertyChangedEventArgs e )
		{
			if( e.NewValue is InstallerData data )
			{
				data.PropertyChanged += Data_PropertyChanged;
				ShowCurrentView();
			}
		}

		/// <summary>
		/// Install jobs change the view from the thread pool too, so the page is swapped on the
		/// window's own thread.
		/// </summary>
		private void Data_PropertyChanged( object sender, PropertyChangedEventArgs e )
		{
			if( e.PropertyName == nameof( InstallerData.CurrentViewId ) )
			{
				Dispatcher.BeginInvoke( new Action( ShowCurrentView ) );
			}
		}

		private void ShowCurrentView()
		{
			var data = (InstallerData) DataContext;
			switch( data.CurrentViewId )
			{
				case 1: PageHost.Content = new PageProductSummary(); break;
				case 2: PageHost.Content = new PageFeatureSelect(); break;
				case 3: PageHost.Content = new PageProgressInfo(); break;
				case 4: PageHost.Content = new PageResultInfo(); break;
				case 5: PageHost.Content = new PageConfigView { DataContext = data.UserConfigData }; break;
				case 6: PageHost.Content = new PageFenvaToView(); break;
				case 7: PageHost.Content = new PageMessageDlg(); break;
				default: PageHost.Content = null; break;
			}
		}

		private void VersionSelect_SelectionChanged( object sender, SelectionChangedEventArgs e )
		{
			if( VersionSelect.SelectedItem is ProductInfo product )
			{
				( (InstallerData) DataContext ).CurrentProduct = product;
			}
		}

		private void LangSelect_SelectionChanged( object sender, SelectionChangedEventArgs e )
		{
			if( LangSelect.SelectedItem is ComboBoxItem item )
			{
				( (InstallerData) DataContext ).SetLocalization( (string) item.Tag );
			}
		}

		private void LogoutBtn_Click( object sender, RoutedEventArgs e )
		{
			( (InstallerData) DataContext ).Logout();
		}
	}
}
