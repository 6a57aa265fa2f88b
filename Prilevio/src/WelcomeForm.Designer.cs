using System;
using System.Drawing;
using System.Windows.Forms;

namespace Prilevio
{
	partial class WelcomeForm
	{
		private MenuItem ExitMenu;
		private MenuItem NextMenu;
		private Label BodyLabel1;
		private Label WelcomeLabel;
		private Label BodyLabel2;
		private Label BodyLabel3;
		private MainMenu mainMenu1;

		// This is a Windows Forms designer generated file. Do not change!
		public WelcomeForm()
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
			this.BodyLabel1 = new Label();
			this.WelcomeLabel = new Label();
			this.BodyLabel2 = new Label();
			this.BodyLabel3 = new Label();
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
			// BodyLabel1
			// 
			this.BodyLabel1.Font = new Font( "Segoe Condensed", 10F, FontStyle.Regular );
			this.BodyLabel1.Location = new Point( 0, 36 );
			this.BodyLabel1.Size = new Size( 240, 50 );
			this.BodyLabel1.Text = "- This takes longer than usual and you may need to charge your phone.";
			// 
			// WelcomeLabel
			// 
			this.WelcomeLabel.Font = new Font( "Segoe Condensed", 10F, FontStyle.Bold );
			this.WelcomeLabel.Location = new Point( 0, 0 );
			this.WelcomeLabel.Size = new Size( 207, 30 );
			this.WelcomeLabel.Text = "Syncing your phone for the first time.";
			this.WelcomeLabel.TextAlign = ContentAlignment.TopRight;
			// 
			// BodyLabel2
			// 
			this.BodyLabel2.Font = new Font( "Segoe Condensed", 10F, FontStyle.Regular );
			this.BodyLabel2.Location = new Point( 0, 86 );
			this.BodyLabel2.Size = new Size( 240, 43 );
			this.BodyLabel2.Text = "- An unlimited dataplan is recommended.";
			// 
			// BodyLabel3
			// 
			this.BodyLabel3.Font = new Font( "Segoe Condensed", 10F, FontStyle.Regular );
			this.BodyLabel3.Location = new Point( 0, 150 );
			this.BodyLabel3.Size = new Size( 240, 64 );
			this.BodyLabel3.Text = "";
			// 
			// WelcomeForm
			// 
			this.ClientSize = new Size( 240, 266 );
			this.Controls.Add( this.BodyLabel3 );
			this.Controls.Add( this.BodyLabel2 );
			this.Controls.Add( this.BodyLabel1 );
			this.Controls.Add( this.WelcomeLabel );
			this.Menu = this.mainMenu1;
			this.Text = "Prilevio";
			this.Load += new EventHandler( this.WelcomeForm_Load );
			this.Resize += new EventHandler( this.WelcomeForm_Resize );
		}
	}
}
