using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

using AlvoVik;
using AlvoVik.Communications;

namespace Prilevio
{
	/// <summary>
	/// The program's side of the library: the settings it keeps in the registry key
	/// HKCU\Software\Prilevio (the options in its subkey Options), start-up, sign-in and exit.
	/// </summary>
	public static class Client
	{
		private const string RegistryPath = "Software\\Prilevio";
		private const string OptionsPath = RegistryPath + "\\Options";
		private const string StartupShortcut = "\\Windows\\StartUp\\Prilevio.lnk";

		public static bool LaunchInBackground = false;
		public static bool ExitApplication = false;
		public static bool Focused = false;
		/// <summary>
		/// The password as State.EncryptPassword made it; null until the user has signed in.
		/// </summary>
		public static byte[] password;
		public static string phoneNumber;

		private static Form form;
		private static Hashtable options;

		public static bool DevMode
		{
			get { return State.valueOn.Equals(Get("devmode")); }
		}

		/// <summary>
		/// The server URL stored under devserver; any other value means the default server.
		/// </summary>
		public static string DevServer
		{
			get { return (string)Get("devserver"); }
		}

		/// <summary>
		/// Stored options, "on"/"off" per module and the transfer settings. With none stored yet
		/// every module is on and data transfer is automatic.
		/// </summary>
		public static Hashtable Options
		{
			get
			{
				if (options == null)
				{
					options = new Hashtable();
					using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(OptionsPath))
					{
						foreach (string name in key.GetValueNames())
							options[name] = key.GetValue(name);
					}
					if (options.Count == 0)
					{
						foreach (string module in new string[] { State.keyAlarm, State.keyBookmark, State.keyCall, State.keyContact, State.keyEmail, State.keyMedia, State.keyMessage, State.keySound, State.keySpeedDial, State.keyTheme })
							options[module] = State.valueOn;
						options[Configuration.keyDataTransfer] = Configuration.valueDataTransferAutomatic;
						Options = options;
					}
				}
				return options;
			}
			set
			{
				options = value;
				using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(OptionsPath))
				{
					foreach (DictionaryEntry entry in value)
						key.SetValue(entry.Key.ToString(), entry.Value.ToString());
				}
			}
		}

		public static bool Hires
		{
			get { return Math.Min(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height) >= 480; }
		}

		public static bool BigFonts
		{
			get { return Hires; }
		}

		public static bool Square
		{
			get { return Screen.PrimaryScreen.Bounds.Width == Screen.PrimaryScreen.Bounds.Height; }
		}

		/// <summary>
		/// Photos are shown only when media sync is on and data transfer is automatic.
		/// </summary>
		public static bool MediaViewEnabled
		{
			get
			{
				return State.valueOn.Equals(Options[State.keyMedia])
					&& Configuration.valueDataTransferAutomatic.Equals(Options[Configuration.keyDataTransfer]);
			}
		}

		/// <summary>
		/// Loads the stored settings, starts the library with formIn receiving the contact
		/// notifications, and signs a returning user in.
		/// </summary>
		public static void Initialize(Form formIn)
		{
			form = formIn;
			phoneNumber = (string)Get("login");
			password = (byte[])Get("password");
			Configuration.deviceGuid = (string)Get("device_guid");

			Configuration.Configure(ConfigurationOptions());
			State.Initialize(ConfigurationOptions());
			DownloadManager2.Initialize();
			State.PrivacyMode = !Configuration.valueFalse.Equals(Options["privacy"]);
			State.AuthenticatedEvent.changed += new StateChangeEventHandler(AuthenticatedEvent_changed);
			Configure();

			State.SetLogin(phoneNumber);
			State.SetEncryptedPassword(password);
			if (password != null)
				Authenticate(true);
		}

		/// <summary>
		/// Keeps the device guid the server gave at sign-in, so the next sign-in names this device.
		/// </summary>
		private static void AuthenticatedEvent_changed(object sender, StateChangeEventArgs args)
		{
			if (State.Authenticated && Configuration.deviceGuid != null)
				Set("device_guid", Configuration.deviceGuid);
		}

		/// <summary>
		/// Asks for username and password; true when the user signed in, and then they are stored.
		/// </summary>
		public static bool GetCredentials()
		{
			using (SignInForm signIn = new SignInForm())
			{
				if (signIn.ShowDialog() != DialogResult.OK)
					return false;
			}
			Set("login", phoneNumber);
			Set("password", password);
			return true;
		}

		public static void Authenticate(bool async)
		{
			AlvoVik.Action.Authenticate(async);
		}

		/// <summary>
		/// After a resolved resync: back to normal sync state, then sign in again and sync.
		/// </summary>
		public static void Resync()
		{
			State.ResyncStatus = State.ResyncState.Ok;
			State.Authenticated = false;
			Home.SyncForm.StartSync();
		}

		/// <summary>
		/// Applies the options to the library and its modules.
		/// </summary>
		public static void Configure()
		{
			Hashtable configuration = ConfigurationOptions();
			Configuration.Configure(configuration);
			State.ConfigureModules(configuration);
		}

		/// <summary>
		/// The options with the form that receives contact notifications.
		/// </summary>
		private static Hashtable ConfigurationOptions()
		{
			Hashtable configuration = (Hashtable)Options.Clone();
			configuration["form"] = form;
			return configuration;
		}

		public static void SetOption(string name, string value)
		{
			Options[name] = value;
			using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(OptionsPath))
				key.SetValue(name, value);
		}

		/// <summary>
		/// Stores a setting; null removes it.
		/// </summary>
		public static void Set(string name, object value)
		{
			using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath))
			{
				if (value == null)
					key.DeleteValue(name, false);
				else
					key.SetValue(name, value);
			}
		}

		private static object Get(string name)
		{
			using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath))
				return key.GetValue(name);
		}

		public static void SetStartupShortcut()
		{
			SetStartupShortcut(true);
		}

		/// <summary>
		/// Writes the shortcut that starts Prilevio hidden when the device starts; one already there
		/// is kept unless overwrite is set.
		/// </summary>
		public static void SetStartupShortcut(bool overwrite)
		{
			try
			{
				if (overwrite || !System.IO.File.Exists(StartupShortcut))
				{
					string target = "\"" + Assembly.GetExecutingAssembly().Location + "\" devicestartup";
					using (StreamWriter writer = System.IO.File.CreateText(StartupShortcut))
						writer.Write(target.Length + "#" + target);
				}
			}
			catch (Exception e)
			{
				Logger.Log("Client.SetStartupShortcut", e);
			}
		}

		public static void ShowHome()
		{
			Home.SetMainForm(Home.HomeForm);
		}

		/// <summary>
		/// Gives the focus to the program's window in front.
		/// </summary>
		public static void FocusFrontWindow()
		{
			Form front = Home.GetMainForm();
			if (front != null)
				front.Activate();
		}

		/// <summary>
		/// Closes the library and every form, and ends the program.
		/// </summary>
		public static void Exit()
		{
			if (ExitApplication)
				return;
			ExitApplication = true;
			Logger.Log("Client.Exit");
			State.Close();
			Home.CloseForms();
			Application.Exit();
		}
	}
}
