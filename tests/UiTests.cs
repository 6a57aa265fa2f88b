using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AlvoVik;
using Microsoft.Win32;
using Prilevio;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using Action = AlvoVik.Action;

namespace Tests
{
	/// <summary>The program started once in this process as a first-time user, as Panels.Main runs it.</summary>
	public sealed class ProgramRun : IDisposable
	{
		public readonly TestServer Server = new TestServer("alice:pw");
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "ui-" + Guid.NewGuid().ToString("N"));
		public readonly Thread Main;

		public ProgramRun()
		{
			Directory.CreateDirectory(Folder);
			Environment.CurrentDirectory = Folder;
			Registry.CurrentUser.DeleteSubKeyTree("Software\\Prilevio", false);
			Client.Set("devserver", Server.Url);
			// Turns on the Development menu that J26 opens.
			Client.Set("devmode", "on");
			Client.ExitApplication = State.exitApplication = Action.banned = false;
			State.reconciled = State.syncing = State.stopSyncing = false;
			State.Authenticated = State.AuthenticationFailed = State.ServerUnavailable = false;
			State.ResyncStatus = State.ResyncState.Ok;
			Main = new Thread(() => typeof(Panels).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] }));
			Main.SetApartmentState(ApartmentState.STA);
			// Unlike PhotoRun this thread is not a background thread.
			Main.Start();
		}

		public Home Home { get { return (Home)typeof(Home).GetField("HomeForm", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); } }

		public void Dispose()
		{
			try { if (Main.IsAlive) Wait.OnUi(Home, Client.Exit); } catch { }
			Main.Join(15000);
			Server.Dispose();
		}
	}

	/// <summary>Runs the tests of a class in the order of their names.</summary>
	public class ByName : ITestCaseOrderer
	{
		public System.Collections.Generic.IEnumerable<T> OrderTestCases<T>(System.Collections.Generic.IEnumerable<T> cases) where T : ITestCase
		{
			// Names start with the step number, e.g. "J03_Bad..." before "J03_Server..." and
			// "J99_..." last, so the exit runs after every other step.
			return System.Linq.Enumerable.OrderBy(cases, c => c.TestMethod.Method.Name);
		}
	}

	/// <summary>J1-J14, J26: the program as a user meets it, one run for the class, the steps in order.</summary>
	[TestCaseOrderer("Tests.ByName", "Tests")]
	public class UiTests : IClassFixture<ProgramRun>
	{
		readonly ProgramRun run;
		Home home { get { return run.Home; } }

		public UiTests(ProgramRun run)
		{
			this.run = run;
		}

		static T Field<T>(object o, string name)
		{
			// Only fields declared on the object's own type are found, and static fields are not.
			return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
		}

		/// <summary>Clicks a menu item of a form on its UI thread, without waiting for a dialog it opens.</summary>
		static void Click(Form form, string item)
		{
			form.BeginInvoke((System.Action)(() => Field<MenuItem>(form, item).PerformClick()));
		}

		/// <summary>Clicks a control on its UI thread, as the user's tap does.</summary>
		static void Press(Control control)
		{
			// OnClick is protected, so it is called by reflection; Invoke waits until the click
			// has run.
			control.Invoke((System.Action)(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty })));
		}

		string Status { get { return Field<EnhancedSyncStatus>(home, "SyncControl").Text; } }

		/// <summary>Answers the message box the program shows, as the user presses result.</summary>
		static void Answer(DialogResult result)
		{
			Form box = null;
			// The open forms are copied to an array before searching for one whose type name
			// contains "MessageBox".
			Assert.True(Wait.Until(() => (box = Array.Find(new System.Collections.Generic.List<Form>(System.Linq.Enumerable.OfType<Form>(Application.OpenForms)).ToArray(), f => f.GetType().Name.Contains("MessageBox"))) != null, 10), "no message box");
			box.Invoke((System.Action)(() => box.DialogResult = result));
		}

		[Fact]
		public void J01_FirstStartShowsWelcomeAndASecondStartEnds()
		{
			Wait.ForForm<WelcomeForm>();
			// A second copy of the program in the same folder must end by itself while the first
			// keeps running.
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(Panels).Assembly.Location + "\"");
			info.WorkingDirectory = run.Folder;
			info.UseShellExecute = false;
			using (Process second = Process.Start(info))
			{
				Assert.True(second.WaitForExit(20000), "second start did not end");
			}
			Assert.True(System.IO.File.Exists(Path.Combine(run.Folder, "PrilevioStart.event")));
			Assert.True(run.Main.IsAlive);
		}

		[Fact]
		public void J02_FirstRunSignsInThroughWelcomeAndSignInForm()
		{
			Click(Wait.ForForm<WelcomeForm>(), "NextMenu");
			SignInForm signIn = Wait.ForForm<SignInForm>();
			// Mono shows the form before its Load has run, and Load clears the user name; its last
			// step gives the bad sign-in label an 8 pt font.
			Assert.True(Wait.Until(() => Field<Label>(signIn, "labelBadUser").Font.Size == 8), "sign-in form not loaded");
			signIn.Invoke((System.Action)(() =>
			{
				Field<TextBox>(signIn, "tbPhone").Text = "alice";
				Field<TextBox>(signIn, "tbPassword").Text = "pw";
			}));
			Click(signIn, "miDone");
			Assert.True(Wait.Until(() => home != null && home.Visible && Status == "Connected and in sync", 60), Status);
			Assert.True(run.Server.Saw("POST /sessions"));
			Assert.Equal("alice", Registry.CurrentUser.OpenSubKey("Software\\Prilevio").GetValue("login"));
		}

		Panels panels { get { return (Panels)typeof(Home).GetField("SyncForm", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); } }

		void InSync()
		{
			Assert.True(Wait.Until(() => (Status == "Connected and in sync" || Status == "in sync") && !State.syncing, 60), Status);
		}

		[Fact]
		public void J03_BadSignInOffersSignInAgainWithTheReason()
		{
			// A stored wrong password and a cleared sign-in make the next sync fail.
			home.Invoke((System.Action)(() => { State.SetEncryptedPassword(State.EncryptPassword("old")); State.Authenticated = false; }));
			Click(home, "miLeft");
			// After the failed sync the left menu becomes Sign In; the second click opens the
			// form.
			Assert.True(Wait.Until(() => Status == "Bad sign in" && Field<MenuItem>(home, "miLeft").Text == "Sign In"), Status);
			Click(home, "miLeft");
			SignInForm signIn = Wait.ForForm<SignInForm>();
			Assert.True(Wait.Until(() => Field<Label>(signIn, "labelBadUser").Visible));
			signIn.Invoke((System.Action)(() => Field<TextBox>(signIn, "tbPassword").Text = "pw"));
			Click(signIn, "miDone");
			InSync();
		}

		[Fact]
		public void J03_ServerDownIsRetriedByTheTimer()
		{
			string down = Path.Combine(run.Server.Folder, "unavailable");
			// The file in the server's folder makes it answer as unavailable until it is deleted.
			System.IO.File.WriteAllText(down, "");
			// A two-second retry keeps the wait short.
			Panels.ServerRetryTimeout = 2000;
			try
			{
				home.Invoke((System.Action)(() => State.Authenticated = false));
				Click(home, "miLeft");
				Assert.True(Wait.Until(() => State.ServerUnavailable && Field<System.Windows.Forms.Timer>(panels, "ServerRetryTimer").Enabled));
			}
			finally { System.IO.File.Delete(down); }
			Assert.True(Wait.Until(() => !State.ServerUnavailable && State.Authenticated));
			InSync();
		}

		[Fact]
		public void J05_StatusLineFollowsTheSyncState()
		{
			home.Invoke((System.Action)(() =>
			{
				ProgressBar bar = Field<ProgressBar>(panels, "controlSyncProgress");
				panels.syncProgress = 30;
				panels.SetProgressBar();
				// With Maximum 100 and progress 30 the bar shows max(6, 70) = 70.
				Assert.Equal(Math.Max(bar.Maximum / 15, bar.Maximum - 30), bar.Value);
				panels.syncProgress = 0;
				State.SyncErrorCount = 1;
				panels.SetSyncStatus(null, null);
				Assert.Equal("Not in sync", Status);
				Assert.Equal("Sync Now", Field<MenuItem>(home, "miLeft").Text);
				State.SyncErrorCount = 0;
				State.AuthenticationFailed = true;
				panels.SetSyncStatus(null, null);
				Assert.Equal("Bad sign in", Status);
				Assert.Equal("Sign In", Field<MenuItem>(home, "miLeft").Text);
				State.AuthenticationFailed = false;
				// Every state set here is cleared again, so InSync can pass.
				panels.SetSyncStatus(null, null);
			}));
			InSync();
		}

		[Fact]
		public void J06_SyncNowSyncsAndStopSyncStops()
		{
			int before = run.Server.Log.Length;
			Click(home, "miLeft");
			Assert.True(Wait.Until(() => run.Server.Log.ToString().Substring(before).Contains("GET /posts") && run.Server.Log.ToString().Substring(before).Contains("GET /contacts")), run.Server.Log.ToString().Substring(before));
			InSync();
			home.Invoke((System.Action)(() =>
			{
				// Both clicks run in one UI-thread call, so the label is read between them without
				// the message loop running.
				Field<MenuItem>(home, "miLeft").PerformClick();
				panels.SetSyncStatus(null, null);
				Assert.Equal("Stop Sync", Field<MenuItem>(home, "miLeft").Text);
				Field<MenuItem>(home, "miLeft").PerformClick();
			}));
			Assert.True(Wait.Until(() => !State.syncing && Status == "Not in sync"), Status);
			Click(home, "miLeft");
			InSync();
		}

		[Fact]
		public void J07_DailySyncTimerRunsAReconcile()
		{
			System.Windows.Forms.Timer timer = Field<System.Windows.Forms.Timer>(panels, "SyncTimer");
			// The daily timer must be on with an interval up to 48 hours.
			Assert.True(timer.Enabled && timer.Interval > 0 && timer.Interval <= 48 * 3600 * 1000);
			int before = run.Server.Log.Length;
			home.Invoke((System.Action)(() =>
			{
				// Cleared so the tick is expected to reconcile, as the contacts request below
				// shows.
				State.reconciled = false;
				typeof(Panels).GetMethod("SyncTimer_Tick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panels, new object[] { null, null });
			}));
			Assert.True(Wait.Until(() => run.Server.Log.ToString().Substring(before).Contains("GET /contacts")));
			InSync();
		}

		[Fact]
		public void J08_StatusMessageIsSavedOrCancelled()
		{
			TextBox edit = Field<TextBox>(home, "UserStatusEditControl");
			Label shown = Field<Label>(home, "UserStatusSystemControl");
			// Status editing needs the push channel, which may take up to 90 seconds to connect.
			Assert.True(Wait.Until(Command.Connected, 90), "status editing needs the push channel");
			Click(home, "ChangeStatusMenu");
			Assert.True(Wait.Until(() => edit.Visible && edit.Focused && home.Menu == Field<MainMenu>(home, "MainMenuForStatus")), "edit");
			home.Invoke((System.Action)(() => edit.Text = "Out hiking"));
			Click(home, "SaveMenu");
			Assert.True(Wait.Until(() => run.Server.Saw("POST /posts") && !edit.Visible), "posted " + run.Server.Saw("POST /posts"));
			Assert.Equal("Out hiking", shown.Text);
			Click(home, "ChangeStatusMenu");
			Assert.True(Wait.Until(() => edit.Visible));
			home.Invoke((System.Action)(() => edit.Text = "draft"));
			Click(home, "CancelMenu");
			Assert.True(Wait.Until(() => !edit.Visible));
			Assert.Equal("Out hiking", shown.Text);
			// A post from a second session must replace the shown status.
			new Web(run.Server).Send("POST", "/posts", "<post><body>At the lake</body></post>");
			Assert.True(Wait.Until(() => shown.Text == "At the lake"), shown.Text);
		}

		[Fact]
		public void J09_PrivacyModeIsToggledAndStored()
		{
			bool was = State.PrivacyMode;
			Click(home, "PrivacyModeMenu");
			Assert.True(Wait.Until(() => State.PrivacyMode != was));
			// The registry holds the new value as the text "true" or "false".
			Assert.Equal(was ? "false" : "true", Registry.CurrentUser.OpenSubKey("Software\\Prilevio\\Options").GetValue("privacy"));
			Click(home, "PrivacyModeMenu");
			Assert.True(Wait.Until(() => State.PrivacyMode == was));
		}

		/// <summary>Opens Options from Home, as the Options menu does.</summary>
		SettingsMainForm Settings()
		{
			Click(home, "OptionsMenu");
			return Wait.ForForm<SettingsMainForm>();
		}

		static void Done(Form form, string item)
		{
			Click(form, item);
			Assert.True(Wait.Until(() => !form.Visible), form.Text + " did not close");
		}

		[Fact]
		public void J12_SettingsStoreTheItemsAndManualToAutomaticReconciles()
		{
			SettingsMainForm settings = Settings();
			Assert.NotNull(State.GetModuleObject(State.keyCall));
			Click(settings, "ItemsMenu");
			ItemsToSyncForm items = Wait.ForForm<ItemsToSyncForm>();
			Assert.True(Wait.Until(() => Field<System.Collections.Hashtable>(items, "options") == Client.Options), "not loaded");
			// Both checkboxes are pressed; afterwards calls are off and contacts stay on.
			Press(Field<CheckBox>(items, "checkCalls"));
			Press(Field<CheckBox>(items, "checkMedia"));
			Done(items, "miDone");
			Assert.True(Wait.Until(() => "off".Equals(Registry.CurrentUser.OpenSubKey("Software\\Prilevio\\Options").GetValue("call"))), "calls not stored");
			Assert.True(Wait.Until(() => State.GetModuleObject(State.keyCall) == null), "calls still on");
			Assert.NotNull(State.GetModuleObject(State.keyContact));

			Press(Field<RadioButton>(settings, "ManualRadio"));
			Done(settings, "DoneMenu");
			Assert.Equal(Configuration.DataTransferSetting.Manual, Configuration.DataTransfer);
			Assert.Equal("manual", Registry.CurrentUser.OpenSubKey("Software\\Prilevio\\Options").GetValue("data-transfer"));

			int before = run.Server.Log.Length;
			settings = Settings();
			Press(Field<RadioButton>(settings, "AutomaticRadio"));
			Done(settings, "DoneMenu");
			// Switching from manual back to automatic must start a reconcile.
			Assert.True(Wait.Until(() => run.Server.Log.ToString().Substring(before).Contains("GET /contacts"), 60), "no reconcile");
			InSync();
			// Calls stay off after the reconcile.
			Assert.Null(State.GetModuleObject(State.keyCall));
		}

		[Fact]
		public void J14_NoMediaLabelSwitchesPhotosOn()
		{
			Control label = Field<Control>(home, "NoMediaLabel");
			Assert.True(Wait.Until(() => label.Visible), "no-media label not shown");
			// The pictures folder is created before photos are switched on.
			Directory.CreateDirectory(@"\My Documents\My Pictures");
			// BeginInvoke, because the handler shows a message box that Answer closes.
			home.BeginInvoke((System.Action)(() => typeof(Home).GetMethod("NoMediaLabel_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(home, new object[] { label, EventArgs.Empty })));
			Answer(DialogResult.Yes);
			Assert.True(Wait.Until(() => Client.MediaViewEnabled && State.GetModuleObject(State.keyMedia) != null && !label.Visible && Field<Control>(home, "MediaPictureStrip").Visible), "media not switched on");
			Assert.Equal("on", Registry.CurrentUser.OpenSubKey("Software\\Prilevio\\Options").GetValue("media"));
			Click(home, "SyncDetailsMenu");
			InSync();
			new System.Drawing.Bitmap(40, 30).Save(Path.Combine(@"\My Documents\My Pictures", "new.jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
			Assert.True(Wait.Until(() => run.Server.Saw("POST /media")), "new photo not uploaded");
			// The wait gives a second upload of the same photo time to show up in the log.
			Thread.Sleep(3000);
			// Exactly one media post in this run's whole log: the new photo, uploaded once.
			Assert.Single(System.Text.RegularExpressions.Regex.Matches(run.Server.Log.ToString(), "POST /media"));
		}

		[Fact]
		public void J26_DevelopmentFormTools()
		{
			SettingsMainForm settings = Settings();
			Assert.True(Field<MenuItem>(settings, "DevelopmentMenu").Visible);
			Click(settings, "DevelopmentMenu");
			Development development = Wait.ForForm<Development>();

			Click(development, "miShowLog");
			TextBox log = Field<TextBox>(development, "browser");
			// The log file must begin with the first 100 characters shown.
			Assert.True(Wait.Until(() => log.Text.Length > 0 && System.IO.File.ReadAllText(Logger.logfile).StartsWith(log.Text.Substring(0, 100))), "log not shown");

			Click(development, "miUploadLog");
			Assert.True(Wait.Until(() => run.Server.Saw("POST /device_logs")), "log not uploaded");

			new Microsoft.WindowsMobile.PocketOutlook.Contact { FirstName = "Erase", LastName = "Me" }.Update();
			Assert.True(Contact.DeviceCount() > 0);
			Click(development, "miEraseAllContacts");
			Assert.True(Wait.Until(() => Contact.DeviceCount() == 0), "contacts left");

			Click(development, "miHeartbeat2Minutes");
			// Two minutes is 120000 ms.
			Assert.True(Wait.Until(() => Configuration.HeartbeatInterval == 120000));


			Done(development, "miDone");
			Done(settings, "DoneMenu");
			InSync();
		}

		[Fact]
		public void J13_AboutShowsTheVersion()
		{
			Click(home, "AboutMenu");
			About about = Wait.ForForm<About>();
			Assert.StartsWith("Version ", Field<Label>(about, "VersionLabel").Text);
			Click(about, "DoneMenu");
			Assert.True(Wait.Until(() => Wait.Open<About>() == null));
		}

		[Fact]
		public void J99_ExitWithConfirmEndsTheProgram()
		{
			Click(home, "ExitMenu");
			// OK confirms the exit; Main must then return.
			Answer(DialogResult.OK);
			Assert.True(run.Main.Join(20000), "Panels.Main did not return");
			Assert.True(State.exitApplication);
		}
	}
}
