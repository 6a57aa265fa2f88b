using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Prilevio
{
	partial class Home
	{
		void InitializeComponent()
		{
			this.mainMenu1 = new MainMenu();
			this.miLeft = new MenuItem();
			this.miRight = new MenuItem();
			this.SyncDetailsMenu = new MenuItem();
			this.ChangeStatusMenu = new MenuItem();
			this.ViewPhotosMenu = new MenuItem();
			this.PrivacyModeMenu = new MenuItem();
			this.OptionsMenu = new MenuItem();
			this.AboutMenu = new MenuItem();
			this.ExitMenu = new MenuItem();
			this.MainMenuForStatus = new MainMenu();
			this.SaveMenu = new MenuItem();
			this.CancelMenu = new MenuItem();
			this.SyncControl = new EnhancedSyncStatus();
			this.AvatarControl = new EnhancedPictureBox();
			this.UsernameControl = new EnhancedLabel();
			this.UserStatusControl = new EnhancedLabel();
			this.UserStatusSystemControl = new Label();
			this.UserStatusEditControl = new TextBox();
			this.MediaLabel = new EnhancedLabel();
			this.MediaPictureStrip = new PictureStrip();
			this.NoMediaLabel = new EnhancedLabel();
			this.DashcastLabel = new EnhancedLabel();
			this.DashcastPictureStrip = new PictureStrip();
			this.SplashTimer = new Timer();
			this.Gesture = new MouseGestureFilter();
			this.mainMenu1.MenuItems.Add( this.miLeft );
			this.mainMenu1.MenuItems.Add( this.miRight );
			this.MainMenuForStatus.MenuItems.Add( this.SaveMenu );
			this.MainMenuForStatus.MenuItems.Add( this.CancelMenu );
			// 
			// miLeft
			// 
			this.miLeft.Text = "";
			this.miLeft.Click += new EventHandler( this.miLeft_Click );
			// 
			// miRight
			// 
			this.miRight.MenuItems.Add( this.SyncDetailsMenu );
			this.miRight.MenuItems.Add( this.ChangeStatusMenu );
			this.miRight.MenuItems.Add( this.ViewPhotosMenu );
			this.miRight.MenuItems.Add( this.PrivacyModeMenu );
			this.miRight.MenuItems.Add( this.OptionsMenu );
			this.miRight.MenuItems.Add( this.AboutMenu );
			this.miRight.MenuItems.Add( this.ExitMenu );
			this.miRight.Text = "Menu";
			this.miRight.Enabled = false;
			// 
			// SyncDetailsMenu
			// 
			this.SyncDetailsMenu.Text = "Sync Now";
			this.SyncDetailsMenu.Click += new EventHandler( this.SyncDetailsMenu_Click );
			// 
			// ChangeStatusMenu
			// 
			this.ChangeStatusMenu.Text = "Change Status";
			this.ChangeStatusMenu.Click += new EventHandler( this.UserStatusControl_Click );
			// 
			// ViewPhotosMenu
			// 
			this.ViewPhotosMenu.Text = "View Photos";
			this.ViewPhotosMenu.Click += new EventHandler( this.MediaPictureStrip_Click );
			// 
			// PrivacyModeMenu
			// 
			this.PrivacyModeMenu.Text = "Privacy Mode";
			this.PrivacyModeMenu.Click += new EventHandler( this.PrivacyModeMenu_Click );
			// 
			// OptionsMenu
			// 
			this.OptionsMenu.Text = "Options";
			this.OptionsMenu.Click += new EventHandler( this.SettingsMenu_Click );
			// 
			// AboutMenu
			// 
			this.AboutMenu.Text = "About";
			this.AboutMenu.Click += new EventHandler( this.AboutMenu_Click );
			// 
			// ExitMenu
			// 
			this.ExitMenu.Text = "Exit";
			this.ExitMenu.Click += new EventHandler( this.ExitMenu_Click );
			// 
			// SaveMenu
			// 
			this.SaveMenu.Text = "Save";
			this.SaveMenu.Click += new EventHandler( this.SaveMenu_Click );
			// 
			// CancelMenu
			// 
			this.CancelMenu.Text = "Cancel";
			this.CancelMenu.Click += new EventHandler( this.CancelMenu_Click );
			// 
			// SyncControl
			// 
			this.SyncControl.Font = new Font( "Tahoma", 7F, FontStyle.Bold );
			this.SyncControl.Location = new Point( 8, 4 );
			this.SyncControl.Size = new Size( 191, 22 );
			this.SyncControl.ActionText = "Sync Now";
			this.SyncControl.Click += new EventHandler( this.StatusControl_Click );
			// 
			// AvatarControl
			// 
			this.AvatarControl.Location = new Point( 10, 32 );
			this.AvatarControl.Size = new Size( 48, 48 );
			this.AvatarControl.ForeColor = Color.Gray;
			this.AvatarControl.Click += new EventHandler( this.AvatarControl_Click );
			// 
			// UsernameControl
			// 
			this.UsernameControl.Font = new Font( "Tahoma", 10F, FontStyle.Bold );
			this.UsernameControl.Location = new Point( 60, 31 );
			this.UsernameControl.Size = new Size( 178, 22 );
			this.UsernameControl.ShadowColor = Color.White;
			this.UsernameControl.Focusable = false;
			// 
			// UserStatusControl
			// 
			this.UserStatusControl.Location = new Point( 60, 54 );
			this.UserStatusControl.Size = new Size( 178, 39 );
			this.UserStatusControl.ActionText = "Change";
			this.UserStatusControl.Click += new EventHandler( this.UserStatusControl_Click );
			// 
			// UserStatusSystemControl
			// 
			this.UserStatusSystemControl.Font = new Font( "Tahoma", 8F, FontStyle.Regular );
			this.UserStatusSystemControl.Location = new Point( 63, 57 );
			this.UserStatusSystemControl.Size = new Size( 172, 33 );
			this.UserStatusSystemControl.BackColor = Color.White;
			this.UserStatusSystemControl.ForeColor = Color.Gray;
			this.UserStatusSystemControl.Text = DefaultUserStatusText;
			this.UserStatusSystemControl.Click += new EventHandler( this.UserStatusControl_Click );
			// 
			// UserStatusEditControl
			// 
			this.UserStatusEditControl.Font = new Font( "Tahoma", 8F, FontStyle.Regular );
			this.UserStatusEditControl.Location = new Point( 61, 54 );
			this.UserStatusEditControl.Size = new Size( 176, 39 );
			this.UserStatusEditControl.Multiline = true;
			this.UserStatusEditControl.Enabled = false;
			this.UserStatusEditControl.Visible = false;
			// 
			// MediaLabel
			// 
			this.MediaLabel.Font = new Font( "Tahoma", 9F, FontStyle.Bold );
			this.MediaLabel.Location = new Point( 4, 103 );
			this.MediaLabel.Size = new Size( 232, 20 );
			this.MediaLabel.ShadowColor = Color.White;
			this.MediaLabel.Focusable = false;
			this.MediaLabel.Text = "My Photos";
			// 
			// MediaPictureStrip
			// 
			this.MediaPictureStrip.Location = new Point( 4, 148 );
			this.MediaPictureStrip.Size = new Size( 232, 56 );
			this.MediaPictureStrip.ActionText = "View";
			this.MediaPictureStrip.Click += new EventHandler( this.MediaPictureStrip_Click );
			// 
			// NoMediaLabel
			// 
			this.NoMediaLabel.Font = new Font( "Tahoma", 9F, FontStyle.Regular );
			this.NoMediaLabel.Location = new Point( 4, 148 );
			this.NoMediaLabel.Size = new Size( 232, 56 );
			this.NoMediaLabel.TextAlign = ContentAlignment.MiddleCenter;
			this.NoMediaLabel.ActionText = "Turn On";
			this.NoMediaLabel.Text = "Photo syncing is off. Select to turn it on.";
			this.NoMediaLabel.Visible = false;
			this.NoMediaLabel.Click += new EventHandler( this.NoMediaLabel_Click );
			// 
			// DashcastLabel
			// 
			this.DashcastLabel.Font = new Font( "Tahoma", 9F, FontStyle.Bold );
			this.DashcastLabel.Location = new Point( 4, 216 );
			this.DashcastLabel.Size = new Size( 232, 20 );
			this.DashcastLabel.ShadowColor = Color.White;
			this.DashcastLabel.Focusable = false;
			this.DashcastLabel.Text = "Dashcasts";
			this.DashcastLabel.Visible = false;
			// 
			// DashcastPictureStrip
			// 
			this.DashcastPictureStrip.Location = new Point( 4, 238 );
			this.DashcastPictureStrip.Size = new Size( 232, 56 );
			this.DashcastPictureStrip.ActionText = "View";
			this.DashcastPictureStrip.Visible = false;
			this.DashcastPictureStrip.Click += new EventHandler( this.DashcastPictureStrip_Click );
			// 
			// SplashTimer
			// 
			this.SplashTimer.Interval = 1000;
			this.SplashTimer.Enabled = true;
			this.SplashTimer.Tick += new EventHandler( this.SplashTimer_Tick );
			// 
			// Home
			// 
			this.BackColor = Color.FromArgb( 236, 236, 236 );
			// Like a form on the device, Home fills the screen's working area.
			this.StartPosition = FormStartPosition.Manual;
			this.Bounds = Screen.PrimaryScreen.WorkingArea;
			this.Controls.Add( this.UserStatusSystemControl );
			this.Controls.Add( this.UserStatusEditControl );
			this.Controls.Add( this.UserStatusControl );
			this.Controls.Add( this.UsernameControl );
			this.Controls.Add( this.AvatarControl );
			this.Controls.Add( this.SyncControl );
			this.Controls.Add( this.MediaLabel );
			this.Controls.Add( this.MediaPictureStrip );
			this.Controls.Add( this.NoMediaLabel );
			this.Controls.Add( this.DashcastLabel );
			this.Controls.Add( this.DashcastPictureStrip );
			this.Menu = this.mainMenu1;
			this.Text = "Prilevio";
			this.Load += new EventHandler( this.Home_Load );
			this.Resize += new EventHandler( this.Home_Resize );
			this.Activated += new EventHandler( this.Home_Activated );
			this.Deactivate += new EventHandler( this.Home_Deactivate );
			this.GotFocus += new EventHandler( this.Home_GotFocus );
			this.Closing += new CancelEventHandler( this.Home_Closing );
		}

		/// <summary>
		/// Joins the form to the sync form and to device state once it loads, and sizes the photo
		/// strips and the thumbnails and full views made for them.
		/// </summary>
		private void InitializeUI()
		{
			SyncForm.SyncStatusChanged += new SyncEventHandler( this.SyncForm_SyncStatusChanged );
			AlvoVik.State.RemoteUserUpdated.changed += new AlvoVik.StateChangeEventHandler( this.RemoteUserUpdated_changed );
			AlvoVik.State.PushServerConnectedEvent.changed += ( s, a ) => this.BeginInvoke( new EventHandler( this.UpdateSyncMessaging ) );
			AlvoVik.State.RemoteMediaUpdatedEvent.changed += new AlvoVik.StateChangeEventHandler( this.RemoteMediaUpdatedEvent_changed );
			this.MediaPictureStrip.Images.ItemChanged += new MediaItemChangedEventHandler( this.media_Changed );
			this.Gesture.MouseGesture += new MouseGestureEventHandler( this.Gesture_MouseGesture );
			OpenNETCF.Windows.Forms.ApplicationEx.AddMessageFilter( this.Gesture );

			// Thumbnails fill the strip's 56 px height less its 4 px padding, doubled on hi-res;
			// the default image stands in while one is loading.
			Size thumb = Client.Hires ? new Size( 96, 96 ) : new Size( 48, 48 );
			Bitmap blank = new Bitmap( thumb.Width, thumb.Height );
			Graphics g = Graphics.FromImage( blank );
			g.Clear( Color.Gray );
			g.Dispose();
			this.MediaPictureStrip.ImageSize = thumb;
			this.MediaPictureStrip.DefaultImage = blank;
			this.DashcastPictureStrip.ImageSize = thumb;
			this.DashcastPictureStrip.DefaultImage = blank;
			MediaItem.ThumbnailSize = thumb;
			MediaItem.FullViewSize = Screen.PrimaryScreen.Bounds.Size;

			this.PrivacyModeMenu.Checked = AlvoVik.State.PrivacyMode;
			this.UsernameControl.Text = AlvoVik.State.login;
		}
	}
}
