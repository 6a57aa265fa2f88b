using System;
using System.Drawing;
using System.Windows.Forms;

namespace Prilevio
{
	partial class SettingsMainForm
	{
		private MenuItem DoneMenu;
		private MenuItem MenuMenu;
		private MenuItem ItemsMenu;
		private MenuItem DevelopmentMenu;
		private Label DataTransferLabel;
		private RadioButton AutomaticRadio;
		private RadioButton ManualRadio;
		private MainMenu mainMenu1;

		public SettingsMainForm()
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
			this.MenuMenu = new MenuItem();
			this.ItemsMenu = new MenuItem();
			this.DevelopmentMenu = new MenuItem();
			this.DataTransferLabel = new Label();
			this.AutomaticRadio = new RadioButton();
			this.ManualRadio = new RadioButton();
			this.mainMenu1.MenuItems.Add( this.DoneMenu );
			this.mainMenu1.MenuItems.Add( this.MenuMenu );
			// 
			// DoneMenu
			// 
			this.DoneMenu.Text = "Done";
			this.DoneMenu.Click += new EventHandler( this.DoneMenu_Click );
			// 
			// MenuMenu
			// 
			this.MenuMenu.MenuItems.Add( this.ItemsMenu );
			this.MenuMenu.MenuItems.Add( this.DevelopmentMenu );
			this.MenuMenu.Text = "Menu";
			// 
			// ItemsMenu
			// 
			this.ItemsMenu.Text = "Items to Sync";
			this.ItemsMenu.Click += new EventHandler( this.ItemsMenu_Click );
			// 
			// DevelopmentMenu
			// 
			this.DevelopmentMenu.Text = "Development";
			this.DevelopmentMenu.Click += new EventHandler( this.DevelopmentMenu_Click );
			// 
			// DataTransferLabel
			// 
			this.DataTransferLabel.Font = new Font( "Segoe Condensed", 10F, FontStyle.Bold );
			this.DataTransferLabel.Location = new Point( 0, 0 );
			this.DataTransferLabel.Size = new Size( 240, 24 );
			this.DataTransferLabel.Text = "Data transfer";
			// 
			// AutomaticRadio
			// 
			this.AutomaticRadio.Font = new Font( "Segoe Condensed", 10F, FontStyle.Regular );
			this.AutomaticRadio.Location = new Point( 0, 24 );
			this.AutomaticRadio.Size = new Size( 240, 40 );
			this.AutomaticRadio.Text = "Automatic: sync changes as they happen";
			// 
			// ManualRadio
			// 
			this.ManualRadio.Font = new Font( "Segoe Condensed", 10F, FontStyle.Regular );
			this.ManualRadio.Location = new Point( 0, 64 );
			this.ManualRadio.Size = new Size( 240, 40 );
			this.ManualRadio.Text = "Manual: sync only when I choose Sync Now";
			// 
			// SettingsMainForm
			// 
			this.ClientSize = new Size( 240, 266 );
			this.Controls.Add( this.DataTransferLabel );
			this.Controls.Add( this.AutomaticRadio );
			this.Controls.Add( this.ManualRadio );
			this.Menu = this.mainMenu1;
			this.Text = "Options";
			this.Load += new EventHandler( this.SettingsMainForm_Load );
			this.Resize += new EventHandler( this.SettingsMainForm_Resize );
		}
	}
}
