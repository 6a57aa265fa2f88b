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
			foreach ( Control ctrl in Controls )
			{
				ctrl.Font = new System.Drawing.Font( ctrl.Font.Name, Client.BigFonts ? ctrl.Font.Size * 2 : ctrl.Font.Size, ctrl.Font.Style );
				ctrl.Height = Client.Hires ? ctrl.Height * 2 : ctrl.Height;
			}
			About_Resize( sender, e );
		}

		private void About_Resize( object sender, EventArgs e )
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

		private void DoneMenu_Click( object sender, EventArgs e )
		{
			DialogResult = DialogResult.OK;
			Close();
		}
	}
}
