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
			Helper.ScaleControls( this );
			ResyncChooseForm_Resize( sender, e );
		}

		private void ResyncChooseForm_Resize( object sender, EventArgs e )
		{
			Helper.StackControls( this );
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
