using System;
using System.Reflection;
using System.Windows.Forms;

namespace Prilevio
{
	/// <summary>
	/// Says what the program is and which version runs.
	/// </summary>
	public partial class About : Form
	{
		private void About_Load( object sender, EventArgs e )
		{
			this.VersionLabel.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
			Helper.ScaleControls( this );
			// Controls are scaled first, then stacked once at load without waiting for a Resize
			// event.
			About_Resize( sender, e );
		}

		private void About_Resize( object sender, EventArgs e )
		{
			Helper.StackControls( this );
		}

		private void DoneMenu_Click( object sender, EventArgs e )
		{
			DialogResult = DialogResult.OK;
			Close();
		}
	}
}
