using System.Globalization;
using System.Linq;
using System.Windows;
using ZalroTra.GuiTest.GUI;
using ZalroTra.GuiTest.Model;

namespace ZalroTra.GuiTest
{
	/// <summary>
	/// Starts the installer: the login window until a user is signed in, then the main window.
	/// </summary>
	public partial class App : Application
	{
		/// <summary>
		/// The UI languages the login window offers.
		/// </summary>
		private static readonly string[] UILanguages = { "cs", "en", "es", "pl", "pt", "ch" };

		private void Application_Startup( object sender, StartupEventArgs e )
		{
			string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
			if( lang == "zh" ) lang = "ch";
			if( !UILanguages.Contains( lang ) ) lang = "en";

			ProductGroup product = ProductGroup.GEO5;
			var loc = new UILocalization( lang, product );
			var loginData = new LoginData( product, 0, LoginData.TryLoadUserName(), loc, false, false );
			var installerData = new InstallerData( loginData, new ProductDefinition( product, loc ) );

			var mainWindow = new MainWindow { DataContext = installerData };
			installerData.SetMainWindow( mainWindow );
			mainWindow.Closed += ( s, a ) => Shutdown();
			var loginWindow = new LoginWindow { DataContext = loginData };
			loginData.LoginStateChanged += ( s, a ) =>
			{
				if( loginData.IsLoggedIn )
				{
					loginWindow.Hide();
					mainWindow.Show();
				}
				else
				{
					mainWindow.Hide();
					loginWindow.Show();
				}
			};
			loginWindow.Show();
		}
	}
}
