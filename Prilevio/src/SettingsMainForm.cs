using System;
using System.Windows.Forms;

using AlvoVik;

namespace Prilevio
{
	/// <summary>
	/// Options: automatic or manual data transfer, the items to sync and, in developer mode, the
	/// developer screen. Done stores the choice and applies the options.
	/// </summary>
	public partial class SettingsMainForm : Form
	{
		private void SettingsMainForm_Load( object sender, EventArgs e )
		{
			this.AutomaticRadio.Checked = Configuration.DataTransfer == Configuration.DataTransferSetting.Automatic;
			this.ManualRadio.Checked = !this.AutomaticRadio.Checked;
			this.DevelopmentMenu.Visible = Client.DevMode;
			Helper.ScaleControls( this );
			SettingsMainForm_Resize( sender, e );
		}

		private void SettingsMainForm_Resize( object sender, EventArgs e )
		{
			Helper.StackControls( this );
		}

		private void DoneMenu_Click( object sender, EventArgs e )
		{
			Client.SetOption( Configuration.keyDataTransfer, this.AutomaticRadio.Checked ? Configuration.valueDataTransferAutomatic : Configuration.valueDataTransferManual );
			Client.Configure();
			DialogResult = DialogResult.OK;
			Close();
		}

		private void ItemsMenu_Click( object sender, EventArgs e )
		{
			using ( ItemsToSyncForm items = new ItemsToSyncForm() )
			{
				items.ShowDialog();
			}
			Client.Configure();
		}

		private void DevelopmentMenu_Click( object sender, EventArgs e )
		{
			using ( Development development = new Development() )
			{
				development.ShowDialog();
			}
		}
	}
}
