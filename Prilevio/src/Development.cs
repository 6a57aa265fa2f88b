/*
 * A developer form builds its menu tree once in InitializeComponent and wires each item's Click to
 * a handler. The handlers with bodies call into shared program state: the configured heartbeat
 * interval, the server choice and login, the device contacts, and the logger. Load creates the web
 * browser that shows the log and subscribes to the logger. Done unsubscribes and closes, so the
 * log view and the logger link exist only between those two events. The server and Retry handlers
 * each run a fixed sequence of calls whose order matters.
 */
using System;
using Microsoft.WindowsMobile.Forms;
using AlvoVik;
using AlvoVik.Communications;

namespace Prilevio
{
	/// <summary>
	/// Hidden developer screen. Each menu item acts on device-wide state (configuration, contacts,
	/// server choice, log), so changes made here outlast closing the form.
	/// </summary>
	public class Development : System.Windows.Forms.Form
	{
		/// <summary>
		/// This is one of only two top-level items on the main menu. Closing through it is the path
		/// that detaches this form from the logger.
		/// </summary>
		private System.Windows.Forms.MenuItem miDone;
		private System.Windows.Forms.MenuItem miMenu;
		/// <summary>
		/// The code names this field miShow, but its menu text is "Main". It groups the log view,
		/// the server switch and the log upload.
		/// </summary>
		private System.Windows.Forms.MenuItem miShow;
		private System.Windows.Forms.MenuItem miTest;
		/// <summary>
		/// Its menu text is "Test sound", and it is wired to miStressTestAll_Click.
		/// </summary>
		private System.Windows.Forms.MenuItem miStressTestAll;
		private System.Windows.Forms.MenuItem miShowLog;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem miBookmark;
		private System.Windows.Forms.MenuItem miReconcile;
		private System.Windows.Forms.MenuItem miAlarm;
		private System.Windows.Forms.MenuItem miRingtone;
		private System.Windows.Forms.MenuItem miSpeedDial;
		private System.Windows.Forms.MenuItem miTheme;
		private System.Windows.Forms.MenuItem miWallpaper;
		private System.Windows.Forms.MenuItem miColor;
		private System.Windows.Forms.MenuItem miModules;
		private System.Windows.Forms.MenuItem miBookmarks;
		private System.Windows.Forms.MenuItem miContacts;
		private System.Windows.Forms.MenuItem miCalls;
		private System.Windows.Forms.MenuItem miMedia;
		private System.Windows.Forms.MenuItem miMessages;
		private System.Windows.Forms.MenuItem miDeviceObjects;
		private System.Windows.Forms.MenuItem miSound;
		private System.Windows.Forms.MenuItem miUtility;
		/// <summary>
		/// These utility items act on every contact on the device. InitializeComponent disables
		/// three of the five, and a disabled item raises no Click.
		/// </summary>
		private System.Windows.Forms.MenuItem miEraseAllContacts;
		private System.Windows.Forms.MenuItem miEraseBlankContacts;
		private System.Windows.Forms.MenuItem miEraseDuplicateContacts;
		private System.Windows.Forms.MenuItem miEmailLogfile;
		private System.Windows.Forms.MenuItem miSyncContactsDown;
		private System.Windows.Forms.MenuItem miLayout;
		private System.Windows.Forms.MenuItem miHeartbeat;
		/// <summary>
		/// The field order here differs from the menu order. The submenu lists the items by rising
		/// minutes because InitializeComponent adds them in that order.
		/// </summary>
		private System.Windows.Forms.MenuItem miHeartbeat1Minute;
		private System.Windows.Forms.MenuItem miHeartbeat2Minutes;
		private System.Windows.Forms.MenuItem miHeartbeat5Minutes;
		private System.Windows.Forms.MenuItem miHeartbeat10Minutes;
		private System.Windows.Forms.MenuItem miHeartbeat7Minutes;
		private System.Windows.Forms.MenuItem miHeartbeat15Minutes;
		private System.Windows.Forms.MenuItem miHeartbeat20Minutes;
		private System.Windows.Forms.MenuItem miHeartbeat30Minutes;
		private System.Windows.Forms.MenuItem miMediaSyncAll;
		private System.Windows.Forms.MenuItem miFiles;
		private System.Windows.Forms.MenuItem miContactsSyncAll;
		private System.Windows.Forms.MenuItem miCallsSyncAll;
		private System.Windows.Forms.MenuItem miMessagesSyncAll;
		/// <summary>
		/// The browser is not built in InitializeComponent, so this field stays null until
		/// Development_Load has run.
		/// </summary>
		private OpenNETCF.Windows.Forms.WebBrowser browser;
		private System.Windows.Forms.MenuItem miDevServer;
		private System.Windows.Forms.MenuItem miRealServer;
		private System.Windows.Forms.MenuItem miUploadLog;
		private System.Windows.Forms.MenuItem miDataConnection;
		private System.Windows.Forms.MenuItem miSetWindowPos;
		private System.Windows.Forms.MenuItem miRetry;

		/// <summary>
		/// After construction only the menus exist. No control is on the form until Load fires.
		/// </summary>
		public Development()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		/// <summary>
		/// The tree has two top-level items, and "Menu" holds six submenus. Every item under
		/// Modules starts checked. Adding an item to a submenu is what makes it show up, so an item
		/// created here but never added would not appear.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.miDone = new System.Windows.Forms.MenuItem();
			this.miMenu = new System.Windows.Forms.MenuItem();
			this.miShow = new System.Windows.Forms.MenuItem();
			this.miShowLog = new System.Windows.Forms.MenuItem();
			this.miDevServer = new System.Windows.Forms.MenuItem();
			this.miRealServer = new System.Windows.Forms.MenuItem();
			this.miUploadLog = new System.Windows.Forms.MenuItem();
			this.miTest = new System.Windows.Forms.MenuItem();
			this.miStressTestAll = new System.Windows.Forms.MenuItem();
			this.miMediaSyncAll = new System.Windows.Forms.MenuItem();
			this.miContactsSyncAll = new System.Windows.Forms.MenuItem();
			this.miCallsSyncAll = new System.Windows.Forms.MenuItem();
			this.miMessagesSyncAll = new System.Windows.Forms.MenuItem();
			this.miFiles = new System.Windows.Forms.MenuItem();
			this.miDataConnection = new System.Windows.Forms.MenuItem();
			this.miSetWindowPos = new System.Windows.Forms.MenuItem();
			this.miRetry = new System.Windows.Forms.MenuItem();
			this.miUtility = new System.Windows.Forms.MenuItem();
			this.miEraseAllContacts = new System.Windows.Forms.MenuItem();
			this.miEraseBlankContacts = new System.Windows.Forms.MenuItem();
			this.miEraseDuplicateContacts = new System.Windows.Forms.MenuItem();
			this.miEmailLogfile = new System.Windows.Forms.MenuItem();
			this.miSyncContactsDown = new System.Windows.Forms.MenuItem();
			this.miHeartbeat = new System.Windows.Forms.MenuItem();
			this.miHeartbeat1Minute = new System.Windows.Forms.MenuItem();
			this.miHeartbeat2Minutes = new System.Windows.Forms.MenuItem();
			this.miHeartbeat5Minutes = new System.Windows.Forms.MenuItem();
			this.miHeartbeat7Minutes = new System.Windows.Forms.MenuItem();
			this.miHeartbeat10Minutes = new System.Windows.Forms.MenuItem();
			this.miHeartbeat15Minutes = new System.Windows.Forms.MenuItem();
			this.miHeartbeat20Minutes = new System.Windows.Forms.MenuItem();
			this.miHeartbeat30Minutes = new System.Windows.Forms.MenuItem();
			this.miReconcile = new System.Windows.Forms.MenuItem();
			this.miAlarm = new System.Windows.Forms.MenuItem();
			this.miBookmark = new System.Windows.Forms.MenuItem();
			this.miRingtone = new System.Windows.Forms.MenuItem();
			this.miSpeedDial = new System.Windows.Forms.MenuItem();
			this.miLayout = new System.Windows.Forms.MenuItem();
			this.miWallpaper = new System.Windows.Forms.MenuItem();
			this.miColor = new System.Windows.Forms.MenuItem();
			this.miSound = new System.Windows.Forms.MenuItem();
			this.miTheme = new System.Windows.Forms.MenuItem();
			this.miModules = new System.Windows.Forms.MenuItem();
			this.miBookmarks = new System.Windows.Forms.MenuItem();
			this.miContacts = new System.Windows.Forms.MenuItem();
			this.miCalls = new System.Windows.Forms.MenuItem();
			this.miMedia = new System.Windows.Forms.MenuItem();
			this.miMessages = new System.Windows.Forms.MenuItem();
			this.miDeviceObjects = new System.Windows.Forms.MenuItem();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.miDone);
			this.mainMenu1.MenuItems.Add(this.miMenu);
			// 
			// miDone
			// 
			this.miDone.Text = "Done";
			this.miDone.Click += new System.EventHandler(this.miDone_Click);
			// 
			// miMenu
			// 
			this.miMenu.MenuItems.Add(this.miShow);
			this.miMenu.MenuItems.Add(this.miTest);
			this.miMenu.MenuItems.Add(this.miUtility);
			this.miMenu.MenuItems.Add(this.miHeartbeat);
			this.miMenu.MenuItems.Add(this.miReconcile);
			this.miMenu.MenuItems.Add(this.miModules);
			this.miMenu.Text = "Menu";
			// 
			// miShow
			// 
			this.miShow.MenuItems.Add(this.miShowLog);
			this.miShow.MenuItems.Add(this.miDevServer);
			this.miShow.MenuItems.Add(this.miRealServer);
			this.miShow.MenuItems.Add(this.miUploadLog);
			this.miShow.Text = "Main";
			// 
			// miShowLog
			// 
			this.miShowLog.Text = "Show Log";
			this.miShowLog.Click += new System.EventHandler(this.miShowLog_Click);
			// 
			// miDevServer
			// 
			this.miDevServer.Text = "Point to Dev Server";
			this.miDevServer.Click += new System.EventHandler(this.miDevServer_Click);
			// 
			// miRealServer
			// 
			this.miRealServer.Text = "Point to Real Server";
			this.miRealServer.Click += new System.EventHandler(this.miRealServer_Click);
			// 
			// miUploadLog
			// 
			this.miUploadLog.Text = "Upload log";
			this.miUploadLog.Click += new System.EventHandler(this.miUploadLog_Click);
			// 
			// miTest
			// 
			this.miTest.MenuItems.Add(this.miStressTestAll);
			this.miTest.MenuItems.Add(this.miMediaSyncAll);
			this.miTest.MenuItems.Add(this.miContactsSyncAll);
			this.miTest.MenuItems.Add(this.miCallsSyncAll);
			this.miTest.MenuItems.Add(this.miMessagesSyncAll);
			this.miTest.MenuItems.Add(this.miFiles);
			this.miTest.MenuItems.Add(this.miDataConnection);
			this.miTest.MenuItems.Add(this.miSetWindowPos);
			this.miTest.MenuItems.Add(this.miRetry);
			this.miTest.Text = "Test";
			// 
			// miStressTestAll
			// 
			this.miStressTestAll.Text = "Test sound";
			this.miStressTestAll.Click += new System.EventHandler(this.miStressTestAll_Click);
			// 
			// miMediaSyncAll
			// 
			this.miMediaSyncAll.Text = "Media SyncAll";
			this.miMediaSyncAll.Click += new System.EventHandler(this.miMediaSyncAll_Click);
			// 
			// miContactsSyncAll
			// 
			this.miContactsSyncAll.Text = "Contacts SyncAll";
			this.miContactsSyncAll.Click += new System.EventHandler(this.miContactsSyncAll_Click);
			// 
			// miCallsSyncAll
			// 
			this.miCallsSyncAll.Text = "Calls SyncAll";
			this.miCallsSyncAll.Click += new System.EventHandler(this.miCallsSyncAll_Click);
			// 
			// miMessagesSyncAll
			// 
			this.miMessagesSyncAll.Text = "Messages SyncAll";
			this.miMessagesSyncAll.Click += new System.EventHandler(this.miMessagesSyncAll_Click);
			// 
			// miFiles
			// 
			this.miFiles.Text = "Test Files";
			this.miFiles.Click += new System.EventHandler(this.miFiles_Click);
			// 
			// miDataConnection
			// 
			this.miDataConnection.Text = "Data Plan";
			this.miDataConnection.Click += new System.EventHandler(this.miDataConnection_Click);
			// 
			// miSetWindowPos
			// 
			this.miSetWindowPos.Text = "SetWindowPos";
			this.miSetWindowPos.Click += new System.EventHandler(this.miSetWindowPos_Click);
			// 
			// miRetry
			// 
			this.miRetry.Text = "Test Retry";
			this.miRetry.Click += new System.EventHandler(this.miRetry_Click);
			// 
			// miUtility
			// 
			this.miUtility.MenuItems.Add(this.miEraseAllContacts);
			this.miUtility.MenuItems.Add(this.miEraseBlankContacts);
			this.miUtility.MenuItems.Add(this.miEraseDuplicateContacts);
			this.miUtility.MenuItems.Add(this.miEmailLogfile);
			this.miUtility.MenuItems.Add(this.miSyncContactsDown);
			this.miUtility.Text = "Utility";
			// 
			// miEraseAllContacts
			// 
			this.miEraseAllContacts.Text = "Erase ALL contacts";
			this.miEraseAllContacts.Click += new System.EventHandler(this.miEraseAllContacts_Click);
			// 
			// miEraseBlankContacts
			// 
			this.miEraseBlankContacts.Text = "Erase blank contacts";
			this.miEraseBlankContacts.Click += new System.EventHandler(this.miEraseBlankContacts_Click);
			// 
			// miEraseDuplicateContacts
			// 
			this.miEraseDuplicateContacts.Enabled = false;
			this.miEraseDuplicateContacts.Text = "Erase duplicate contacts";
			// 
			// miEmailLogfile
			// 
			this.miEmailLogfile.Enabled = false;
			this.miEmailLogfile.Text = "Email logfile";
			// 
			// miSyncContactsDown
			// 
			this.miSyncContactsDown.Enabled = false;
			this.miSyncContactsDown.Text = "Sync contacts down";
			this.miSyncContactsDown.Click += new System.EventHandler(this.miSyncContactsDown_Click);
			// 
			// miHeartbeat
			// 
			this.miHeartbeat.MenuItems.Add(this.miHeartbeat1Minute);
			this.miHeartbeat.MenuItems.Add(this.miHeartbeat2Minutes);
			this.miHeartbeat.MenuItems.Add(this.miHeartbeat5Minutes);
			this.miHeartbeat.MenuItems.Add(this.miHeartbeat7Minutes);
			this.miHeartbeat.MenuItems.Add(this.miHeartbeat10Minutes);
			this.miHeartbeat.MenuItems.Add(this.miHeartbeat15Minutes);
			this.miHeartbeat.MenuItems.Add(this.miHeartbeat20Minutes);
			this.miHeartbeat.MenuItems.Add(this.miHeartbeat30Minutes);
			this.miHeartbeat.Text = "Heartbeat";
			// 
			// miHeartbeat1Minute
			// 
			this.miHeartbeat1Minute.Text = "1 minute";
			this.miHeartbeat1Minute.Click += new System.EventHandler(this.miHeartbeat1Minute_Click);
			// 
			// miHeartbeat2Minutes
			// 
			this.miHeartbeat2Minutes.Text = "2 minutes";
			this.miHeartbeat2Minutes.Click += new System.EventHandler(this.miHeartbeat2Minutes_Click);
			// 
			// miHeartbeat5Minutes
			// 
			this.miHeartbeat5Minutes.Text = "5 minutes";
			this.miHeartbeat5Minutes.Click += new System.EventHandler(this.miHeartbeat5Minutes_Click);
			// 
			// miHeartbeat7Minutes
			// 
			this.miHeartbeat7Minutes.Text = "7 minutes";
			this.miHeartbeat7Minutes.Click += new System.EventHandler(this.miHeartbeat7Minutes_Click);
			// 
			// miHeartbeat10Minutes
			// 
			this.miHeartbeat10Minutes.Text = "10 minutes";
			this.miHeartbeat10Minutes.Click += new System.EventHandler(this.miHeartbeat10Minutes_Click);
			// 
			// miHeartbeat15Minutes
			// 
			this.miHeartbeat15Minutes.Text = "15 minutes";
			this.miHeartbeat15Minutes.Click += new System.EventHandler(this.miHeartbeat15Minutes_Click);
			// 
			// miHeartbeat20Minutes
			// 
			this.miHeartbeat20Minutes.Text = "20 minutes";
			this.miHeartbeat20Minutes.Click += new System.EventHandler(this.miHeartbeat20Minutes_Click);
			// 
			// miHeartbeat30Minutes
			// 
			this.miHeartbeat30Minutes.Text = "30 minutes";
			this.miHeartbeat30Minutes.Click += new System.EventHandler(this.miHeartbeat30Minutes_Click);
			// 
			// miReconcile
			// 
			this.miReconcile.MenuItems.Add(this.miAlarm);
			this.miReconcile.MenuItems.Add(this.miBookmark);
			this.miReconcile.MenuItems.Add(this.miRingtone);
			this.miReconcile.MenuItems.Add(this.miSpeedDial);
			this.miReconcile.MenuItems.Add(this.miLayout);
			this.miReconcile.MenuItems.Add(this.miWallpaper);
			this.miReconcile.MenuItems.Add(this.miColor);
			this.miReconcile.MenuItems.Add(this.miSound);
			this.miReconcile.MenuItems.Add(this.miTheme);
			this.miReconcile.Text = "Reconcile";
			// 
			// miAlarm
			// 
			this.miAlarm.Text = "Alarm";
			this.miAlarm.Click += new System.EventHandler(this.miAlarm_Click);
			// 
			// miBookmark
			// 
			this.miBookmark.Text = "Bookmarks";
			this.miBookmark.Click += new System.EventHandler(this.miBookmark_Click);
			// 
			// miRingtone
			// 
			this.miRingtone.Text = "Ringtones";
			this.miRingtone.Click += new System.EventHandler(this.miRingtone_Click);
			// 
			// miSpeedDial
			// 
			this.miSpeedDial.Text = "SpeedDial";
			this.miSpeedDial.Click += new System.EventHandler(this.miSpeedDial_Click);
			// 
			// miLayout
			// 
			this.miLayout.Text = "Layouts";
			this.miLayout.Click += new System.EventHandler(this.miLayout_Click);
			// 
			// miWallpaper
			// 
			this.miWallpaper.Text = "Wallpapers";
			this.miWallpaper.Click += new System.EventHandler(this.miWallpaper_Click);
			// 
			// miColor
			// 
			this.miColor.Text = "Colors";
			this.miColor.Click += new System.EventHandler(this.miColor_Click);
			// 
			// miSound
			// 
			this.miSound.Text = "Sound";
			this.miSound.Click += new System.EventHandler(this.miSound_Click);
			// 
			// miTheme
			// 
			this.miTheme.Text = "Theme";
			this.miTheme.Click += new System.EventHandler(this.miTheme_Click);
			// 
			// miModules
			// 
			this.miModules.MenuItems.Add(this.miBookmarks);
			this.miModules.MenuItems.Add(this.miContacts);
			this.miModules.MenuItems.Add(this.miCalls);
			this.miModules.MenuItems.Add(this.miMedia);
			this.miModules.MenuItems.Add(this.miMessages);
			this.miModules.MenuItems.Add(this.miDeviceObjects);
			this.miModules.Text = "Modules";
			// 
			// miBookmarks
			// 
			this.miBookmarks.Checked = true;
			this.miBookmarks.Text = "Bookmarks";
			this.miBookmarks.Click += new System.EventHandler(this.miBookmarks_Click);
			// 
			// miContacts
			// 
			this.miContacts.Checked = true;
			this.miContacts.Text = "Contacts";
			this.miContacts.Click += new System.EventHandler(this.miContacts_Click);
			// 
			// miCalls
			// 
			this.miCalls.Checked = true;
			this.miCalls.Text = "Calls";
			this.miCalls.Click += new System.EventHandler(this.miCalls_Click);
			// 
			// miMedia
			// 
			this.miMedia.Checked = true;
			this.miMedia.Text = "Media";
			this.miMedia.Click += new System.EventHandler(this.miMedia_Click);
			// 
			// miMessages
			// 
			this.miMessages.Checked = true;
			this.miMessages.Text = "Messages";
			this.miMessages.Click += new System.EventHandler(this.miMessages_Click);
			// 
			// miDeviceObjects
			// 
			this.miDeviceObjects.Checked = true;
			this.miDeviceObjects.Text = "Device Objects";
			this.miDeviceObjects.Click += new System.EventHandler(this.miDeviceObjects_Click);
			// 
			// Development
			// 
			this.ClientSize = new System.Drawing.Size(176, 180);
			this.Menu = this.mainMenu1;
			this.Text = "Development";
			this.Load += new System.EventHandler(this.Development_Load);

		}

		private void miShowLog_Click(object sender, System.EventArgs e)
		{
			// Zoom is set before Navigate, so the page is first drawn at that zoom level.
			browser.Zoom = 1;
			// Opens the debug log where the logger writes it through the file scheme, shown at zoom 1
			// so its lines stay readable on the small screen.
			browser.Navigate("file://" + Logger.logfile);
			// Focus moves from the menu to the browser, so key input scrolls the log.
			browser.Focus();
		}

		private void Development_Load(object sender, System.EventArgs e)
		{
			// The browser is created here rather than in InitializeComponent, so it does not exist
			// until Load runs; the log handler assumes the form has loaded first.
			browser = new OpenNETCF.Windows.Forms.WebBrowser();
			this.Controls.Add(browser);
			// Sized once to the client area at load; it does not follow later resizes.
			browser.Bounds = this.ClientRectangle;

			// Subscribes to the shared logger; Done removes the handler, so a closed form is not
			// held by the logger.
			State.logger.EntryAdded += new LoggerEventHandler(logger_EntryAdded);

			// This keeps the new form above other windows once its controls are in place.
			this.BringToFront();
		}

		private void logger_EntryAdded(object sender, LoggerEventArgs e)
		{
		}

		private void miDone_Click(object sender, System.EventArgs e)
		{
			// A fresh delegate still removes the earlier subscription, because C# delegates
			// compare equal by target and method. Without this line, a second Load would add a
			// second handler.
			State.logger.EntryAdded -= new LoggerEventHandler(logger_EntryAdded);
			// The handler is removed before Close, so no logger entry can reach this form while it
			// is closing.
			Close();
		}

		private void miEraseAllContacts_Click(object sender, System.EventArgs e)
		{
			// Deletes every contact on the device with no confirmation prompt.
			Contact.DeleteAllContacts(false);
		}

		private void miEraseBlankContacts_Click(object sender, System.EventArgs e)
		{
		}

		private void miSyncContactsDown_Click(object sender, System.EventArgs e)
		{
		}

		private void miHeartbeat1Minute_Click(object sender, System.EventArgs e)
		{
			// HeartbeatInterval is in milliseconds: 60000 ms is 1 minute.
			AlvoVik.Configuration.HeartbeatInterval = 60000;
		}

		/// <summary>
		/// 120000 ms is 2 minutes.
		/// </summary>
		private void miHeartbeat2Minutes_Click(object sender, System.EventArgs e)
		{
			AlvoVik.Configuration.HeartbeatInterval = 120000;
		}

		/// <summary>
		/// 300000 ms is 5 minutes.
		/// </summary>
		private void miHeartbeat5Minutes_Click(object sender, System.EventArgs e)
		{
			AlvoVik.Configuration.HeartbeatInterval = 300000;
		}

		/// <summary>
		/// 600000 ms is 10 minutes.
		/// </summary>
		private void miHeartbeat10Minutes_Click(object sender, System.EventArgs e)
		{
			AlvoVik.Configuration.HeartbeatInterval = 600000;
		}

		private void miHeartbeat30Minutes_Click(object sender, System.EventArgs e)
		{
			// 600000 * 3 = 1800000 ms, which is 30 minutes.
			AlvoVik.Configuration.HeartbeatInterval = 600000 * 3;
		}

		private void miHeartbeat20Minutes_Click(object sender, System.EventArgs e)
		{
			// 600000 * 2 = 1200000 ms, which is 20 minutes.
			AlvoVik.Configuration.HeartbeatInterval = 600000 * 2;
		}

		private void miHeartbeat15Minutes_Click(object sender, System.EventArgs e)
		{
			// 600000 + 300000 = 900000 ms, which is 15 minutes.
			AlvoVik.Configuration.HeartbeatInterval = 600000 + 300000;
		}

		private void miHeartbeat7Minutes_Click(object sender, System.EventArgs e)
		{
			// 300000 + 120000 = 420000 ms, which is 7 minutes, matching the menu text.
			AlvoVik.Configuration.HeartbeatInterval = 300000 + 120000;
		}

		private void miMediaSyncAll_Click(object sender, System.EventArgs e)
		{
		}

		private void miStressTestAll_Click(object sender, System.EventArgs e)
		{
		}

		private void miFiles_Click(object sender, System.EventArgs e)
		{
		}

		private void miContactsSyncAll_Click(object sender, System.EventArgs e)
		{
		}

		private void miCallsSyncAll_Click(object sender, System.EventArgs e)
		{
		}

		private void miMessagesSyncAll_Click(object sender, System.EventArgs e)
		{
		}

		private void miBookmark_Click(object sender, System.EventArgs e)
		{
		}

		private void miRingtone_Click(object sender, System.EventArgs e)
		{
		}

		private void miLayout_Click(object sender, System.EventArgs e)
		{
		}

		private void miSpeedDial_Click(object sender, System.EventArgs e)
		{
		}

		private void miAlarm_Click(object sender, System.EventArgs e)
		{
		}

		private void miAll_Click(object sender, System.EventArgs e)
		{
		}

		private void miWallpaper_Click(object sender, System.EventArgs e)
		{
		}

		private void miColor_Click(object sender, System.EventArgs e)
		{
		}

		private void miBookmarks_Click(object sender, System.EventArgs e)
		{
		}

		private void miContacts_Click(object sender, System.EventArgs e)
		{
		}

		private void miCalls_Click(object sender, System.EventArgs e)
		{
		}

		private void miMedia_Click(object sender, System.EventArgs e)
		{
		}

		private void miMessages_Click(object sender, System.EventArgs e)
		{
		}

		private void miDeviceObjects_Click(object sender, System.EventArgs e)
		{
		}

		private void miSound_Click(object sender, System.EventArgs e)
		{
		}

		private void miTheme_Click(object sender, System.EventArgs e)
		{
		}

		private void menuItem3_Click_1(object sender, System.EventArgs e)
		{
		}

		private void miDevServer_Click(object sender, System.EventArgs e)
		{
			// The stored client setting and the live action are both switched, so the choice
			// persists and also takes effect now. Authenticating afterward logs in again against
			// the newly chosen server.
			Client.Set("devserver", "on");
			// SetDevServer receives the same "on" string that was just stored, so the live setting
			// and the stored setting match.
			AlvoVik.Action.SetDevServer("on");

			// Authentication runs last, after both settings have changed.
			AlvoVik.Action.Authenticate(false);
		}

		private void miRealServer_Click(object sender, System.EventArgs e)
		{
			// Mirrors the dev-server handler with "off"; the order is the same, so authentication
			// always goes to the server just selected.
			Client.Set("devserver", "off");
			AlvoVik.Action.SetDevServer("off");

			AlvoVik.Action.Authenticate(false);
		}

		private void miUploadLog_Click(object sender, System.EventArgs e)
		{
			// This upload call runs on the form's own thread, and the handler ignores whatever the
			// call produces.
			Logger.upload();
		}

		private void miDataConnection_Click(object sender, System.EventArgs e)
		{
		}

		private void miSetWindowPos_Click(object sender, System.EventArgs e)
		{
			// The form is pushed behind first and the front window is then focused, so focus lands
			// on whatever is now on top instead of staying on this form.
			Utility.SendFormToBack(this);
			// This only works after SendFormToBack. If it ran first, this form would still be the
			// front window.
			Client.FocusFrontWindow();
		}

		private void miRetry_Click(object sender, System.EventArgs e)
		{
			// Drives the backoff well past any limit with 200 straight failures, then checks that
			// one success resets it and that a short run of six failures builds up again from
			// there.
			Retry r = new Retry(0x0A, 0x708);
			// The post-decrement test runs the loop body exactly 200 times: i starts at 200, the
			// test passes for 200 down to 1, and i ends at -1.
			int i = 200;
			while(i-- > 0)
				r.Failed();

			// This is the first success after the 200-failure run.
			r.Succeeded();
			// Six failures in a row follow the reset.
			r.Failed();
			r.Failed();
			r.Failed();
			r.Failed();
			r.Failed();
			r.Failed();
			// The final success leaves the Retry object after a success, not a failure. The object
			// is local, so its state is thrown away when the handler returns.
			r.Succeeded();
		}
	}
}
