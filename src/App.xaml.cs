using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using ZalroTra.GuiTest.GUI;
using ZalroTra.GuiTest.Model;
using ZalroTra.GuiTest.Model.Machine;
using ZalroTra.GuiTest.Model.Offline;
using ZalroTra.GuiTest.Util;

namespace ZalroTra.GuiTest
{
	/// <summary>
	/// Starts the installer: the elevated licence-service helper, an offline package carried by
	/// this exe, or the login window until a user is signed in, then the main window.
	/// </summary>
	public partial class App : Application
	{
		/// <summary>
		/// The UI languages the login window offers.
		/// </summary>
		private static readonly string[] UILanguages = { "cs", "en", "es", "pl", "pt", "ch" };

		private async void Application_Startup( object sender, StartupEventArgs e )
		{
			string[] args = e.Args;
			// PerformServiceInstall starts this exe elevated; it has no window and answers with its
			// exit code.
			if( args.Length == 4 && args[0] == "/FLS_INSTALL" )
			{
				Shutdown( InstallerData.ServiceInstallClient( args[1], args[2], args[3] ) );
				return;
			}
			// StartServiceUninstall starts it elevated in the same way to remove the service.
			if( args.Length == 3 && args[0] == "/FLS_REMOVE" )
			{
				Shutdown( ElvaRioLicService.DoRemoveService( args[1], args[2] ) );
				return;
			}

			string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
			if( lang == "zh" ) lang = "ch";
			if( !UILanguages.Contains( lang ) ) lang = "en";

			OfflinePackage offline = OpenOfflinePackage( lang );
			LoginData loginData;
			InstallerData installerData;
			if( offline != null )
			{
				loginData = new LoginData( offline.ProductManifest.ProductGroup, 0, null, offline.StartLoc, false, true );
				installerData = new InstallerData( loginData, offline.ProductDefinition );
			}
			else
			{
				ReadProduct( args, out ProductGroup product, out int year );
				var loc = new UILocalization( lang, product );
				loginData = new LoginData( product, year, LoginData.TryLoadUserName(), loc, args.Contains( "-selfupdate" ), false );
				installerData = new InstallerData( loginData, new ProductDefinition( product, loc ) );
			}

			var mainWindow = new MainWindow { DataContext = installerData };
			installerData.SetMainWindow( mainWindow );
			mainWindow.Closed += ( s, a ) => Shutdown();
			var loginWindow = new LoginWindow { DataContext = loginData };
			// The uninstall entry's "-remove NAME YEAR": InstallerData's own handler, added first,
			// has selected that product by the time this one runs.
			bool remove = args.Contains( "-remove" );
			loginData.LoginStateChanged += ( s, a ) =>
			{
				if( loginData.IsLoggedIn )
				{
					loginWindow.Hide();
					mainWindow.Show();
					if( remove )
					{
						remove = false;
						installerData.StartUninstall();
					}
				}
				else
				{
					mainWindow.Hide();
					loginWindow.Show();
				}
			};

			if( offline != null )
			{
				await loginData.OfflineLogin( offline );
				return;
			}
			loginWindow.Show();
			await SignIn( args, loginData );
		}

		/// <summary>
		/// OfflinePackageCreator writes the package behind the installer exe and ends it with the
		/// package length and "OfflinePack1"; without that end this exe carries no package.
		/// </summary>
		private static OfflinePackage OpenOfflinePackage( string lang )
		{
			var file = new FileStream( Assembly.GetEntryAssembly().Location, FileMode.Open, FileAccess.Read, FileShare.Read );
			if( file.Length > 16 )
			{
				var end = new byte[16];
				file.Seek( -16, SeekOrigin.End );
				file.Read( end, 0, end.Length );
				int length = BitConverter.ToInt32( end, 0 );
				if( Encoding.ASCII.GetString( end, 4, 12 ) == "OfflinePack1" && length > 16 && length <= file.Length )
				{
					return new OfflinePackage( new SubStream( file, file.Length - length, length ), lang );
				}
			}
			file.Dispose();
			return null;
		}

		/// <summary>
		/// The product and year after -product, -update or -remove; the name is ProductDefinition.Name
		/// or the group's name and may be two words ("FIN EC"). GEO5 when none is given.
		/// </summary>
		private static void ReadProduct( string[] args, out ProductGroup product, out int year )
		{
			product = ProductGroup.GEO5;
			year = 0;
			int i = Array.FindIndex( args, a => a == "-product" || a == "-update" || a == "-remove" );
			if( i < 0 ) return;
			string name = "";
			for( i++; i < args.Length && !args[i].StartsWith( "-" ) && !int.TryParse( args[i], out year ); i++ )
			{
				name += args[i];
			}
			if( !Enum.TryParse( name, true, out product ) ) product = ProductGroup.GEO5;
		}

		/// <summary>
		/// The sign-in the command line asks for; a failed one, or none, leaves the login window
		/// waiting for the user.
		/// </summary>
		private static async Task SignIn( string[] args, LoginData loginData )
		{
			int user = Array.IndexOf( args, "-user" );
			int cp = Array.IndexOf( args, "-cp" );
			if( user >= 0 && user + 1 < args.Length && cp >= 0 && cp + 1 < args.Length )
			{
				string password;
				try
				{
					// CheckIsInstallerUpdate wrapped the password for this user, then for this
					// machine; the layers come off in reverse order.
					byte[] userData = ProtectedData.Unprotect( Convert.FromBase64String( args[cp + 1] ), null, DataProtectionScope.LocalMachine );
					password = Encoding.UTF8.GetString( ProtectedData.Unprotect( userData, null, DataProtectionScope.CurrentUser ) );
				}
				catch( Exception )
				{
					return;
				}
				await loginData.TryLogin( args[user + 1], password, args.Contains( "-remmember" ) );
			}
			else if( args.Contains( "-demo" ) )
			{
				await loginData.DemoLogin();
			}
			else if( !args.Contains( "-anon" ) )
			{
				string refreshToken = LoginData.TryLoadRefreshToken();
				if( refreshToken != null ) await loginData.TryPermanentLogin( refreshToken );
			}
		}
	}
}
