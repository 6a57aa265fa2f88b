using System;
using System.Windows.Forms;

using AlvoVik;

namespace Prilevio
{
	/// <summary>
	/// Both the phone and the account hold contacts: the user keeps one side. Next reports the
	/// choice through State.ResyncStatus; Exit leaves it unchanged.
	/// </summary>
	public partial class ResyncChooseForm : Form
	{
		private void ResyncChooseForm_Load( object sender, EventArgs e )
		{
			foreach ( Control ctrl in Controls )
			{
				ctrl.Font = new System.Drawing.Font( ctrl.Font.Name, Client.BigFonts ? ctrl.Font.Size * 2 : ctrl.Font.Size, ctrl.Font.Style );
				ctrl.Height = Client.Hires ? ctrl.Height * 2 : ctrl.Height;
			}
			ResyncChooseForm_Resize( sender, e );
		}

		private void ResyncChooseForm_Resize( object sender, EventArgs e )
		{
			int top = 2;
			foreach ( Control ctrl in Controls )
			{
				ctrl.Left = 2;
				ctrl.Width = ClientSize.Width - 4;
				ctrl.Top = top;
				top += ctrl.Height;
			}
		}

		private void NextMenu_Click( object sender, EventArgs e )
		{
			State.ResyncStatus = this.ServerRadio.Checked ? State.ResyncState.UseServer : State.ResyncState.UseDevice;
			DialogResult = DialogResult.OK;
			Close();
		}

		private void ExitMenu_Click( object sender, EventArgs e )
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}
	}
}
