/*
 * Code-behind for the settings page, bound to a ConfigData DataContext. OK and Cancel pass true or
 * false to CloseConfigView. Browse opens a folder picker seeded from InstallLocation and writes
 * back the chosen folder.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using ZalroTra.GuiTest.Model.User;

namespace ZalroTra.GuiTest.GUI
{
	public partial class PageConfigView : System.Windows.Controls.UserControl
	{
		public PageConfigView()
		{
			InitializeComponent();
		}

		private void BtnOK_Click( object sender, RoutedEventArgs e )
		{
			var model = (ConfigData) DataContext;
			model.CloseConfigView( true );
		}

		private void BtnCancel_Click( object sender, RoutedEventArgs e )
		{
			var model = (ConfigData) DataContext;
			model.CloseConfigView( false );
		}

		private void BrowseBtn_Click( object sender, RoutedEventArgs e )
		{
			var model = (ConfigData) DataContext;
			using( var folderDlg = new FolderBrowserDialog() )
			{
				var curPath = model.InstallLocation;
				// Walks up to the nearest existing folder so the dialog can start there. For
				// example, C:\Apps\New\Sub with only C:\Apps on disk starts at C:\Apps.
				while( !System.IO.Directory.Exists( curPath ) )
				{
					var parent = System.IO.Path.GetDirectoryName( curPath );

					// If we are at some root directory, just start root as current path
					if( parent == null || parent.Length >= curPath.Length )
					{
						break;
					}
					curPath = parent;
				}

				folderDlg.SelectedPath = curPath;
				var res = folderDlg.ShowDialog();
				// On cancel, InstallLocation keeps its old value.
				if( res == DialogResult.OK )
				{
					model.InstallLocation = folderDlg.SelectedPath;
				}
			}
		}

		private void Grid_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
		{
			// Pushes the typed path into the model now, rather than waiting for the text box to
			// lose focus.
			var bind = InstallPathTxt.GetBindingExpression( System.Windows.Controls.TextBox.TextProperty );
			bind.UpdateSource();
		}
	}
}
