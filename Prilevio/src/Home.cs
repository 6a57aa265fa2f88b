/*
 * Runs the home screen of a Windows CE/Mobile client: a splash image, a sync status bar with one
 * action, the user's avatar, name and editable status message, and horizontal strips of photos and
 * dashcasts. A timer ends the splash once device state is initialized, or, for a background
 * launch, keeps the form hidden for a number of ticks first; it then lays out the controls and
 * reads the user's media on a pool thread. New photos arrive through a static queue that
 * AddNewMedia drains, and dashcast alerts are downloaded, parsed from HTML and added on the UI
 * thread. PreFilterMessage maps keys to NavUp/Down/Left/Right/Center, which move focus among four
 * control indices through FocusControl. Static fields hold the four top-level forms, and
 * SetMainForm shows one of them while hiding and disabling the others that exist.
 */
namespace Prilevio
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.ComponentModel;
	using System.Windows.Forms;
	using Microsoft.WindowsCE.Forms;
	using System.Runtime;
	using System.Runtime.InteropServices;
	using System.IO;
	using System.Text;
	using System.Threading;
	using System.Reflection;
	using Microsoft.WindowsMobile.PocketOutlook;
	using OpenNETCF.Web;
	using OpenNETCF.Windows.Forms;
	using OpenNETCF.Win32;
	using Device = AlvoVik;

	public partial class Home : Form, OpenNETCF.Windows.Forms.IMessageFilter
	{
		/// <summary>
		/// Shown once by UpdateUI in the status label, then reset to "" so later updates keep the
		/// label's current text.
		/// </summary>
		public string MessageFromServer;
		/// <summary>
		/// Handed to UpdateUI, which puts it on the avatar control and then sets this back to null.
		/// </summary>
		public Image AvatarImage = null;
		public MouseGestureFilter Gesture;
		/// <summary>
		/// Top-level forms shared by all instances; CloseForms and SetMainForm act only on those
		/// that are not null.
		/// </summary>
		internal static Panels SyncForm;
		internal static Home HomeForm;
		internal static DocumentViewForm MediaForm;
		internal static DocumentViewForm ChannelForm;

		/// <summary>
		/// The form most recently passed to SetMainForm.
		/// </summary>
		private static Form mainForm = null;
		/// <summary>
		/// While true, LayoutUI, UpdateUI and UpdateMenus return at once and Home_Resize skips
		/// relayout. ShowSplash sets it, HideSplash clears it, and UpdateMenus also holds it true
		/// while it swaps the menu bar.
		/// </summary>
		private bool SuspendLayout = true;
		/// <summary>
		/// Makes OnPaint and OnPaintBackground draw the splash instead of the normal screen.
		/// </summary>
		private bool ShowingSplash = true;
		/// <summary>
		/// When the status label shows this prompt, UserStatusSelected starts editing with an empty
		/// box.
		/// </summary>
		private const String DefaultUserStatusText = "(click here to change your status message)";

		public static bool NewUser = false;
		/// <summary>
		/// When false, LayoutUI hides the dashcast strip and label, and FocusControl(3) leaves the
		/// previously focused control in place.
		/// </summary>
		internal static bool Dashcasts = false;
		/// <summary>
		/// Counts splash timer ticks during a background launch; SplashTimer_Tick acts on counts
		/// below, equal to and above 15.
		/// </summary>
		private int SuppressCount = 0;
		/// <summary>
		/// Home_Activated ends background launch mode on the fifth activation.
		/// </summary>
		private int ActivationCount = 0;
		/// <summary>
		/// Focus index from 0 to ControlIndexMax: 0 sync bar, 1 status message, 2 photo strip or
		/// no-media label, 3 dashcast strip.
		/// </summary>
		private int ControlIndexCurrent = 0;
		private int ControlIndexMax = 3;

		/// <summary>
		/// Left soft key; its text follows the focused control's ActionText and its click is passed
		/// on to that control.
		/// </summary>
		MenuItem miLeft;
		MenuItem miRight;
		/// <summary>
		/// StartUserMedia uses this to run only once.
		/// </summary>
		private bool UserMediaStarted = false;
		/// <summary>
		/// Set once StartUserMedia has read the strip's list; until then MediaCreatedEvent_changed
		/// only queues photos and starts no pump.
		/// </summary>
		private bool UserMediaRead = false;
		/// <summary>
		/// Serializes UpdateSyncMessaging.
		/// </summary>
		private object locker = new object();
		/// <summary>
		/// Photo property tables waiting to be added to the strip. The static event handler fills
		/// it and AddNewMedia drains it, both locking on the queue itself.
		/// </summary>
		private static Queue NewMediaItems = new Queue();
		private const String keyPrivacy = "privacy";

		/// <summary>
		/// One bitmap drawn behind the form and handed to every child control; SetBackgroundImage
		/// rebuilds it when the form width changes.
		/// </summary>
		public Bitmap BackgroundImage;
		private bool KeepFocusOnFirst = true;
		Image SyncImage;
		/// <summary>
		/// True while AddNewMedia is draining the queue; MediaCreatedEvent_changed reads it to
		/// decide whether to start another pump.
		/// </summary>
		private bool NewMediaPumping = false;
		/// <summary>
		/// Dashcast items from DisplayAlert waiting for AddNewDashcasts on the UI thread; locked on
		/// itself.
		/// </summary>
		private Queue NewDashcasts = new Queue();
		private Bitmap SplashImage;
		/// <summary>
		/// Client rectangle at the last completed layout; Home_Resize lays out again only when it
		/// differs.
		/// </summary>
		private Rectangle LaidOut = new Rectangle();
		private const int WM_KEYDOWN = 0x100;
		private const int WM_KEYUP = 0x101;

		/// <summary>
		/// The control navigation treats as focused. It is cast to EnhancedControl for ActionText
		/// and OnClick; when the cast fails, callers that wrap it in try blocks do nothing.
		/// </summary>
		private Control HasFocus;
		private IntPtr ForegroundWindow;
		/// <summary>
		/// Cache for the Hwnd property; zero means it has not been looked up yet.
		/// </summary>
		private IntPtr _hwnd = System.IntPtr.Zero;
		/// <summary>
		/// Tick count when the current left/right key started being held, or 0 when no key is held;
		/// NavLeft and NavRight make their steps larger from it.
		/// </summary>
		private int KeyRepeatTick = 0;
		/// <summary>
		/// Set when SetMainForm brings Home forward; PreFilterMessage drops back and escape keys
		/// arriving within 1000 ms of it.
		/// </summary>
		private static int FormActivationTime = 0;
		private System.Windows.Forms.MainMenu mainMenu1;
		private EnhancedPictureBox AvatarControl;
		private EnhancedLabel UsernameControl;
		private EnhancedLabel UserStatusControl;
		private System.Windows.Forms.TextBox UserStatusEditControl;
		private System.Windows.Forms.Label UserStatusSystemControl;
		private EnhancedSyncStatus SyncControl;
		private System.Windows.Forms.MenuItem AboutMenu;
		private System.Windows.Forms.MenuItem OptionsMenu;
		private System.Windows.Forms.MenuItem ExitMenu;
		private System.Windows.Forms.MenuItem CancelMenu;
		private System.Windows.Forms.MenuItem SyncDetailsMenu;
		private System.Windows.Forms.MenuItem SaveMenu;
		private System.Windows.Forms.MenuItem ChangeStatusMenu;
		private System.Windows.Forms.MainMenu MainMenuForStatus;
		private System.Windows.Forms.MenuItem ViewPhotosMenu;
		private System.Windows.Forms.MenuItem PrivacyModeMenu;
		private EnhancedLabel DashcastLabel;
		private PictureStrip DashcastPictureStrip;
		private EnhancedLabel MediaLabel;
		public PictureStrip MediaPictureStrip;
		private EnhancedLabel NoMediaLabel;
		private System.Windows.Forms.Timer SplashTimer;

		public Home()
		{
			// A background launch starts at lower priority; SplashTimer_Tick puts it back to
			// Normal when the launch finishes.
			if (Client.LaunchInBackground)
				Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
			
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		private void PrivacyModeMenu_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The check mark is the current setting: a checked item turns privacy off, an
				// unchecked one turns it on, and the option is stored as the string "true" or
				// "false".
				if (this.PrivacyModeMenu.Checked)
				{
					Device.State.PrivacyMode = false;
					Client.SetOption(keyPrivacy, "false");
					this.PrivacyModeMenu.Checked = false;
				}
				else
				{
					Device.State.PrivacyMode = true;
					Client.SetOption(keyPrivacy, "true");
					this.PrivacyModeMenu.Checked = true;
				}
			}
			catch {}
		}

		private void RemoteUserUpdated_changed(Object sender, Device.StateChangeEventArgs args)
		{
			// Reloads the user's state on a pool thread, passing this form to Helper.GetUserState.
			ThreadPool.QueueUserWorkItem(Helper.GetUserState, this);
		}

		private void miLeft_Click(object sender, System.EventArgs e)
		{
			// Acts like the center key: clicks whatever control has navigation focus.
			try
			{
				((EnhancedControl)this.HasFocus).OnClick(null);
			}
			catch {}
		}

		private void Home_GotFocus(object sender, System.EventArgs e)
		{
			// Keeps the form hidden while it is in background launch mode.
			if (Client.LaunchInBackground)
			{
				HidePrilevio();
			}
		}

		private void SplashTimer_Tick(object sender, System.EventArgs e)
		{
			// Foreground path: once device state is initialized, stops the timer, reveals the
			// screen with focus on the sync bar and starts reading media.
			if (Device.State.initialized && !Client.LaunchInBackground) 
			{				
				this.SplashTimer.Enabled = false;
				HideSplash();
				this.miRight.Enabled = true;
				FocusControl(0);

				if (Client.MediaViewEnabled)
					ThreadPool.QueueUserWorkItem(this.StartUserMedia);
			}
			// Background path, which does not wait for initialization.
			if (Client.LaunchInBackground)
			{
				// Ticks 1 to 14 keep the form hidden, tick 15 shows it behind other windows, and
				// tick 16 ends the background launch.
				if (++this.SuppressCount < 15)
				{
					HidePrilevio();
					this.ForegroundWindow = Helper.GetForegroundWindow();
					return;
				}
				if (this.SuppressCount == 15)
				{
					this.miRight.Enabled = true;
					this.Show();
					SendToBack();
					Client.ShowHome();
					return;
				}	
				Client.ShowHome();
				// Cleared before HideSplash, which lays out and refreshes only when background
				// mode is off.
				Client.LaunchInBackground = false;
				HideSplash();
				// The sync status may have changed while the form had no window to show it.
				UpdateUI();
				this.SplashTimer.Enabled = false;
				// Undoes the lower priority set in the constructor.
				Thread.CurrentThread.Priority = ThreadPriority.Normal;

				if (Client.MediaViewEnabled)
					ThreadPool.QueueUserWorkItem(this.StartUserMedia);
			}
		}

		private void HidePrilevio()
		{
			this.Hide();
			this.SendToBack();
		}

		private void Home_Deactivate(object sender, System.EventArgs e)
		{
			Client.Focused = false;
		}

		private void Home_Activated(object sender, System.EventArgs e)
		{
			// The fifth activation ends background mode, so later activations show the form.
			if (++this.ActivationCount > 4)
				Client.LaunchInBackground = false;

			if (!Client.LaunchInBackground)
			{
				this.Visible = true;
				this.Enabled = true;
				Client.Focused = true;
				return;
			}

			HidePrilevio();
		}

		private void SyncDetailsMenu_Click(object sender, System.EventArgs e)
		{
			SyncDetailsSelected();
		}

		private void SaveMenu_Click(object sender, System.EventArgs e)
		{
			// NavCenter clicks the focused control, which during status editing is the status
			// label focused by UserStatusSelected.
			this.Invoke(new EventHandler(NavCenter));
		}

		private void CancelMenu_Click(object sender, System.EventArgs e)
		{
			// Copies the shown label text back into the edit box first, so when the click reaches
			// UserStatusSelected the texts match and nothing is posted.
			this.UserStatusEditControl.Text = this.UserStatusSystemControl.Text;
			this.Invoke(new EventHandler(NavCenter));
		}

		private void Home_Resize(object sender, System.EventArgs e)
		{
			if (Client.LaunchInBackground)
				HidePrilevio();
			else
			{
				try
				{
					// Lays out again only when the size actually changed and layout is not
					// suspended.
					if (this.ClientRectangle != this.LaidOut && !this.SuspendLayout)
					{
						SetBackgroundImage();
						LayoutUI();
						UpdateUI();
					}
				}
				catch {}
			}
		}

		private void ExitMenu_Click(object sender, System.EventArgs e)
		{
			Device.Logger.Log("Home.ExitMenu Click");
			// Button2 (Cancel) is the default, so confirming exit takes a deliberate choice.
			if (DialogResult.OK == MessageBox.Show("Are you sure you want to exit?", "Prilevio", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2))
				Client.Exit();
		}

		internal static void CloseForms()
		{
			try
			{
				// Each form is closed only if it exists; any exception ends the remaining closes
				// silently.
				if (SyncForm != null)
					SyncForm.Close();
				if (HomeForm != null)
					HomeForm.Close();
				if (MediaForm != null)
					MediaForm.Close();
				if (ChannelForm != null)
					ChannelForm.Close();
			}
			catch {}
		}

		internal static Form GetMainForm()
		{
			return mainForm;
		}

		/// <summary>
		/// Shows, enables and raises the given form, then hides and disables every other existing
		/// top-level form. A null form leaves everything as it was.
		/// </summary>
		internal static void SetMainForm(Form form)
		{
			try
			{
				if (form == null) return;
				ArrayList list = new ArrayList();
				if (SyncForm != null) list.Add(SyncForm);
				if (HomeForm != null) list.Add(HomeForm);
				if (MediaForm != null) list.Add(MediaForm);
				if (ChannelForm != null) list.Add(ChannelForm);
				// The target is taken out of the list so the loop below does not hide it.
				list.Remove(form);
				mainForm = form;
				form.Enabled = true;
				form.Show();
				form.BringToFront();
				form.Visible = true;

				// Coming back to Home records the time for PreFilterMessage and focuses the
				// control at the last focus index again.
				if (form == HomeForm)
				{
					FormActivationTime = OpenNETCF.EnvironmentEx.TickCount;
					HomeForm.FocusControl(HomeForm.ControlIndexCurrent);
				}

				foreach (Form hidden in list)
				{
					hidden.Hide();
					hidden.Visible = false;
					hidden.Enabled = false;
				}
			}
			catch {}
		}

		/// <summary>
		/// Queued on the thread pool by SplashTimer_Tick. It loads the photo strip's stored images,
		/// drains any photos queued before the list was read, and loads the dashcast folder when
		/// dashcasts are enabled.
		/// </summary>
		public void StartUserMedia(Object value)
		{
			try
			{
				// Only the first call does the work; later calls return at once.
				if (this.UserMediaStarted) return;
				this.UserMediaStarted = true;

				Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
				MediaPictureStrip.Images.Initialize();
				// Photos that arrived before the list was read have waited in the queue.
				this.UserMediaRead = true;
				AddNewMedia(null);
				if (MediaPictureStrip.Images.Count > 0)
				{
					this.MediaPictureStrip.SubFocus = 0;
					this.MediaPictureStrip.Images.Recenter = true;
					// Runs on a pool thread, so the redraw is sent to the strip's UI thread
					// through Invoke.
					MediaPictureStrip.Invoke(new EventHandler(this.MediaPictureStrip.InvalidateInvoke));
				}
				if (Dashcasts)
				{
					DashcastPictureStrip.Images.Location = "\\Application Data\\Prilevio\\Dashcasts";
					DashcastPictureStrip.Images.Initialize();
					DashcastPictureStrip.Invoke(new EventHandler(this.DashcastPictureStrip.InvalidateInvoke));
				}
			}
			catch (System.Exception error)
			{
				Device.Logger.Log("StartUserMedia", error);
			}
		}

		private void SetAvatar(Image image)
		{
			// Hi-res screens show the avatar at twice its size.
			if (Client.Hires)
				this.AvatarControl.Image = Helper.ResizeImage(image, 2f);
			else
				this.AvatarControl.Image = image;
		}

		/// <summary>
		/// Loads the embedded logo, doubles it on hi-res, and paints it at once instead of waiting
		/// for a paint message. Layout stays suspended until HideSplash.
		/// </summary>
		public void ShowSplash()
		{
			try
			{
				this.ShowingSplash = true;
				this.SuspendLayout = true;

				Bitmap logo = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("Prilevio.logo.jpg"));
				float factor = Client.Hires ? 2f : 1f;
				SplashImage = (Bitmap)Helper.ResizeImage(logo, factor);
				logo.Dispose();

				// With a null argument, OnPaint draws the splash at the top-left corner through a
				// new Graphics; a real paint event centers it instead.
				OnPaint(null);
				this.Refresh();
				this.Invalidate();
			}
			catch {}
		}

		/// <summary>
		/// Ends the splash, frees its bitmap and unsuspends layout; it lays out and repaints only
		/// when not in background mode.
		/// </summary>
		private void HideSplash()
		{
			this.ShowingSplash = false;
			this.SuspendLayout = false;
			
			if (SplashImage != null)
			{
				SplashImage.Dispose();
				SplashImage = null;
			}

			if (!Client.LaunchInBackground)
			{
				LayoutUI();
				this.Refresh();
			}
		}

		#region Event Handlers

		private void NoMediaLabel_Click(object sender, System.EventArgs e)
		{
			System.Windows.Forms.DialogResult result = MessageBox.Show(
				"Automatic syncing and media syncing must both be enabled to view and edit your photos.  Select Yes to enable or No to cancel.",
				"Photos",
				MessageBoxButtons.YesNo,
				MessageBoxIcon.Question,
				MessageBoxDefaultButton.Button1);
			// Yes stops any running sync before switching media and automatic transfer on and
			// applying the configuration.
			if (result == System.Windows.Forms.DialogResult.Yes)
			{
				SyncForm.StopSync();
				Client.SetOption("media", "on");
				Client.SetOption("data-transfer", "automatic");
				Client.Configure();
				UpdateUI();
			}
		}
		
		private void Gesture_MouseGesture(object sender, MouseGestureEventArgs args)
		{
		}

		/// <summary>
		/// Places every control from a fixed set of low-res pixel sizes, doubled on hi-res. On
		/// low-res top is 2, banner_top 29 and fix_top 103; on hi-res these are 4, 58 and 206.
		/// Layout is skipped while it is suspended.
		/// </summary>
		private void LayoutUI()
		{
			try
			{
				int factor = Client.Hires ? 2 : 1;
				if (this.SuspendLayout) return;
				SetBackgroundImage();

				int avatar_height = 27;
				int username_height = 27;
				int status_height = 47;
				int x_padding = 48;
				int y_padding = 2;
				int top = y_padding;
				int banner_top = top + avatar_height;
				int fix_top = banner_top + username_height + status_height;
				if (Client.Hires)
				{
					top *= factor;
					banner_top *= factor;
					fix_top *= factor;
				}
				
				SyncControl.Left = this.Width / 2 - SyncControl.Width / 2;
				SyncControl.Top = top + 2*factor;
				// The bar ends at a left edge of 8 (16 on hi-res) and leaves the same margin on
				// the right plus 33 (66); on a 240-wide form its width is 240 - 16 - 33 = 191.
				SyncControl.Left = Client.Hires ? 16 : 8;
				SyncControl.Width = this.Width - SyncControl.Left*2 - (Client.Hires ? 66 : 33);	// padding + button
				SyncControl.Height = Client.Hires ? 44 : 22;
				SyncControl.Visible = true;

				// The avatar is 48 square (96 on hi-res) at x = 2 + 48/6*factor, which is 10 on
				// low-res and 18 on hi-res.
				this.AvatarControl.Bounds = new Rectangle(y_padding + x_padding/6*factor, banner_top + 3*factor, Client.Hires ? 96 : 48, Client.Hires ? 96 : 48);
				this.AvatarControl.Visible = true;

				int label_left = this.AvatarControl.Right + 2*factor;
				this.UsernameControl.Top = banner_top + 2*factor;
				this.UsernameControl.Left = label_left;
				this.UsernameControl.Width = this.Width - label_left - 2*factor;
				this.UsernameControl.Height = Client.Hires ? 44 : 22;
				this.UsernameControl.Visible = true;

				this.UserStatusControl.Top = this.UsernameControl.Bottom + 1*factor;
				this.UserStatusControl.Left = label_left;
				this.UserStatusControl.Width = this.Width - this.UserStatusControl.Left - 2;
				if (Device.Utility.IsPocketPC())
					this.UserStatusControl.Height = Client.Hires ? 86 : 34;
				else
					this.UserStatusControl.Height = Client.Hires ? 78 : 39;
				// The edit box sits over the status label, one pixel in on the left and one pixel
				// narrower; the system label sits inside it, inset by 3 pixels on every side, and
				// is raised above it.
				this.UserStatusEditControl.Bounds = this.UserStatusControl.Bounds;
				this.UserStatusEditControl.Left += 1;
				this.UserStatusEditControl.Width -= 2;
				this.UserStatusSystemControl.Bounds = this.UserStatusControl.Bounds;
				Rectangle r = this.UserStatusControl.Bounds;
				r.Inflate(-3,-3);
				this.UserStatusSystemControl.Bounds = r;
				this.UserStatusSystemControl.BringToFront();
				this.UserStatusControl.Visible = true;
				this.UserStatusSystemControl.Visible = true;

				// Both strips get one row per 60 pixels of width (120 on hi-res), so 240 and 480
				// both give 4.
				int rows = this.Width / (Client.Hires ? 120 : 60);
				this.DashcastPictureStrip.Rows = rows;
				this.MediaPictureStrip.Rows = rows;

				this.MediaLabel.Top = fix_top;
				// With dashcasts or in landscape the photo strip sits right under its label;
				// otherwise it drops 25 (50) pixels lower.
				if (Dashcasts || this.Landscape)
					this.MediaPictureStrip.Top = this.MediaLabel.Bottom + 2*factor;
				else
					this.MediaPictureStrip.Top = this.MediaLabel.Bottom + 25*factor;
				this.DashcastLabel.Top = this.MediaPictureStrip.Bottom + 12*factor;
				this.DashcastPictureStrip.Top = this.DashcastLabel.Bottom + 2*factor;

				if (Dashcasts)
				{
					// In landscape both strips and labels share one slot, and FocusControl swaps
					// which one is visible.
					if (this.Landscape)
					{
						this.DashcastPictureStrip.Visible = false;
						this.DashcastPictureStrip.Top = this.MediaPictureStrip.Top;
						this.DashcastLabel.Top = this.MediaLabel.Top;
						this.DashcastLabel.Visible = false;
						this.MediaLabel.Visible = true;
					}
					else
					{
						this.DashcastPictureStrip.Visible = true;
						this.DashcastLabel.Visible = true;
						this.MediaLabel.Visible = true;
					}
				}
				else
				{
					this.DashcastPictureStrip.Visible = false;
					this.DashcastLabel.Visible = false;
					this.MediaLabel.Visible = true;
				}

				DashcastPictureStrip.Left = 4;
				DashcastPictureStrip.Width = Width - 8;
				DashcastPictureStrip.Height = 56;
				this.MediaPictureStrip.Left = 4;
				this.MediaPictureStrip.Width = Width - 8;
				this.MediaPictureStrip.Height = 56;
				this.MediaPictureStrip.Visible = Client.MediaViewEnabled;
				this.NoMediaLabel.Bounds = this.MediaPictureStrip.Bounds;

				// Hi-res doubles height and left, then takes the new left off the width: on a 480
				// form the width goes 472 to 464 with left 8.
				if (Client.Hires)
				{
					this.MediaPictureStrip.Height *= 2;
					this.MediaPictureStrip.Left *= 2;
					this.MediaPictureStrip.Width -= MediaPictureStrip.Left;
					this.DashcastPictureStrip.Height *= 2;
					this.DashcastPictureStrip.Left *= 2;
					this.DashcastPictureStrip.Width -= MediaPictureStrip.Left;
				}

				// Records the rectangle that Home_Resize compares against.
				LaidOut = this.ClientRectangle;
			}
			catch (Exception error)
			{
				Device.Logger.Log("Home.LayoutUI", error);
			}
		}

		public void UpdateUISafe()
		{
			// Marshals UpdateUI onto the form's thread for callers on other threads.
			this.Invoke(new System.EventHandler(UpdateUICaller));
		}

		private void UpdateUICaller(object sender, System.EventArgs e) { UpdateUI(); }

		/// <summary>
		/// Refreshes sync messaging, any pending server message or avatar, the edit box text, and
		/// which of the photo strip or no-media label is visible.
		/// </summary>
		private void UpdateUI()
		{
			try
			{
				if (this.SuspendLayout) return;

				UpdateSyncMessaging(null, null);

				if (MessageFromServer != null && MessageFromServer != "")
				{
					this.UserStatusSystemControl.Text = MessageFromServer;
					this.UserStatusSystemControl.ForeColor = Color.Black;
					this.UserStatusSystemControl.Invalidate();
					MessageFromServer = "";
				}

				if (this.AvatarImage != null)
				{
					SetAvatar(this.AvatarImage);
					this.AvatarImage = null;
				}

				// The edit box is reset from the shown label on every update, so unsaved editing
				// text is replaced.
				this.UserStatusEditControl.Text = this.UserStatusSystemControl.Text;
				this.MediaPictureStrip.Visible = Client.MediaViewEnabled;
				this.NoMediaLabel.Visible = !Client.MediaViewEnabled;
			}
			catch (System.Exception error)
			{
				Device.Logger.Log("Home.UpdateUI", error);
			}
		}

		/// <summary>
		/// Maps SyncForm's status to the bar's message and action text and to whether the sync
		/// details and options menus are enabled; unlisted statuses count as connection problems.
		/// </summary>
		private void UpdateSyncMessaging(Object sender, EventArgs e)
		{
			try
			{
				lock(locker)
				{
					string sync_message = "";

					switch (SyncForm.SyncStatus)
					{
						case SyncStatus.Authenticating:
							sync_message = "Signing in";
							this.SyncDetailsMenu.Enabled = false;
							this.SyncControl.ActionText = "Stop Sync";
							this.OptionsMenu.Enabled = false;
							break;
						case SyncStatus.AuthenticationFailed:
							sync_message = "Bad sign in";
							this.SyncDetailsMenu.Enabled = true;
							this.SyncControl.ActionText = "Sign In";
							this.OptionsMenu.Enabled = true;
							break;
						case SyncStatus.Synced:
							if (Device.Command.Connected())
								sync_message = "Connected and in sync";
							else
								sync_message = "in sync";
							this.SyncDetailsMenu.Enabled = true;
							this.SyncControl.ActionText = "Sync Now";
							this.OptionsMenu.Enabled = true;
							break;
						case SyncStatus.Syncing:
							sync_message = "Syncing";
							this.SyncDetailsMenu.Enabled = true;
							this.SyncControl.ActionText = "Stop Sync";
							this.OptionsMenu.Enabled = false;
							break;
						case SyncStatus.NotSynced:
							if (Device.Configuration.DataTransfer == Device.Configuration.DataTransferSetting.Manual)
								sync_message = "Manual sync";
							else
								sync_message = "Not in sync";
							this.SyncDetailsMenu.Enabled = true;
							this.SyncControl.ActionText = "Sync Now";
							this.OptionsMenu.Enabled = true;
							break;
						case SyncStatus.Stopping:
							sync_message = "Stopping Sync";
							this.SyncDetailsMenu.Enabled = false;
							this.SyncControl.ActionText = "Stopping...";
							this.OptionsMenu.Enabled = false;
							break;
						case SyncStatus.Unknown:
							sync_message = "Configuring";
							this.SyncDetailsMenu.Enabled = false;
							this.SyncControl.ActionText = "Sync Now";
							this.OptionsMenu.Enabled = false;
							break;
						default:
							sync_message = "Connection problems";
							this.SyncDetailsMenu.Enabled = true;
							this.SyncControl.ActionText = "Connect";
							this.OptionsMenu.Enabled = true;
							break;
					}

					if (SyncForm.SyncMessage != null && SyncForm.SyncMessage != "")
						sync_message = sync_message + ": " + SyncForm.SyncMessage;

					// Repaints and updates menus only when the text or percentage changed; the
					// percentage is shown only while syncing and is 0 otherwise.
					if (sync_message != SyncControl.Text || this.SyncControl.Percentage != SyncForm.SyncPercentage)
					{
						if (SyncForm.SyncStatus == SyncStatus.Syncing)
							this.SyncControl.Percentage = SyncForm.SyncPercentage;
						else
							this.SyncControl.Percentage = 0;
						this.SyncControl.Text = sync_message;
						// SyncDetailsSelected switches on ActionText, so these strings must match
						// its case labels exactly.
						this.SyncDetailsMenu.Text = this.SyncControl.ActionText;
						this.SyncControl.Invalidate();
						UpdateMenus();
					}
				}
			}
			catch {}
		}

		private void SetBackgroundImage()
		{
			try
			{
				// Kept while its width equals the form width, so a layout at the same width does
				// not reload it.
				if (this.BackgroundImage != null && this.BackgroundImage.Width == this.Width)
					return;

				if (this.BackgroundImage != null) this.BackgroundImage.Dispose();
				this.BackgroundImage = null;

				string background = "Prilevio.background.jpg";
				// Portrait and landscape use different embedded images.
				if (this.Landscape)
					background = "Prilevio.background-land.jpg";
				this.BackgroundImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream(background));

				if (Client.Hires)
				{
					// On hi-res the image is scaled to the form width; a 240-wide image on a
					// 480-wide form scales by 2.
					float factor = (float)this.Width / (float)this.BackgroundImage.Width;
					Bitmap newSize = (Bitmap)Helper.ResizeImage(this.BackgroundImage, factor);
					this.BackgroundImage.Dispose();
					this.BackgroundImage = newSize;
				}

				// Every listed control gets the same Bitmap instance.
				this.UserStatusControl.BackgroundImage = this.BackgroundImage;
				this.AvatarControl.BackgroundImage = this.BackgroundImage;
				this.UsernameControl.BackgroundImage = this.BackgroundImage;
				this.DashcastPictureStrip.BackgroundImage = this.BackgroundImage;
				this.MediaPictureStrip.BackgroundImage = this.BackgroundImage;
				this.DashcastLabel.BackgroundImage = this.BackgroundImage;
				this.MediaLabel.BackgroundImage = this.BackgroundImage;
				this.SyncControl.BackgroundImage = this.BackgroundImage;
				this.NoMediaLabel.BackgroundImage = this.BackgroundImage;
			}
			catch {}
		}

		private void RemoteMediaUpdatedEvent_changed(Object sender, Device.StateChangeEventArgs args)
		{
			try
			{
				Hashtable update = (Hashtable)args.newValue;
				// Applies the update on a pool thread; the immediate redraw is skipped while a
				// sync is running.
				ThreadPool.QueueUserWorkItem(this.MediaPictureStrip.Images.UpdateThreadStub, update);

				if (!Device.State.syncing)
					this.MediaPictureStrip.Invoke(new EventHandler(this.MediaPictureStrip.InvalidateInvoke));
			}
			catch {}
		}

		private void ShowMediaView()
		{
			// One viewer form is shared by both strips; only its Items change between them.
			if (MediaForm == null)
				MediaForm = new DocumentViewForm();
			MediaForm.Items = MediaPictureStrip.Images;
			SetMainForm(MediaForm);
		}

		private void ShowDashcastView()
		{
			if (MediaForm == null)
				MediaForm = new DocumentViewForm();
			MediaForm.Items = DashcastPictureStrip.Images;
			SetMainForm(MediaForm);
		}
		
		private void MediaPictureStrip_Click(object sender, System.EventArgs e)
		{
			// An empty strip does not open the viewer.
			if (MediaPictureStrip.Images.Count > 0)
			{
				KeepFocusOnFirst = false;
				ShowMediaView();
				MediaForm.Zoom(MediaPictureStrip.SubFocus);
			}
		}

		private void DashcastPictureStrip_Click(object sender, System.EventArgs e)
		{
			if (DashcastPictureStrip.Images.Count > 0)
			{
				ShowDashcastView();
				MediaForm.Zoom(DashcastPictureStrip.SubFocus);
			}
		}

		/// <summary>
		/// Panels subscribes this before the first sign-in, so photos of a sync that ends before
		/// Home exists wait in the queue too.
		/// </summary>
		internal static void MediaCreatedEvent_changed(Object sender, Device.StateChangeEventArgs args)
		{
			Device.Logger.Log("[UI] Home.MediaCreatedEvent");
			// Copies the event's table so later changes to the event value do not reach the queued
			// entry.
			Hashtable media = (Hashtable)((Hashtable)args.newValue).Clone();
			// The queue count is read before taking the lock. Once StartUserMedia has read the strip's
			// list, a new pump is started when the queue was empty or no pump is running, so at most
			// one extra pump is usually started.
			bool empty_queue = NewMediaItems.Count == 0;
			lock(NewMediaItems) {
				NewMediaItems.Enqueue(media);
			}
			// Reads the static form reference once so the checks and the queued call use the same
			// form.
			Home home = HomeForm;
			if (home != null && home.UserMediaRead && (NewMediaItems.Count <= 0 || empty_queue || !home.NewMediaPumping))
				ThreadPool.QueueUserWorkItem(new WaitCallback(home.AddNewMedia));
		}

		/// <summary>
		/// Drains the photo queue on whatever thread calls it: an existing unique-id is updated in
		/// place, a new one is added to the strip, and focus is adjusted so the highlighted photo
		/// stays put. It stops early when the application is exiting.
		/// </summary>
		private void AddNewMedia(object sender)
		{
			NewMediaPumping = true;
			try
			{
				while (NewMediaItems.Count > 0 && !Client.ExitApplication)
				{
					Hashtable media = null;
					lock(NewMediaItems) {
						// Another pump may have taken the last item since the count was read.
						if (NewMediaItems.Count > 0)
							media = (Hashtable)NewMediaItems.Dequeue();
					}
					if (media != null)
					{
						// Assumes every queued table has a unique-id entry; without one, the
						// exception ends the pump, leaving the rest queued.
						if (this.MediaPictureStrip.Images[media["unique-id"].ToString()] != null)
							this.MediaPictureStrip.Images.Update(media);
						else
						{
							MediaItem item = new MediaItem();
							item.Properties = media;
							int position = this.MediaPictureStrip.AddImage(item);
							// If the photo was placed while the strip is not zoomed, focus is kept
							// on the same photo.
							if (position != -1 && !this.MediaPictureStrip.Images.Zoomed)
							{
								if (this.MediaPictureStrip.SubFocus == 0)
									this.MediaPictureStrip.Images.Recenter = true;
								else if (position <= this.MediaPictureStrip.SubFocus)
								{
									this.MediaPictureStrip.StartIndex++;
									this.MediaPictureStrip.SetSubFocusSafe(this.MediaPictureStrip.SubFocus + 1);
									this.MediaPictureStrip.Images.Recenter = true;
								}
								else
								{
									this.MediaPictureStrip.SetSubFocusSafe(this.MediaPictureStrip.SubFocus);
									this.MediaPictureStrip.Images.Recenter = true;
								}
							}
							else // inserted
							{
								Device.Logger.Log("[UI] Home.AddNewMedia inserted");
								ThreadPool.QueueUserWorkItem(this.MediaPictureStrip.Images.UpdateThreadStub, media);
								this.MediaPictureStrip.Images.Recenter = true;
							}
						}
					}
				}
				// Cleared in both the normal and the exception path so MediaCreatedEvent_changed
				// can start a new pump.
				NewMediaPumping = false;
			}
			catch {}
			finally { NewMediaPumping = false; }
		}

		/// <summary>
		/// Runs on the UI thread through DisplayAlert's Invoke and drains the dashcast queue into
		/// the dashcast strip.
		/// </summary>
		private void AddNewDashcasts(Object sender, System.EventArgs args)
		{
			try
			{
				while (NewDashcasts.Count > 0)
				{
					MediaItem media = null;
					lock(this.NewDashcasts) {
						media = (MediaItem)NewDashcasts.Dequeue();
					}
					// A dashcast without a url is skipped; the ones queued after it are still added.
					if (media != null && media.Properties["url"] != null)
					{
						media.Changed += new MediaItemChangedEventHandler(Dashcast_Changed);
						// The url's hash code serves as the unique id, so the same url gives the
						// same id.
						media.Properties["unique-id"] = media.Properties["url"].ToString().GetHashCode();
						media.Properties["dashcast"] = "true";
						DashcastPictureStrip.AddImage(media);
					}
				}
			}
			catch {}
		}

		private void media_Changed(Object sender, MediaItemChangedEventArgs e)
		{
			this.MediaPictureStrip.Invalidate();
		}

		private void Dashcast_Changed(Object sender, MediaItemChangedEventArgs e)
		{
			this.DashcastPictureStrip.Invalidate();
		}

		private void AvatarControl_Click(object sender, System.EventArgs e)
		{
		}

		private void UserStatusControl_Click(object sender, System.EventArgs e)
		{
			UserStatusSelected();
		}

		private void StatusControl_Click(object sender, System.EventArgs e)
		{
			SyncDetailsSelected();
		}

		#endregion

		#region Event Handling

		private void SyncForm_SyncStatusChanged(Object sender, SyncEventArgs args)
		{
			// Sync status events are marshaled onto the form's thread before the controls are
			// touched.
			this.Invoke(new EventHandler(UpdateSyncMessaging));
		}
		#endregion

		#region Custom Properties

		public bool Landscape
		{
			get
			{
				// A square client area counts as portrait.
				return (ClientSize.Height < ClientSize.Width);
			}
		}

		private IntPtr Hwnd
		{
			get
			{
				// Captures the mouse briefly so GetCapture returns this form's window handle; the
				// first non-zero result is cached.
				if (_hwnd == System.IntPtr.Zero)
				{
					this.Capture = true;
					_hwnd = Helper.GetCapture();
					this.Capture = false;
				}

				return _hwnd;
			}
		}
		#endregion

		#region Custom Event Handlers

		private void Home_Load(object sender, System.EventArgs e)
		{
			if (Client.LaunchInBackground)
				HidePrilevio();

			// Registers the form so PreFilterMessage sees key messages before the controls do.
			OpenNETCF.Windows.Forms.ApplicationEx.AddMessageFilter(this);

			InitializeUI();
			FocusControl(0);
			// LayoutUI and UpdateUI return at once while SuspendLayout is true.
			LayoutUI();
			UpdateUI();
		}

		/// <summary>
		/// Runs the action shown on the sync bar, chosen by its ActionText; every branch returns,
		/// so the switch runs once.
		/// </summary>
		private void SyncDetailsSelected()
		{
			while(true)
				switch(this.SyncControl.ActionText)
				{
					case "Sync Now":		// sync button

						// Starting a sync also reloads the user's state on a pool thread.
						ThreadPool.QueueUserWorkItem(Helper.GetUserState, this);
						SyncForm.StartSync();
						return;

					case "Stop Sync":		// stop button

						SyncForm.StopSync();
						return;

					case "Sign In":		// sign in button

						// Signs in again only if new credentials were obtained.
						if (Client.GetCredentials())
							Client.Authenticate(true);
						return;

					case "Connect":		// network button

						Client.Authenticate(true);
						return;

					default:
						return;
				}
		}

		/// <summary>
		/// Shows the status-edit menu bar while the edit box is enabled, otherwise the main bar
		/// with the left soft key labeled by the focused control's action.
		/// </summary>
		private void UpdateMenus()
		{
			if (this.SuspendLayout) return;

			this.SuspendLayout = true;
			if (this.UserStatusEditControl.Enabled)
				this.Menu = MainMenuForStatus;
			else
			{
				this.Menu = this.mainMenu1;
				if (this.miLeft.Text != ((EnhancedControl)this.HasFocus).ActionText)
					this.miLeft.Text = ((EnhancedControl)this.HasFocus).ActionText;
			}
			this.SuspendLayout = false;
		}

		/// <summary>
		/// Toggles editing of the status message; nothing happens without a connection. Leaving
		/// edit mode posts the new text when it changed.
		/// </summary>
		private void UserStatusSelected()
		{
			if (!Device.Command.Connected()) return;
			FocusControl(1);

			if (this.UserStatusEditControl.Enabled)
			{
				this.UserStatusEditControl.Enabled = false;
				this.UserStatusEditControl.Visible = false;

				this.UserStatusSystemControl.Visible = true;
				this.UserStatusControl.Visible = true;
				this.UserStatusControl.Focus();
				this.UserStatusControl.Invalidate();

				// An unchanged text is not posted.
				if (this.UserStatusSystemControl.Text != this.UserStatusEditControl.Text)
				{
					this.UserStatusSystemControl.Text = this.UserStatusEditControl.Text;
					this.UserStatusSystemControl.ForeColor = Color.Black;

					Hashtable data = new Hashtable();
					data["body"] = this.UserStatusEditControl.Text;
					// The new status is sent as a "post"/"create" action with the text as its
					// body.
					Hashtable commands = Device.Action.BuildAction("post", "create", data);
					Device.Action.ActionEventArgs e = new Device.Action.ActionEventArgs( commands );
					Device.Action.Submit(null, e);
				}

				UpdateMenus();
				UpdateUI();
			}
			else
			{
				// The default prompt is cleared instead of being offered for editing.
				if (this.UserStatusSystemControl.Text == DefaultUserStatusText)
					this.UserStatusEditControl.Text = "";
				this.UserStatusEditControl.SelectAll();
				this.UserStatusEditControl.Enabled = true;
				this.UserStatusEditControl.Visible = true;
				this.UserStatusEditControl.Focus();
				this.UserStatusControl.Visible = false;
				this.UserStatusSystemControl.Visible = false;

				UpdateMenus();
			}
		}

		private void AboutMenu_Click(object sender, System.EventArgs e)
		{
			try
			{
				About about = new About();
				about.ShowDialog();
				about.Dispose();
				UpdateUI();
			}
			catch (System.Exception) {}
		}

		private void SettingsMenu_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Read before the dialog so a manual-to-automatic change can be detected after it
				// closes.
				Device.Configuration.DataTransferSetting before = Device.Configuration.DataTransfer;
				SettingsMainForm form = new SettingsMainForm();
				// Switching from manual to automatic transfer marks state as not reconciled and
				// raises the event even when it already was, so a full reconcile starts now.
				if (form.ShowDialog() == DialogResult.OK && Device.Configuration.DataTransfer == Device.Configuration.DataTransferSetting.Automatic && before == Device.Configuration.DataTransferSetting.Manual)
				{
					Device.State.reconciled = false;
					Device.State.ReconciledEvent.Trigger();
				}
				form.Dispose();
				UpdateUI();
			}
			catch (System.Exception) {}
		}

		private void Leave(object sender, System.EventArgs e)
		{
			// Goes back to the sync panel form.
			SetMainForm(Home.SyncForm);
		}

		private void Home_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// With automatic transfer on, closing is refused unless the application itself asked
			// to exit.
			if (!Client.ExitApplication && Device.Configuration.DataTransfer == Device.Configuration.DataTransferSetting.Automatic)
			{
				Device.Logger.Log("Client.Panels_Closing blocking application exit - not user initiated.");
				e.Cancel = true;
				return;
			}

			Device.Logger.Log("Client.Panels.Closing");
			try
			{
				// Releases both strips' image lists, exits the client and unregisters the key
				// filter.
				this.MediaPictureStrip.Images.Dispose();
				this.DashcastPictureStrip.Images.Dispose();
				Client.Exit();
				BackgroundImage.Dispose();
				OpenNETCF.Windows.Forms.ApplicationEx.RemoveMessageFilter(this);
			}
			catch {}
		}

		private bool IsTopMost()
		{
			try
			{
				// Finds this form's top-level window by class name and caption and compares it
				// with the active window; any failure counts as not topmost.
				IntPtr hWin = Win32Window.FindWindow("#NETCF_AGL_BASE_", this.Text);
				IntPtr hActive = Win32Window.GetActiveWindow();
				return hWin == hActive;
			}
			catch (System.Exception){}
			return false;
		}

		private void MakeTopMost()
		{
			try
			{
				// Brings the window forward when found, then makes Home the main form either way.
				IntPtr hWin = Win32Window.FindWindow("#NETCF_AGL_BASE_", this.Text);
				if (hWin != System.IntPtr.Zero)
					Win32Window.SetForegroundWindow(hWin);
				SetMainForm(this);
			}
			catch (System.Exception){}
		}
		
		/// <summary>
		/// Reads the alert properties from the state module and downloads the page at their url;
		/// the result is handled by DisplayAlert on a pool thread.
		/// </summary>
		public void NewAlert(Object sender, System.EventArgs e)
		{
			try
			{
				Device.Alert alert = (Device.Alert)Device.State.GetModuleObject("alert");
				Hashtable properties = (Hashtable)alert.get(null);
				Device.Communications.Download dashcast_downloader = new Device.Communications.Download(properties["url"].ToString(), new Hashtable());
				dashcast_downloader.DownloadCompleted += new Device.Communications.DownloadEventHandler(DashcastDownloader_DownloadCompleted);
				Device.Communications.DownloadManager.Add(dashcast_downloader);
			}
			catch (System.Exception){}
		}

		private void DashcastDownloader_DownloadCompleted(Object sender, Device.Communications.DownloadEventArgs e)
		{
			ThreadPool.QueueUserWorkItem(DisplayAlert, e.item);
		}

		/// <summary>
		/// Builds a dashcast from downloaded text in one of two formats and stamps it with the
		/// current epoch seconds. If neither format yields a url, AddNewDashcasts skips the item.
		/// </summary>
		private Hashtable ParseDashcast(string content)
		{
			Hashtable dashcast = new Hashtable();
			int index;

			// The last "src=" is used when there is more than one.
			index = content.LastIndexOf("src=");
			if (index == -1)
			{
				// Without a src attribute, the url is a fixed prefix plus the text between the
				// first "(" and the first ")".
				int start = content.IndexOf('(') + 1;
				int end = content.IndexOf(')');
				dashcast["url"] = "http://photos.example" + content.Substring(start, end - start);
			}
			else
			{
				// Skips past src=" so that src="a.jpg" yields a.jpg.
				index += 5;
				int end = content.IndexOf('"', index);
				string src = content.Substring(index, end - index);

				int title_end = content.IndexOf("</h2>");
				if (title_end != -1)
				{
					// The title is the text between the last '>' before the first "</h2>" and that
					// tag; with no "</h2>", neither url nor title is set.
					int title_start = content.LastIndexOf('>', title_end) + 1;
					string title = "New photo from " + content.Substring(title_start, title_end - title_start);

					dashcast["url"] = src;
					dashcast["title"] = title;
				}
			}
			dashcast["seconds"] = Device.Utility.Epoch(DateTime.Now);
			return dashcast;
		}

		/// <summary>
		/// Runs on a pool thread: reads the downloaded page as UTF-8, parses it into a dashcast
		/// item, queues it, and has AddNewDashcasts add it on the UI thread.
		/// </summary>
		public void DisplayAlert(Object parameter)
		{
			try
			{
				Hashtable values = (Hashtable)parameter;
				MemoryStream memory_stream = (MemoryStream)values["memory-stream"];
				// The stream is taken out of the item's table before it is closed.
				values.Remove("memory-stream");

				StreamReader stream_reader = new StreamReader(memory_stream, System.Text.Encoding.UTF8);
				StringBuilder builder = new StringBuilder( stream_reader.ReadToEnd() );
				memory_stream.Close();
				stream_reader.Close();

				MediaItem item = new MediaItem();
				item.Properties = ParseDashcast(builder.ToString());
				lock(this.NewDashcasts) {
					this.NewDashcasts.Enqueue(item);
				}
				this.Invoke(new EventHandler(AddNewDashcasts));
			}
			catch (System.Exception e)
			{
				Device.Logger.Log("Dashcast", e);
			}
		}

		#endregion

		#region GUI Event Handlers

		protected override void OnPaint(PaintEventArgs e)
		{
			// Nothing is painted during a background launch.
			if (Client.LaunchInBackground)
				return;

			if (ShowingSplash)
			{
				if (SplashImage != null)
				{
					if (e == null)
					{
						Graphics g = CreateGraphics();
						g.ResetClip();
						g.DrawImage(SplashImage, 0, 0);
						g.Dispose();
					}
					else
						e.Graphics.DrawImage(SplashImage, (this.Width - SplashImage.Width) / 2, (this.Height - SplashImage.Height) / 2);
				}
			}
			else
				base.OnPaint(e);
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			if (!this.Visible || Client.LaunchInBackground) return;

			try
			{
				if (ShowingSplash)
				{
					// The splash sits on a light gray fill.
					SolidBrush backBrush = new SolidBrush(Color.FromArgb(236,236,236));
					e.Graphics.FillRectangle(backBrush, 0, 0, this.Width, this.Height);
					backBrush.Dispose();
				}
				else if (this.BackgroundImage == null)
					base.OnPaintBackground(e);
				else
					e.Graphics.DrawImage(this.BackgroundImage, -this.BackgroundImage.Width + this.Width, 0);
			}
			catch (System.Exception) {}
		}
		#endregion

		#region New Navigation

		/// <summary>
		/// While the status is being edited, focus stays in the edit box at index 1; otherwise
		/// moves up one index and stops at 0.
		/// </summary>
		private void NavUp(Object sender, EventArgs e)
		{
			if (this.UserStatusEditControl.Enabled)
			{
				ControlIndexCurrent = 1;
				this.UserStatusEditControl.Focus();
			}
			else if (ControlIndexCurrent > 0)
			{
				ControlIndexCurrent -= 1;
				FocusControl(ControlIndexCurrent);
			}
			else
				ControlIndexCurrent = 0;
		}

		/// <summary>
		/// Like NavUp, but moves down and stops at ControlIndexMax.
		/// </summary>
		private void NavDown(Object sender, EventArgs e)
		{
			if (this.UserStatusEditControl.Enabled)
			{
				ControlIndexCurrent = 1;
				this.UserStatusEditControl.Focus();
			}
			else if (ControlIndexCurrent < ControlIndexMax)
			{
				ControlIndexCurrent += 1;
				FocusControl(ControlIndexCurrent);
			}
			else
				ControlIndexCurrent = ControlIndexMax;
		}

		private void NavLeft(Object sender, EventArgs e)
		{
			// The step grows by one for every 1600 ms the key has been held, up to 8: held for
			// 4000 ms it is 1 + 2 = 3.
			int sub_focus_increment = 1 + ((OpenNETCF.EnvironmentEx.TickCount - KeyRepeatTick) / 1600);
			sub_focus_increment = Math.Min(sub_focus_increment, 8);

			if (DashcastPictureStrip == this.HasFocus)
			{
				// The dashcast strip moves one photo at a time whatever the step size.
				if (DashcastPictureStrip.SubFocus > 0)
					DashcastPictureStrip.SubFocus -= 1;
				else			// EDGE REACHED
					Device.Utility.VibrateShort();
			}
			else if (MediaPictureStrip == this.HasFocus)
			{
				KeepFocusOnFirst = false;
				if (MediaPictureStrip.SubFocus > 0)
					MediaPictureStrip.SubFocus -= sub_focus_increment;
				// Stepping past the first photo clamps to 0 and vibrates: focus 2 with a step of 3
				// gives -1, then 0.
				if (MediaPictureStrip.SubFocus < 0)
				{
					MediaPictureStrip.SubFocus = 0;
					MediaPictureStrip.Images.Recenter = true;
					Device.Utility.VibrateShort();			// EDGE REACHED
				}
			}
		}

		private void NavRight(Object sender, EventArgs e)
		{
			int sub_focus_increment = 1 + ((OpenNETCF.EnvironmentEx.TickCount - KeyRepeatTick) / 1600);
			sub_focus_increment = Math.Min(sub_focus_increment, 8);

			if (this.HasFocus == DashcastPictureStrip)
			{
				// The move happens only if the target index exists; otherwise focus stays and the
				// device vibrates.
				if (DashcastPictureStrip.SubFocus + sub_focus_increment < DashcastPictureStrip.Images.Count)		// ARRAY
					DashcastPictureStrip.SubFocus += sub_focus_increment;
				else														// EDGE REACHED
					Device.Utility.VibrateShort();
			}
			else if (this.HasFocus == MediaPictureStrip)
			{
				KeepFocusOnFirst = false;
				if (MediaPictureStrip.SubFocus + sub_focus_increment < MediaPictureStrip.Images.Count)		// ARRAY
					MediaPictureStrip.SubFocus += sub_focus_increment;
				else
				{
					// Stepping past the end lands on the last photo: with 10 photos, focus 7 and a
					// step of 3 gives 9.
					MediaPictureStrip.SubFocus = Math.Max(0, MediaPictureStrip.Images.Count - 1);
					Device.Utility.VibrateShort();			// EDGE REACHED
				}
			}
		}

		private void NavCenter(Object sender, EventArgs e)
		{
			try
			{
				// The sync bar is skipped here.
				if (this.HasFocus != this.SyncControl)
					((EnhancedControl)this.HasFocus).OnClick(null);
			}
			catch {}
		}

		/// <summary>
		/// Gives navigation focus to the control for the given index and records the index. Index 2
		/// is the photo strip or, when media is off, the no-media label; index 3 is the dashcast
		/// strip only when dashcasts are enabled; other values keep the previous control.
		/// </summary>
		public void FocusControl(int index)
		{
			Control previous = this.HasFocus;
			switch (index)
			{
				case 0:
					this.HasFocus = this.SyncControl;
					break;
				case 1:
					this.HasFocus = this.UserStatusControl;
					break;
				case 2:
					if (Client.MediaViewEnabled)
					{
						this.HasFocus = this.MediaPictureStrip;
						// Moving between the strips carries over the visual sub-focus so the
						// highlight stays in the same column.
						if (previous == this.DashcastPictureStrip)
							this.MediaPictureStrip.VisualSubFocus = this.DashcastPictureStrip.VisualSubFocus;
						// In low-res landscape both strips share one slot, so the focused one is
						// shown and the other hidden.
						if (this.Landscape && !Client.Hires && !this.SuspendLayout)
						{
							this.MediaPictureStrip.Show();
							this.MediaLabel.Show();
							this.DashcastPictureStrip.Hide();
							this.DashcastLabel.Hide();
						}
					}
					else
						this.HasFocus = this.NoMediaLabel;
					break;
				case 3:
					if (Dashcasts)
					{
						this.HasFocus = this.DashcastPictureStrip;
						if (previous == this.MediaPictureStrip)
							this.DashcastPictureStrip.VisualSubFocus = this.MediaPictureStrip.VisualSubFocus;
						if (this.Landscape && !Client.Hires && !this.SuspendLayout)
						{
							this.DashcastPictureStrip.Show();
							this.DashcastLabel.Show();
							this.MediaPictureStrip.Hide();
							this.MediaLabel.Hide();
						}
					}
					break;
			}
			this.HasFocus.Focus();
			// Repaints the old control so it drops its focus highlight.
			if (previous != null)
				previous.Invalidate();
			this.HasFocus.Refresh();
			this.ControlIndexCurrent = index;

			if (this.miLeft.Text != ((EnhancedControl)this.HasFocus).ActionText)
				this.miLeft.Text = ((EnhancedControl)this.HasFocus).ActionText;
		}

		#endregion

		#region Message Filter

		/// <summary>
		/// Returning true keeps the message from the controls. Up and Down are always kept back,
		/// Left and Right only when a strip has focus, and Enter always.
		/// </summary>
		public bool PreFilterMessage(ref Microsoft.WindowsCE.Forms.Message m)
		{
			try
			{
				bool filtered = false;
				// Hotkey 2 or an Escape key-up within 1000 ms of Home becoming the main form is
				// swallowed.
				if (m.Msg == CotulaKeys.WM_HOTKEY && m.WParam.ToInt32() == 0x2 || m.Msg == WM_KEYUP && m.WParam.ToInt32() == (int)Keys.Escape)
					if (OpenNETCF.EnvironmentEx.TickCount - FormActivationTime < 1000)
						return true;

				if (this.Visible)
				{
					// Releasing any key ends the hold that speeds up left/right steps.
					if (m.Msg == WM_KEYUP)
						this.KeyRepeatTick = 0;

					if (m.Msg == WM_KEYDOWN)
					{
						Keys keyCode = (Keys)m.WParam.ToInt32();
						switch (keyCode)
						{
							case Keys.Enter:				// SELECT (center directional tap)
								this.Invoke(new EventHandler(NavCenter));
								break;
							case Keys.Up:					// UP
								filtered = true;
								// While editing, Up and Down are swallowed without moving focus.
								if (!this.UserStatusEditControl.Enabled)
								Invoke(new EventHandler(NavUp));
								break;
							case Keys.Down:					// DOWN
								filtered = true;
								if (!this.UserStatusEditControl.Enabled)
								Invoke(new EventHandler(NavDown));
								break;
							case Keys.Left:					// LEFT
								if (this.HasFocus == DashcastPictureStrip || this.HasFocus == MediaPictureStrip)
								{
									// The first key-down of a hold records its start; repeats keep
									// the same start, so steps grow.
									if (this.KeyRepeatTick == 0)
										this.KeyRepeatTick = OpenNETCF.EnvironmentEx.TickCount;
									Invoke(new EventHandler(NavLeft));
									filtered = true;
								}
								break;
							case Keys.Right:				// RIGHT
								if (this.HasFocus == DashcastPictureStrip || this.HasFocus == MediaPictureStrip)
								{
									if (this.KeyRepeatTick == 0)
										this.KeyRepeatTick = OpenNETCF.EnvironmentEx.TickCount;
									Invoke(new EventHandler(NavRight));
									filtered = true;
								}
								break;
						}
						int keypress = m.WParam.ToInt32();
						if (keypress == (int)Keys.Enter)				// SELECT (keyboard: enter only)
							return true;
					}
				}

				return filtered;	// continue processing
			}
			catch (System.Exception) {}
			return false;		// continue processing
		}

		#endregion

	}

}
