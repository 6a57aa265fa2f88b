using System;
using System.Drawing;
using System.Windows.Forms;

namespace Prilevio
{
	partial class ResyncChooseForm
	{
		private MenuItem ExitMenu;
		private MenuItem NextMenu;
		private Label BodyLabel;
		private RadioButton DeviceRadio;
		private RadioButton ServerRadio;
		private MainMenu mainMenu1;

		public ResyncChooseForm()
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
			this.ExitMenu = new MenuItem();
			this.NextMenu = new MenuItem();
			this.BodyLabel = new Label();
			this.DeviceRadio = new RadioButton();
			this.ServerRadio = new RadioButton();
			this.mainMenu1.MenuItems.Add( this.ExitMenu );
			this.mainMenu1.MenuItems.Add( this.NextMenu );
			// 
			// ExitMenu
			// 
			this.ExitMenu.Text = "Exit";
			this.ExitMenu.Click += new EventHandler( this.ExitMenu_Click );
			// 
			// NextMenu
			// 
			this.NextMenu.Text = "Next";
			this.NextMenu.Click += new EventHandler( this.NextMenu_Click );
			// 
			// BodyLabel
			// 
			this.BodyLabel.Font = new Font( "Segoe Condensed", 10F, FontStyle.Regular );
			this.BodyLabel.Location = new Point( 0, 0 );
			this.BodyLabel.Size = new Size( 240, 80 );
			this.BodyLabel.Text = "Your phone and your Prilevio account both have contacts. Which contacts do you want to keep? The others are replaced.";
			// 
			// DeviceRadio
			// 
			this.DeviceRadio.Checked = true;
			this.DeviceRadio.Font = new Font( "Segoe Condensed", 10F, FontStyle.Regular );
			this.DeviceRadio.Location = new Point( 0, 80 );
			this.DeviceRadio.Size = new Size( 240, 40 );
			this.DeviceRadio.Text = "Keep the contacts on this phone";
			// 
			// ServerRadio
			// 
			this.ServerRadio.Font = new Font( "Segoe Condensed", 10F, FontStyle.Regular );
			this.ServerRadio.Location = new Point( 0, 120 );
			this.ServerRadio.Size = new Size( 240, 40 );
			this.ServerRadio.Text = "Keep the contacts of my Prilevio account";
			// 
			// ResyncChooseForm
			// 
			this.ClientSize = new Size( 240, 266 );
			this.Controls.Add( this.BodyLabel );
			this.Controls.Add( this.DeviceRadio );
			this.Controls.Add( this.ServerRadio );
			this.Menu = this.mainMenu1;
			this.Text = "Prilevio Resync";
			this.Load += new EventHandler( this.ResyncChooseForm_Load );
			this.Resize += new EventHandler( this.ResyncChooseForm_Resize );
		}
	}
}
