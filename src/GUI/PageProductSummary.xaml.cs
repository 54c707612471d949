/*
 * Summary page that turns button clicks and a settings drop-down into calls on the InstallerData
 * object held in DataContext, and puts the system shield icon into three images once loaded. The
 * drop-down is cleared each time it opens, so its closing handler acts only on an item picked
 * during that opening, and holding Shift while opening reveals one more item.
 */
namespace ZalroTra.GuiTest.GUI
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;
    using System.Runtime.InteropServices;
    using ZalroTra.GuiTest.Model;
    using ZalroTra.GuiTest.Model.Machine;

    /// <summary>
    /// Interaction logic for PageProductSummary.xaml
    /// </summary>
    public partial class PageProductSummary : UserControl
    {
        // UAC shield
        private BitmapSource shieldSource = null;

        public PageProductSummary()
        {
            InitializeComponent();
        }

        private void GEO_SettingsCbx_DropDownOpened(object sender, EventArgs e)
        {
            // Resetting to -1 makes a close without a pick match no case in the closing handler,
            // and lets the same item be picked again later.
            GEO_SettingsCbx.SelectedIndex = -1;
            if ( (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift )
                RemoveServiceItem.Visibility = Visibility.Visible;
            else
                RemoveServiceItem.Visibility = Visibility.Collapsed;
        }

        private void SetupUACIcon()
        {
            // Below major version 6 the shield is not fetched and shieldSource stays null, so the
            // three images get no picture.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                NativeMethods.SHSTOCKICONINFO shinfo = new NativeMethods.SHSTOCKICONINFO();
                // The size field must hold the structure's byte size before the shell call, which
                // reads it to know the layout.
                shinfo.cbSize = (uint)Marshal.SizeOf(typeof(NativeMethods.SHSTOCKICONINFO));
                // A failing result code is thrown as an exception here, before any image is given
                // a source.
                Marshal.ThrowExceptionForHR(NativeMethods.SHGetStockIconInfo(NativeMethods.SHSTOCKICONID.SIID_SHIELD, NativeMethods.SHGSI.SHGSI_ICON | NativeMethods.SHGSI.SHGSI_SMALLICON, ref shinfo));
                shieldSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(shinfo.hIcon, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                // The native icon handle is released once the bitmap source has been built from
                // it.
                NativeMethods.DestroyIcon(shinfo.hIcon);
            }
            // apply
            FineSetupRunUACIcon1.Source = shieldSource;
            FineSetupRunUACIcon2.Source = shieldSource;
            FineSetupRunUACIcon3.Source = shieldSource;
        }

        private void GEO_SettingsCbx_DropDownClosed(object sender, EventArgs e)
        {
            // DataContext must be an InstallerData, or the cast throws.
            InstallerData Data = (InstallerData)DataContext;
            // Each case maps the position of the picked item to one InstallerData action.
            switch (GEO_SettingsCbx.SelectedIndex)
            {
                case 0: { Data.ShowConfigView(); break; }
                case 1: { Data.StartServiceInstall(); break; }
                case 2: { Data.StartOfflinePrepare(); break; }
                case 3: { MessageBox.Show("TODO: obneveni stare verze"); break; }
                case 4: { Data.StartUninstall(); break; }
                case 5: { Data.StartServiceUninstall(); break; }
            }
        }

        private void ModifyButton_Click(object sender, RoutedEventArgs e)
        {
            InstallerData Data = (InstallerData)DataContext;
            Data.CustomizeFeatures();
        }

        private void InstallBtn_Click(object sender, RoutedEventArgs e)
        {
            InstallerData Data = (InstallerData)DataContext;
            Data.StartInstall();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on every Loaded event, which WPF can raise more than once, fetching the icon
            // again each time.
            SetupUACIcon();
        }

        private void FenvaToButton_Click(object sender, RoutedEventArgs e)
        {
            InstallerData Data = (InstallerData)DataContext;
            Data.CustomizeFenvaTo();
        }
    }
}
