/*
 * Drives a login window whose state lives in the LoginData object set as its DataContext; every
 * handler casts DataContext to LoginData, so it must be set before any event fires. The window
 * copies the suggested user name once on load, passes typed credentials or a demo request to
 * LoginData, and hides itself afterwards. Closing the window shuts down the whole application, so
 * hiding is what keeps the app running after login. A language picker appears when the mouse moves
 * over its panel, and a 100 ms timer collapses it once the pointer has stayed away long enough.
 */
using ZalroTra.GuiTest.Model;
using ZalroTra.GuiTest.Util;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ZalroTra.GuiTest
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Guards the first-load copy of SuggestedUser, so a later Loaded event does not overwrite
        /// what the user has typed.
        /// </summary>
        private bool isLoaded = false;

        /// <summary>
        /// Last time the pointer was within range of the picker; Tick compares it with the current
        /// time to decide when to collapse the picker.
        /// </summary>
        private DateTime lastNearLangSelect = DateTime.Now;

        private DispatcherTimer dispatcherTimer;

        public LoginWindow()
        {
            InitializeComponent();

            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(DispatcherTimer_Tick);
            // With 100 ms ticks, the 700 ms timeout in Tick is noticed up to one tick late, so the
            // picker collapses roughly 700 to 800 ms after the pointer leaves.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
        }

        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
            e.Handled = true;
        }

        private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
            e.Handled = true;
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            LoginData dataCtx = (LoginData)this.DataContext;
            // The link target is rewritten for the GEO5 product group and the current language
            // code before it is opened.
            string sUrl = WebUtil.PrepareWebUrl(e.Uri.AbsoluteUri, ProductGroup.GEO5, dataCtx.Loc.LangCode);
            System.Diagnostics.Process.Start(new ProcessStartInfo(sUrl));
            e.Handled = true;
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            string username = InputUserName.Text;
            string password = InputPassword.Password;
            bool remmember = InputRemmemberMe.IsChecked.GetValueOrDefault();
            LoginData dataCtx = (LoginData)this.DataContext;

            if (await dataCtx.TryLogin(username, password, remmember))
            {
                // Hide rather than Close, because Window_Closed shuts down the application. On a
                // failed login the window stays open for another try.
                this.Hide();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!this.isLoaded)
            {
                this.isLoaded = true;
                this.InputUserName.Text = ((LoginData)this.DataContext).SuggestedUser;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            App.Current.Shutdown();
        }

        private async void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            LoginData dataCtx = (LoginData)this.DataContext;
            // No result is inspected here; the window hides as soon as DemoLogin completes without
            // throwing.
            await dataCtx.DemoLogin();
            this.Hide();
        }

        private void Button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // While the button is held, the password is shown as plain text in a second box; the
            // mouse-up handler restores the masked box.
            this.InputPasswordRaw.Text = this.InputPassword.Password;
            this.InputPassword.Visibility = Visibility.Hidden;
            this.InputPasswordRaw.Visibility = Visibility.Visible;
        }

        private void Button_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.InputPassword.Visibility = Visibility.Visible;
            this.InputPasswordRaw.Visibility = Visibility.Hidden;
        }

        private void StackPanel_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (this.LangSelect.Visibility != Visibility.Visible) 
            {
                // Clearing the selection lets the same language be picked again and still raise
                // its Selected event.
                this.LangSelect.UnselectAll();
                this.LangSelect.Visibility = Visibility.Visible;
                this.lastNearLangSelect = DateTime.Now;
                this.dispatcherTimer.Start();
            }
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (this.LangSelect.Visibility == Visibility.Visible)
            {
                // The mouse position is converted from window coordinates to screen coordinates
                // and then into the picker's own coordinates.
                Point mousePosInWindow = this.PointToScreen(Mouse.GetPosition(this));
                Point mousePosinSelect = this.LangSelect.PointFromScreen(mousePosInWindow);
                // The squared distance from the picker's origin is compared with 150 squared, so
                // no square root is needed. For example, a point at (90, 120) gives 8100 + 14400 =
                // 22500, which is not less than 22500, so it counts as away.
                if (mousePosinSelect.X * mousePosinSelect.X + mousePosinSelect.Y * mousePosinSelect.Y < 150 * 150)
                {
                    this.lastNearLangSelect = DateTime.Now;
                }
                else
                {
                    if (DateTime.Now - this.lastNearLangSelect > new TimeSpan(0, 0, 0, 0, 700))
                    {
                        this.LangSelect.Visibility = Visibility.Collapsed;
                    }
                }
            }
            else
            {
                // Once the picker has been collapsed, either by the timeout or by a selection, the
                // next tick stops the timer until the mouse brings the picker back.
                this.dispatcherTimer.Stop();
            }
        }

        private void ListBoxItem_Selected_cs(object sender, RoutedEventArgs e)
        {
            LoginData dataCtx = (LoginData)this.DataContext;
            // Each language handler applies its code and then collapses the picker, which lets the
            // timer stop on its next tick.
            dataCtx.SetLocalization("cs");
            this.LangSelect.Visibility = Visibility.Collapsed;
        }

        private void ListBoxItem_Selected_en(object sender, RoutedEventArgs e)
        {
            LoginData dataCtx = (LoginData)this.DataContext;
            dataCtx.SetLocalization("en");
            this.LangSelect.Visibility = Visibility.Collapsed;
        }

        private void ListBoxItem_Selected_es(object sender, RoutedEventArgs e)
        {
            LoginData dataCtx = (LoginData)this.DataContext;
            dataCtx.SetLocalization("es");
            this.LangSelect.Visibility = Visibility.Collapsed;
        }

        private void ListBoxItem_Selected_pl(object sender, RoutedEventArgs e)
        {
            LoginData dataCtx = (LoginData)this.DataContext;
            dataCtx.SetLocalization("pl");
            this.LangSelect.Visibility = Visibility.Collapsed;
        }

        private void ListBoxItem_Selected_pt(object sender, RoutedEventArgs e)
        {
            LoginData dataCtx = (LoginData)this.DataContext;
            dataCtx.SetLocalization("pt");
            this.LangSelect.Visibility = Visibility.Collapsed;
        }

        private void ListBoxItem_Selected_ch(object sender, RoutedEventArgs e)
        {
            LoginData dataCtx = (LoginData)this.DataContext;
            dataCtx.SetLocalization("ch");
            this.LangSelect.Visibility = Visibility.Collapsed;
        }
    }
}
