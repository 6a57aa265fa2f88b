using System;
using System.Drawing;
using System.Windows.Forms;

namespace Prilevio
{
	partial class About
	{
		private MenuItem DoneMenu;
		private Label TitleLabel;
		private Label VersionLabel;
		private Label BodyLabel;
		private MainMenu mainMenu1;

		public About()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		void InitializeComponent()
		{
			this.mainMenu1 = new MainMenu();
			this.DoneMenu = new MenuItem();
			this.TitleLabel = new Label();
			this.VersionLabel = new Label();
			this.BodyLabel = new Label();
			this.mainMenu1.MenuItems.Add( this.DoneMenu );
			// 
			// DoneMenu
			// 
			this.DoneMenu.Text = "Done";
			this.DoneMenu.Click += new EventHandler( this.DoneMenu_Click );
			// 
			// TitleLabel
			// 
			this.TitleLabel.Font = new Font( "Segoe Condensed", 12F, FontStyle.Bold );
			this.TitleLabel.Location = new Point( 0, 0 );
			this.TitleLabel.Size = new Size( 240, 30 );
			this.TitleLabel.Text = "Prilevio";
			// 
			// VersionLabel
			// 
			this.VersionLabel.Font = new Font( "Segoe Condensed", 10F, FontStyle.Regular );
			this.VersionLabel.Location = new Point( 0, 30 );
			this.VersionLabel.Size = new Size( 240, 24 );
			// 
			// BodyLabel
			// 
			this.BodyLabel.Font = new Font( "Segoe Condensed", 10F, FontStyle.Regular );
			this.BodyLabel.Location = new Point( 0, 54 );
			this.BodyLabel.Size = new Size( 240, 120 );
			this.BodyLabel.Text = "Keeps the contacts, photos and videos, speed dials, ringtones, themes and bookmarks of this phone in sync with your account at Prilevio.com.";
			// 
			// About
			// 
			this.ClientSize = new Size( 240, 266 );
			this.Controls.Add( this.TitleLabel );
			this.Controls.Add( this.VersionLabel );
			this.Controls.Add( this.BodyLabel );
			this.Menu = this.mainMenu1;
			this.Text = "About Prilevio";
			this.Load += new EventHandler( this.About_Load );
			this.Resize += new EventHandler( this.About_Resize );
		}
	}
}
