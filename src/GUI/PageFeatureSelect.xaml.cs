/*
 * Code-behind for feature selection, bound to InstallerData. OK and Cancel pass true or false to
 * CloseFeatureCustomization. Checkbox clicks and the Space key set IsSelected on every selected
 * list entry at once, so one action covers a multi-selection.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalroTra.GuiTest.Model;

namespace ZalroTra.GuiTest.GUI
{
	public partial class PageFeatureSelect : UserControl
	{
		public PageFeatureSelect()
		{
			InitializeComponent();
		}

		private void BtnOK_Click( object sender, RoutedEventArgs e )
		{
			var model = (InstallerData) DataContext;
			model.CloseFeatureCustomization( true );
		}

		private void BtnCancel_Click( object sender, RoutedEventArgs e )
		{
			var model = (InstallerData) DataContext;
			model.CloseFeatureCustomization( false );
		}

		private void CheckBox_Checked( object sender, RoutedEventArgs e )
		{
			// Copies the clicked checkbox state to all selected entries. Entries that are not
			// ProgramItem are skipped.
			foreach( var item in ProgramListView.SelectedItems )
			{
				if( item is ProgramItem prog )
					prog.IsSelected = true;
			}
		}

		private void CheckBox_Unchecked( object sender, RoutedEventArgs e )
		{
			foreach( var item in ProgramListView.SelectedItems )
			{
				if( item is ProgramItem prog ) prog.IsSelected = false;
			}
		}

		private void ProgramListView_PreviewKeyDown( object sender, KeyEventArgs e )
		{
			if( e.IsRepeat == false && e.Key == Key.Space )
			{
				var anyItemChecked = ProgramListView.SelectedItems.Cast<ProgramItem>().Any( item => item.IsSelected );
				var anyItemUnchecked = ProgramListView.SelectedItems.Cast<ProgramItem>().Any( item => !item.IsSelected );

				// If any item is checked and unchecked, just check them, otherwise toggle
				var doCheck = anyItemChecked ^ anyItemUnchecked;
				// All three selected entries checked gives doCheck true and check false, so all
				// are cleared. A mix gives doCheck false, so all are checked. An empty selection
				// leaves nothing to change.
				var check = doCheck && !anyItemChecked;
				foreach( ProgramItem item in ProgramListView.SelectedItems )
				{
					item.IsSelected = doCheck ? check : true;
				}

				// Marks the key handled, so the list view does not also process Space.
				e.Handled = true;
			}
		}
	}
}
